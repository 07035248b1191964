/*
 * Two forms for managing users. UsuariosForm lists the users returned by Listar(true), tagging
 * each row with its Usuario, and its buttons act on the current row. They either open
 * UsuarioEditForm or PermisosUsuarioForm as dialogs, or call the user service directly for the
 * active flag, password and PIN. Password, PIN, create and edit changes record audit entries.
 * Create, edit, activation and PIN changes reload the list afterwards. UsuarioEditForm edits the
 * given user or, given null, creates one, asks for a password and PIN only in that case, and
 * returns OK only after a save succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    /// <summary>Alta/edición de usuarios: nombre, rol y contraseña inicial.</summary>
    public class UsuarioEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Usuario _usuario;
        /// <summary>
        /// _esNuevo drives the whole form: window title and height, whether the password and PIN
        /// boxes exist, and whether Guardar creates or updates.
        /// </summary>
        private readonly bool _esNuevo;

        private TextBox _txtNombre;
        private TextBox _txtUsuario;
        private TextBox _txtPassword;
        private TextBox _txtPin;
        private ComboBox _cboRol;

        public UsuarioEditForm(AppServices s, Usuario usuario)
        {
            _s = s;
            _esNuevo = usuario == null;
            // A new user starts active with RolId 3. Cargar preselects that role if the list holds
            // the id, else the first role.
            _usuario = usuario ?? new Usuario { Activo = true, RolId = 3 };
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = _esNuevo ? "Nuevo usuario" : "Editar usuario";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // Height must be set before the buttons below, which are placed 56 above the bottom
            // edge: at 344 for a new user, 264 for an edit.
            ClientSize = new Size(400, _esNuevo ? 400 : 320);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            int y = 16;
            _txtNombre = Campo("Nombre completo *", ref y);
            _txtUsuario = Campo("Nombre de usuario *", ref y);

            var lblRol = new Label { Text = "Rol *", Left = 24, Top = y, Width = 352 };
            y += 22;
            _cboRol = new ComboBox { Left = 24, Top = y, Width = 352, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
            Controls.Add(lblRol);
            Controls.Add(_cboRol);
            y += 40;

            // The password and PIN boxes exist only for new users and stay null on edit, so they
            // may be read only in the _esNuevo branch of Guardar.
            if (_esNuevo)
            {
                _txtPassword = Campo("Contraseña *", ref y);
                _txtPassword.UseSystemPasswordChar = true;
                _txtPin = Campo("PIN (requerido para administradores)", ref y);
                _txtPin.UseSystemPasswordChar = true;
                _txtPin.MaxLength = 8;
            }

            var btnGuardar = new Button { Text = "Guardar", Left = 24, Top = ClientSize.Height - 56, Width = 180, Height = 44 };
            // Cancel closes the dialog through its own DialogResult, without calling Guardar.
            var btnCancelar = new Button { Text = "Cancelar", Left = 216, Top = ClientSize.Height - 56, Width = 160, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnGuardar);
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            btnGuardar.Click += (sender, e) => Guardar();
            Controls.Add(btnGuardar);
            Controls.Add(btnCancelar);
            AcceptButton = btnGuardar;
            CancelButton = btnCancelar;
        }

        /// <summary>
        /// Adds a label at y and a box at y + 22, then moves y down 60 for the next field. From y =
        /// 16 the name box lands at 38 and y becomes 76. The role block after the two fields adds
        /// 62, so the password label starts at 198.
        /// </summary>
        private TextBox Campo(string etiqueta, ref int y)
        {
            Controls.Add(new Label { Text = etiqueta, Left = 24, Top = y, Width = 352 });
            y += 22;
            var txt = new TextBox { Left = 24, Top = y, Width = 352, Height = 28 };
            y += 38;
            Controls.Add(txt);
            return txt;
        }

        private void Cargar()
        {
            _cboRol.Items.Clear();
            // ItemRol keeps the role id beside the display name, so the selection can be mapped
            // back to RolId on save.
            foreach (Rol r in _s.Usuarios.ListarRoles()) _cboRol.Items.Add(new ItemRol(r.Id, r.Nombre));
            for (int i = 0; i < _cboRol.Items.Count; i++)
                if (((ItemRol)_cboRol.Items[i]).Id == _usuario.RolId) { _cboRol.SelectedIndex = i; break; }
            // If the user's RolId is not in the list, the first role is selected. With no roles,
            // nothing is selected.
            if (_cboRol.SelectedIndex < 0 && _cboRol.Items.Count > 0) _cboRol.SelectedIndex = 0;
            _txtNombre.Text = _usuario.Nombre;
            _txtUsuario.Text = _usuario.NombreUsuario;
        }

        private void Guardar()
        {
            try
            {
                // Form values are copied into _usuario before the service call, so Crear and
                // Actualizar receive the edited object.
                _usuario.Nombre = _txtNombre.Text;
                _usuario.NombreUsuario = _txtUsuario.Text;
                _usuario.RolId = ((ItemRol)_cboRol.SelectedItem).Id;

                if (_esNuevo)
                {
                    // The audit entry uses the id returned by Crear and runs only if Crear did not
                    // throw. The logged-in session user is recorded as the actor.
                    int id = _s.Usuarios.Crear(_usuario, _txtPassword.Text, _txtPin.Text);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "usuario.crear", "usuarios", id.ToString(), _usuario.NombreUsuario);
                }
                else
                {
                    _s.Usuarios.Actualizar(_usuario);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "usuario.editar", "usuarios", _usuario.Id.ToString(), _usuario.NombreUsuario);
                }
                // OK is set only after the save and audit succeed. Any exception keeps the dialog
                // open with its message shown, and the calling list reloads only on OK.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Combo item whose ToString supplies the text the ComboBox shows, while Id is used for
        /// matching and saving.
        /// </summary>
        private class ItemRol
        {
            public int Id { get; private set; }
            public string Nombre { get; private set; }
            public ItemRol(int id, string nombre) { Id = id; Nombre = nombre; }
            public override string ToString() { return Nombre; }
        }
    }

    /// <summary>Catálogo de usuarios.</summary>
    public class UsuariosForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        /// <summary>
        /// Users loaded by Cargar. Each grid row carries its user in Tag, which Sel reads, so
        /// the grid may be sorted.
        /// </summary>
        private List<Usuario> _datos = new List<Usuario>();

        public UsuariosForm(AppServices s)
        {
            _s = s;
            Text = "Usuarios";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 520);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // Nombre takes the spare width. The other columns keep fixed widths because autosize
            // is off.
            _grid.Columns.Add(Col("Nombre", "Nombre", 220, true));
            _grid.Columns.Add(Col("Usuario", "Usuario", 150));
            _grid.Columns.Add(Col("Rol", "Rol", 150));
            _grid.Columns.Add(Col("Activo", "Activo", 90));
            _grid.Columns.Add(Col("Pin", "PIN", 80));
            // RowIndex is -1 for the header row, so double-clicking a header does not open the
            // editor.
            _grid.CellDoubleClick += (sender, e) => { if (e.RowIndex >= 0) Editar(); };

            var barra = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            barra.Controls.Add(Boton("Nuevo", UiTheme.Primario, (sender, e) => Nuevo()));
            barra.Controls.Add(Boton("Editar", UiTheme.Acento, (sender, e) => Editar()));
            barra.Controls.Add(Boton("Activar/Desactivar", UiTheme.TextoSuave, (sender, e) => ToggleActivo()));
            barra.Controls.Add(Boton("Contraseña", UiTheme.Acento, (sender, e) => CambiarPassword()));
            barra.Controls.Add(Boton("PIN", UiTheme.Acento, (sender, e) => CambiarPin()));
            barra.Controls.Add(Boton("Permisos", UiTheme.Acento, (sender, e) => EditarPermisos()));

            Controls.Add(_grid);
            Controls.Add(barra);
            Cargar();
        }

        private Button Boton(string t, Color c, EventHandler h)
        {
            var b = new Button { Text = t, Width = 140, Height = 42, Margin = new Padding(3) };
            UiTheme.EstiloBoton(b, c);
            b.Click += h;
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
            _datos = _s.Usuarios.Listar(true);
            _grid.Rows.Clear();
            // Rows.Add returns the new row's index, which is used to set its Tag in the same
            // statement.
            foreach (var u in _datos)
                _grid.Rows[_grid.Rows.Add(u.Nombre, u.NombreUsuario, u.RolNombre, u.Activo ? "Sí" : "No", u.TienePin ? "Sí" : "No")].Tag = u;
        }

        private Usuario Sel()
        {
            // Returns null when no row is current or the row carries no user. Every action
            // then does nothing.
            if (_grid.CurrentRow == null) return null;
            return _grid.CurrentRow.Tag as Usuario;
        }

        private void Nuevo()
        {
            // Passing null makes the dialog create a user. The grid reloads only when the dialog
            // returns OK.
            using (var f = new UsuarioEditForm(_s, null))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Editar()
        {
            Usuario u = Sel(); if (u == null) return;
            using (var f = new UsuarioEditForm(_s, u))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void ToggleActivo()
        {
            Usuario u = Sel(); if (u == null) return;
            // The logged-in account's flag cannot be changed here, which blocks self-deactivation.
            // Any other user's flag is flipped from the value loaded into the grid.
            if (u.Id == _s.Session.UsuarioActual.Id)
            {
                MessageBox.Show("No puede desactivar su propio usuario.", "ZenviRel");
                return;
            }
            _s.Usuarios.CambiarActivo(u.Id, !u.Activo);
            Cargar();
        }

        private void CambiarPassword()
        {
            Usuario u = Sel(); if (u == null) return;
            string nueva = PromptForm.Password(this, "Cambiar contraseña", "Nueva contraseña para " + u.NombreUsuario + ":");
            // A null, empty or blank answer cancels. The password is passed untrimmed, and no
            // reload follows because none of the grid's columns shows it.
            if (string.IsNullOrWhiteSpace(nueva)) return;
            _s.Usuarios.CambiarPassword(u.Id, nueva);
            _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "usuario.password", "usuarios", u.Id.ToString(), u.NombreUsuario);
            MessageBox.Show("Contraseña actualizada.", "ZenviRel");
        }

        private void EditarPermisos()
        {
            Usuario u = Sel(); if (u == null) return;
            // No grid column shows permissions, so the list is not reloaded after this dialog.
            using (var f = new PermisosUsuarioForm(_s, u))
                f.ShowDialog(this);
        }

        private void CambiarPin()
        {
            Usuario u = Sel(); if (u == null) return;
            // exigido only changes the prompt text. Active users whose effective permissions
            // include usuarios.administrar are told 4 to 8 digits, and others that an empty entry
            // removes the PIN. This method itself does no checking of the value.
            bool exigido = u.Activo && _s.Usuarios.PermisosEfectivos(u.Id).Contains("usuarios.administrar");
            string pin = PromptForm.Password(this, "Cambiar PIN", "Nuevo PIN para " + u.NombreUsuario + (exigido ? " (4 a 8 dígitos):" : " (vacío = quitar):"), 8);
            // Null is taken as cancel, while an empty string goes on to EstablecerPin after
            // trimming.
            if (pin == null) return;
            try
            {
                // The audit entry and reload run only if EstablecerPin succeeds. A failure shows
                // its message under the Cambiar PIN title.
                _s.Usuarios.EstablecerPin(u.Id, pin.Trim());
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "usuario.pin", "usuarios", u.Id.ToString(), u.NombreUsuario);
                Cargar();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Cambiar PIN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
