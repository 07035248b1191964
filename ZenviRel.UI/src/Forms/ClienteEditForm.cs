/*
 * Shows a fixed-size dialog that creates a customer when given null, or edits the given Cliente
 * otherwise. The constructor stacks label-and-input pairs down the form by passing a running y
 * through Campo and Combo, then fills the inputs from the customer. Guardar copies the inputs back
 * onto that same object, checks the credit limit, calls the create or update service and closes
 * with OK. Any exception keeps the dialog open and shows its message. Edits go onto the passed
 * instance before the service call, so the caller's object is already changed even when saving
 * fails.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Catalogos;
using ZenviRel.Core.Models;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    public class ClienteEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Cliente _c;
        private readonly bool _esNuevo;

        private TextBox _txtNombre, _txtTel, _txtCorreo, _txtNotas, _txtRfc, _txtCp, _txtLimite;
        private ComboBox _cboRegimen, _cboUso;

        public ClienteEditForm(AppServices s, Cliente cliente)
        {
            _s = s;
            _esNuevo = cliente == null;
            // A new customer starts active; every other property keeps its default.
            _c = cliente ?? new Cliente { Activo = true };
            Text = _esNuevo ? "Nuevo cliente" : "Editar cliente";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(400, 700);
            UiTheme.AjustarAlMonitor(this);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            // Each field moves y down by 62 (22 for the label, 40 for the input). After nine
            // fields y is 16 + 558 = 574, so the buttons sit at 580.
            int y = 16;
            _txtNombre = Campo("Nombre / razón social *", ref y);
            _txtTel = Campo("Teléfono", ref y);
            _txtCorreo = Campo("Correo", ref y);
            _txtRfc = Campo("RFC (para facturar)", ref y);
            _txtCp = Campo("C.P. fiscal (CFDI)", ref y);
            _cboRegimen = Combo("Régimen fiscal (CFDI)", SatCatalogos.RegimenesFiscales, ref y);
            _cboUso = Combo("Uso del CFDI", SatCatalogos.UsosCfdi, ref y);
            _txtNotas = Campo("Notas", ref y);
            _txtLimite = Campo("Límite de crédito (0 = sin límite)", ref y);

            int y2 = y + 6;
            var guardar = new Button { Text = "Guardar", Left = 24, Top = y2, Width = 180, Height = 44 };
            // This button's DialogResult closes the form with Cancel without running Guardar.
            var cancelar = new Button { Text = "Cancelar", Left = 216, Top = y2, Width = 160, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(guardar); UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            guardar.Click += (a, b) => Guardar();
            Controls.Add(guardar); Controls.Add(cancelar);
            AcceptButton = guardar; CancelButton = cancelar;

            _txtNombre.Text = _c.Nombre;
            _txtTel.Text = _c.Telefono;
            _txtCorreo.Text = _c.Correo;
            _txtNotas.Text = _c.Notas;
            _txtRfc.Text = _c.Rfc;
            _txtCp.Text = _c.Cp;
            // A key that is not in the list, or a null key, selects "(ninguno)".
            SeleccionarClave(_cboRegimen, _c.RegimenFiscal);
            SeleccionarClave(_cboUso, _c.UsoCfdi);
            // "0.##" shows 1500 as "1500" and 1500.5 as "1500.5". It uses the current culture, the
            // same one Guardar parses with.
            _txtLimite.Text = _c.LimiteCredito.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        }

        private TextBox Campo(string etq, ref int y)
        {
            var l = new Label { Text = etq, Left = 24, Top = y, Width = 352 }; y += 22;
            var t = new TextBox { Left = 24, Top = y, Width = 352, Height = 28 }; y += 40;
            Controls.Add(l); Controls.Add(t);
            return t;
        }

        /// <summary>
        /// The first entry always has an empty key and the label "(ninguno)". DropDownList allows
        /// only catalogue entries, so a selection is always an OpcionSat.
        /// </summary>
        private ComboBox Combo(string etq, OpcionSat[] catalogo, ref int y)
        {
            var l = new Label { Text = etq, Left = 24, Top = y, Width = 352 }; y += 22;
            var cbo = new ComboBox { Left = 24, Top = y, Width = 352, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList }; y += 40;
            cbo.Items.Add(new OpcionSat("", "(ninguno)"));
            foreach (var o in catalogo) cbo.Items.Add(new OpcionSat(o.Clave, o.Descripcion));
            cbo.SelectedIndex = 0;
            Controls.Add(l); Controls.Add(cbo);
            return cbo;
        }

        /// <summary>
        /// Every item is cast to OpcionSat, so the list must hold nothing else. Returns at the
        /// first matching key; with no match it falls back to the empty entry at index 0.
        /// </summary>
        private static void SeleccionarClave(ComboBox cbo, string clave)
        {
            for (int i = 0; i < cbo.Items.Count; i++)
                if (((OpcionSat)cbo.Items[i]).Clave == (clave ?? "")) { cbo.SelectedIndex = i; return; }
            cbo.SelectedIndex = 0;
        }

        private void Guardar()
        {
            try
            {
                _c.Nombre = _txtNombre.Text;
                _c.Telefono = _txtTel.Text.Trim();
                _c.Correo = _txtCorreo.Text.Trim();
                _c.Notas = _txtNotas.Text.Trim();
                // The RFC is trimmed and upper-cased with the invariant culture, so " abc1 " is
                // stored as "ABC1".
                _c.Rfc = _txtRfc.Text.Trim().ToUpperInvariant();
                _c.Cp = _txtCp.Text.Trim();
                // With nothing selected, the key saved is "", the same as "(ninguno)".
                _c.RegimenFiscal = (_cboRegimen.SelectedItem as OpcionSat)?.Clave ?? "";
                _c.UsoCfdi = (_cboUso.SelectedItem as OpcionSat)?.Clave ?? "";
                // NumberStyles.Number accepts thousands separators. A blank field leaves lim at 0,
                // which means no limit; text that does not parse is rejected.
                string limTxt = _txtLimite.Text.Trim();
                decimal lim = 0;
                if (limTxt.Length > 0 && !decimal.TryParse(limTxt, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.CurrentCulture, out lim))
                {
                    MessageBox.Show("Límite de crédito no válido.", "ZenviRel");
                    _txtLimite.Focus();
                    return;
                }
                // Negative values are saved as 0, which means no limit, so -100 is stored as 0.
                _c.LimiteCredito = lim < 0 ? 0 : lim;
                // Exceptions from either service call are caught below and keep the dialog open.
                if (_esNuevo) _s.Clientes.Crear(_c); else _s.Clientes.Actualizar(_c);
                // OK tells the caller the save went through, which is its cue to reload the list.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "ZenviRel"); }
        }
    }
}
