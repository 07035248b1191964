/*
 * Shows every permission with what the user's role grants, the user's own override and the
 * resulting effective access, and lets an override be set on the selected row. Cargar fetches the
 * full permission list, the role's keys, the user's overrides and the effective keys. It rebuilds
 * the grid with each Permiso in its row's Tag. The Conceder, Quitar and Heredar buttons call
 * Ajustar with their choice. Ajustar stores the override, writes an audit entry and reloads the
 * grid whether or not the change succeeded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Permisos de un usuario: lo que da su rol y, encima, sus ajustes individuales (conceder,
    /// quitar o heredar del rol). Cada cambio se guarda al momento.
    /// </summary>
    public class PermisosUsuarioForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// The user being edited; audit entries record the session user as the one making the
        /// change.
        /// </summary>
        private readonly Usuario _usuario;
        private DataGridView _grid;
        /// <summary>Rows are added in this order, so a grid row index selects its Permiso.</summary>
        private List<Permiso> _datos = new List<Permiso>();

        public PermisosUsuarioForm(AppServices s, Usuario usuario)
        {
            _s = s; _usuario = usuario;
            Text = "Permisos — " + usuario.NombreUsuario;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(820, 560);
            UiTheme.AjustarAlMonitor(this);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Permisos de " + usuario.Nombre + " (rol: " + usuario.RolNombre + ")", ForeColor = Color.White,
                Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            var ayuda = new Label { Dock = DockStyle.Top, Height = 30, Padding = new Padding(12, 6, 12, 0), ForeColor = UiTheme.TextoSuave,
                Text = "El rol da los permisos marcados en \"Rol\"; un ajuste individual los concede o los quita solo a este usuario." };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Permiso", "Permiso", 300, true));
            _grid.Columns.Add(Col("Clave", "Clave", 190));
            _grid.Columns.Add(Col("Rol", "Rol", 60));
            _grid.Columns.Add(Col("Ajuste", "Ajuste", 110));
            _grid.Columns.Add(Col("Efectivo", "Tiene", 70));

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            // Each button passes its choice to Ajustar; Cerrar gets no handler and closes through
            // its DialogResult.
            pie.Controls.Add(Boton("Conceder", UiTheme.Exito, (a, b) => Ajustar(true)));
            pie.Controls.Add(Boton("Quitar", UiTheme.Peligro, (a, b) => Ajustar(false)));
            pie.Controls.Add(Boton("Heredar del rol", UiTheme.Acento, (a, b) => Ajustar(null)));
            var btnCerrar = Boton("Cerrar", UiTheme.TextoSuave, null);
            btnCerrar.DialogResult = DialogResult.Cancel;
            pie.Controls.Add(btnCerrar);

            Controls.Add(_grid); Controls.Add(pie); Controls.Add(ayuda); Controls.Add(header);
            CancelButton = btnCerrar;
            Cargar();
        }

        /// <summary>
        /// The click handler is optional, and a null one leaves the button with no Click
        /// subscription.
        /// </summary>
        private Button Boton(string t, Color c, EventHandler h)
        {
            var b = new Button { Text = t, Width = 150, Height = 42, Margin = new Padding(3) };
            UiTheme.EstiloBoton(b, c);
            if (h != null) b.Click += h;
            return b;
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        private void Cargar()
        {
            // Remembers the selected row so the selection survives the rebuild; with no current
            // row it falls back to the first.
            int actual = _grid.CurrentRow != null ? _grid.CurrentRow.Index : 0;
            _datos = _s.Usuarios.ListarPermisos();
            var delRol = _s.Usuarios.PermisosDeRol(_usuario.RolId);
            var ajustes = _s.Usuarios.ObtenerOverrides(_usuario.Id);
            // Effective keys come from the service; the grid only displays them and does not
            // combine role and override itself.
            var efectivos = _s.Usuarios.PermisosEfectivos(_usuario.Id);
            _grid.Rows.Clear();
            foreach (var p in _datos)
            {
                // An override appears as Concedido or Quitado; a permission with no override shows
                // a dash and follows the role.
                string ajuste = ajustes.TryGetValue(p.Id, out bool permitido) ? (permitido ? "Concedido" : "Quitado") : "—";
                bool tiene = efectivos.Contains(p.Clave);
                // The first column falls back to the key when a permission has no description.
                int i = _grid.Rows.Add(string.IsNullOrEmpty(p.Descripcion) ? p.Clave : p.Descripcion, p.Clave,
                    delRol.Contains(p.Clave) ? "Sí" : "No", ajuste, tiene ? "Sí" : "No");
                // The Tiene cell takes the success colour when the permission is held and the
                // danger colour when it is not.
                _grid.Rows[i].Cells["Efectivo"].Style.ForeColor = tiene ? UiTheme.ExitoOscuro : UiTheme.Peligro;
                _grid.Rows[i].Tag = p;
            }
            // Restores the same row index, and an index past the end is left alone; since rows are
            // rebuilt in the order ListarPermisos returns, that is the same permission while the
            // list is unchanged.
            if (actual >= 0 && actual < _grid.Rows.Count) _grid.CurrentCell = _grid.Rows[actual].Cells[0];
        }

        /// <summary>true concede, false quita, null vuelve a lo que diga el rol.</summary>
        private void Ajustar(bool? permitido)
        {
            // Nothing happens when no row is selected; the Permiso comes from the row's Tag rather
            // than from the row index.
            if (!(_grid.CurrentRow?.Tag is Permiso p)) return;
            try
            {
                // The repository refuses a change that would leave no administrator with a PIN.
                _s.Usuarios.EstablecerOverride(_usuario.Id, p.Id, permitido);
                // The audit detail spells out the choice as heredar, conceder or quitar, next to
                // the username and permission key.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "usuario.permiso", "usuarios", _usuario.Id.ToString(),
                    _usuario.NombreUsuario + " · " + p.Clave + " · " + (permitido == null ? "heredar" : permitido.Value ? "conceder" : "quitar"));
            }
            catch (Exception ex)
            {
                // A refused change shows the service's message; the reload below still runs, so
                // the grid reflects what is stored.
                MessageBox.Show(this, ex.Message, "Permisos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            Cargar();
        }
    }
}
