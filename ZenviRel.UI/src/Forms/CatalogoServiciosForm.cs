/*
 * Lists catalogue services filtered by name, and either returns the chosen active service to the
 * caller or lets an authorised user create, edit and toggle services. _todos holds what the
 * service last listed. Filtrar rebuilds _visibles and the grid from it on each change of the
 * filter text, and Cargar reloads _todos after each change and moves the current cell to a given
 * id. Editing goes through two PromptForm prompts and the service's Guardar. The administrar
 * argument chooses between picking and maintaining, while the service's PuedeAdministrar decides
 * whether maintenance buttons and the state column appear.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Catálogo de servicios: elegir uno para el ticket y, con permiso para editar configuración,
    /// agregar, editar, activar o desactivar servicios.
    /// </summary>
    public class CatalogoServiciosForm : Form
    {
        private readonly CatalogoServiciosService _servicios;
        /// <summary>
        /// Read from the service once, in the constructor.
        /// </summary>
        private readonly bool _puedeAdministrar;
        private TextBox _txtFiltro;
        private DataGridView _grid;
        private Button _btnActivo;
        /// <summary>
        /// Replaced on each Cargar; filtering works only on this list and does not call the
        /// service.
        /// </summary>
        private List<ServicioCatalogo> _todos = new List<ServicioCatalogo>();
        /// <summary>
        /// Filled by Filtrar in the same order as the grid rows it adds.
        /// </summary>
        private readonly List<ServicioCatalogo> _visibles = new List<ServicioCatalogo>();

        /// <summary>Set only when the dialog closes with OK; always an active service.</summary>
        public ServicioCatalogo Seleccionado { get; private set; }

        /// <summary>
        /// With administrar the screen only maintains the catalogue; otherwise a service is picked
        /// for the ticket. The maintenance buttons show only where the session may administer it.
        /// </summary>
        public CatalogoServiciosForm(CatalogoServiciosService servicios, bool administrar)
        {
            _servicios = servicios;
            _puedeAdministrar = servicios.PuedeAdministrar;
            Text = "Servicios";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(800, 480);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var hdr = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTheme.Header };
            hdr.Controls.Add(new Label { Text = "  Catálogo de servicios", ForeColor = Color.White, Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            _txtFiltro = new TextBox { Dock = DockStyle.Top, Font = new Font("Segoe UI", 13f) };
            _txtFiltro.TextChanged += (a, b) => Filtrar();
            _txtFiltro.KeyDown += (a, e) =>
            {
                // Down arrow moves from the filter to the grid so a service can be chosen with the
                // keyboard alone.
                if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0) { _grid.Focus(); e.Handled = true; }
            };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.Columns.Add("Nombre", "Servicio");
            _grid.Columns.Add("Precio", "Precio");
            _grid.Columns.Add("Estado", "Estado");
            _grid.Columns["Nombre"].FillWeight = 300;
            _grid.Columns["Precio"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns["Estado"].Visible = _puedeAdministrar;
            // A header double-click gives RowIndex -1 and is ignored; otherwise the row is edited
            // when maintaining or picked when selling.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) { if (administrar) Editar(); else Elegir(); } };
            _grid.SelectionChanged += (a, b) => ActualizarBotonActivo();

            var barra = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft };
            // The bar flows right to left, so Cerrar, added first, ends up at the right edge.
            var cerrar = Boton("Cerrar", UiTheme.TextoSuave, () => Close());
            cerrar.DialogResult = DialogResult.Cancel;
            barra.Controls.Add(cerrar);
            CancelButton = cerrar;
            if (!administrar)
            {
                var elegir = Boton("Agregar al ticket", UiTheme.Exito, Elegir);
                elegir.Width = 180;
                barra.Controls.Add(elegir);
                AcceptButton = elegir;
            }
            if (_puedeAdministrar)
            {
                // Without permission _btnActivo stays null, which ActualizarBotonActivo checks
                // before using it.
                _btnActivo = Boton("Desactivar", UiTheme.Peligro, CambiarActivo);
                barra.Controls.Add(_btnActivo);
                barra.Controls.Add(Boton("Editar", UiTheme.Acento, Editar));
                barra.Controls.Add(Boton("Nuevo", UiTheme.Primario, Nuevo));
            }

            Controls.Add(_grid); Controls.Add(barra); Controls.Add(_txtFiltro); Controls.Add(hdr);
            Cargar(0);
            Shown += (a, b) => _txtFiltro.Focus();
        }

        private Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 136, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (s, e) => a();
            return b;
        }

        /// <summary>Inactive services are listed only to those who may reactivate them.</summary>
        private void Cargar(int seleccionarId)
        {
            _todos = _servicios.Listar(_puedeAdministrar);
            Filtrar();
            // _visibles follows the row order from Filtrar, so index i is also the grid row to
            // make current.
            for (int i = 0; i < _visibles.Count; i++)
                if (_visibles[i].Id == seleccionarId) { _grid.CurrentCell = _grid.Rows[i].Cells[0]; break; }
        }

        private void Filtrar()
        {
            string f = (_txtFiltro.Text ?? "").Trim();
            _visibles.Clear();
            _grid.Rows.Clear();
            foreach (var s in _todos)
            {
                // Case-insensitive substring match under the current culture: "cor" matches "Corte
                // de cabello".
                if (f.Length > 0 && s.Nombre.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                _visibles.Add(s);
                int i = _grid.Rows.Add(s.Nombre, UiTheme.Money(s.Precio), s.Activo ? "Activo" : "Inactivo");
                if (!s.Activo) _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.TextoSuave;
                _grid.Rows[i].Tag = s;
            }
            ActualizarBotonActivo();
        }

        /// <summary>Each row keeps its service in Tag, so sorting the grid keeps the match.</summary>
        private ServicioCatalogo Sel()
        {
            if (_grid.CurrentRow == null) return null;
            return _grid.CurrentRow.Tag as ServicioCatalogo;
        }

        private void ActualizarBotonActivo()
        {
            if (_btnActivo == null) return;
            var s = Sel();
            _btnActivo.Enabled = s != null;
            // The label names what a click will do: "Activar" for an inactive service,
            // "Desactivar" otherwise, including when nothing is selected and the button is
            // disabled.
            _btnActivo.Text = s != null && !s.Activo ? "Activar" : "Desactivar";
        }

        private void Elegir()
        {
            var s = Sel();
            if (s == null) return;
            // Inactive services are listed for maintenance, but only an active one can be returned
            // to the caller.
            if (!s.Activo) { MessageBox.Show(this, "El servicio está inactivo. Actívalo antes de venderlo.", "Servicios"); return; }
            Seleccionado = s;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Nuevo() { Capturar(null); }

        private void Editar()
        {
            var s = Sel();
            if (s != null) Capturar(s);
        }

        /// <summary>
        /// Name and price are asked in turn; cancelling either leaves the catalogue unchanged.
        /// </summary>
        private void Capturar(ServicioCatalogo anterior)
        {
            // Editing fills the prompts with the current name and price; a new service starts with
            // an empty name and a price of 0.
            string nombre = PromptForm.Texto(this, anterior == null ? "Nuevo servicio" : "Editar servicio", "Nombre del servicio:",
                anterior?.Nombre ?? "");
            if (nombre == null) return;
            decimal? precio = PromptForm.Numero(this, anterior == null ? "Nuevo servicio" : "Editar servicio", "Precio:",
                anterior?.Precio ?? 0m);
            if (precio == null) return;
            try
            {
                // The returned id lets the reload put the cursor on the saved service, whether new
                // or existing.
                int id = _servicios.Guardar(anterior, nombre, precio.Value);
                Cargar(id);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Servicios", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // A service changed on another register is reloaded so the next edit uses it.
                Cargar(anterior?.Id ?? 0);
            }
        }

        private void CambiarActivo()
        {
            var s = Sel();
            if (s == null) return;
            // Toggles to the opposite of the shown state; the reload runs after an error too, so
            // the grid shows what the service holds.
            try { _servicios.CambiarActivo(s, !s.Activo); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Servicios", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            Cargar(s.Id);
        }
    }
}
