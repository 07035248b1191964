/*
 * Creates or edits a supplier in a modal dialog. The constructor builds the five labelled text
 * boxes first, then Cargar copies the supplier's fields into them. Guardar writes the text back
 * into the same Proveedor object and creates or updates it through the supplier service. It then
 * records an audit entry with the current user's id, an action name, the table name, the record id
 * and the supplier name. Any exception keeps the dialog open and shows its message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;
using ZenviRel.Services;
namespace ZenviRel.UI.Forms
{
    public class ProveedorEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Proveedor _p;
        private readonly bool _esNuevo;
        private TextBox _txtNombre, _txtContacto, _txtTelefono, _txtDireccion, _txtNotas;
        public ProveedorEditForm(AppServices s, Proveedor proveedor)
        {
            _s = s;
            _esNuevo = proveedor == null;
            // A supplier created here starts active.
            _p = proveedor ?? new Proveedor { Activo = true };
            // ConstruirUi has to run before Cargar, because Cargar writes into the text boxes that
            // ConstruirUi creates.
            ConstruirUi();
            Cargar();
        }
        private void ConstruirUi()
        {
            Text = _esNuevo ? "Nuevo proveedor" : "Editar proveedor";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(420, 420);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            int y = 16;
            _txtNombre = Campo("Nombre *", ref y);
            _txtContacto = Campo("Contacto", ref y);
            _txtTelefono = Campo("Teléfono", ref y);
            _txtDireccion = Campo("Dirección", ref y);
            _txtNotas = Campo("Notas", ref y);
            // Five fields move y from 16 to 326 (62 each), so the buttons at 360 sit below the
            // last box.
            var ok = new Button { Text = "Guardar", Left = 24, Top = 360, Width = 190, Height = 44 };
            var cancel = new Button { Text = "Cancelar", Left = 226, Top = 360, Width = 170, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok, null); UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave);
            ok.Click += (a, b) => Guardar();
            Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
        }
        private TextBox Campo(string etiqueta, ref int y)
        {
            var lbl = new Label { Text = etiqueta, Left = 24, Top = y, Width = 372 };
            y += 22;
            var txt = new TextBox { Left = 24, Top = y, Width = 372, Height = 28 };
            y += 40;
            Controls.Add(lbl); Controls.Add(txt);
            return txt;
        }
        private void Cargar()
        {
            _txtNombre.Text = _p.Nombre;
            _txtContacto.Text = _p.Contacto;
            _txtTelefono.Text = _p.Telefono;
            _txtDireccion.Text = _p.Direccion;
            _txtNotas.Text = _p.Notas;
        }
        private void Guardar()
        {
            try
            {
                _p.Nombre = _txtNombre.Text;
                _p.Contacto = _txtContacto.Text.Trim();
                _p.Telefono = _txtTelefono.Text.Trim();
                _p.Direccion = _txtDireccion.Text.Trim();
                _p.Notas = _txtNotas.Text.Trim();
                if (_esNuevo)
                {
                    // For a new supplier the audit entry uses the id returned by Crear, not _p.Id.
                    int id = _s.Proveedores.Crear(_p);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "proveedor.crear", "proveedores", id.ToString(), _p.Nombre);
                }
                else
                {
                    _s.Proveedores.Actualizar(_p);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "proveedor.editar", "proveedores", _p.Id.ToString(), _p.Nombre);
                }
                // OK is reached only when both the save and the audit call succeed. A failure in
                // either one is caught below, and the dialog stays open.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }
    }
}
