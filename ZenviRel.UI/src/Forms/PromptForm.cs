/*
 * Shows a small modal input dialog with a label, one text box and Aceptar/Cancelar buttons. The
 * constructor is private, so callers use the static helpers. Texto returns the typed text, or null
 * on cancel. Numero calls Texto again and again until the text parses as a decimal in the current
 * culture or the user cancels. Password sets up the same dialog with a masked box and a length
 * limit before showing it.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
namespace ZenviRel.UI.Forms
{
    /// <summary>Cuadro de entrada propio (Form estándar).</summary>
    public class PromptForm : Form
    {
        /// <summary>
        /// Read through Valor. Password also sets it up directly before the dialog is shown.
        /// </summary>
        private readonly TextBox _txt;
        private PromptForm(string titulo, string etiqueta, string valorInicial, bool multilinea)
        {
            Text = titulo; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(380, multilinea ? 200 : 150); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            var lbl = new Label { Text = etiqueta, Left = 16, Top = 16, Width = 348, Height = 24 };
            _txt = new TextBox { Left = 16, Top = 44, Width = 348, Text = valorInicial ?? "", Multiline = multilinea,
                Height = multilinea ? 90 : 28 };
            var ok = new Button { Text = "Aceptar", DialogResult = DialogResult.OK, Width = 110, Height = 38 };
            var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Width = 110, Height = 38 };
            UiTheme.EstiloBoton(ok); UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave);
            // Both buttons sit 50 pixels above the bottom edge: at Top 100 for the 150-high
            // single-line form and Top 150 for the 200-high multiline one.
            ok.Top = cancel.Top = ClientSize.Height - 50;
            ok.Left = ClientSize.Width - 240; cancel.Left = ClientSize.Width - 124;
            Controls.Add(lbl); Controls.Add(_txt); Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            // Selecting the starting text lets typing replace it. Multiline input keeps the caret
            // without a selection.
            if (!multilinea) _txt.SelectAll();
            // Focus is set once the form is shown, so the text box has the caret when the dialog
            // appears.
            Shown += (s, e) => _txt.Focus();
        }
        public string Valor { get { return _txt.Text; } }

        /// <summary>Pide un texto. Devuelve el texto o null si se cancela.</summary>
        public static string Texto(IWin32Window owner, string titulo, string etiqueta, string valorInicial = "",
            bool multilinea = false)
        {
            // Valor is read before the using block disposes the form.
            using (var f = new PromptForm(titulo, etiqueta, valorInicial, multilinea))
                return f.ShowDialog(owner) == DialogResult.OK ? f.Valor : null;
        }
        /// <summary>Pide un número. Devuelve null si se cancela.</summary>
        public static decimal? Numero(IWin32Window owner, string titulo, string etiqueta, decimal valorInicial = 0)
        {
            // A starting value of zero shows as an empty box instead of "0".
            var inicial = valorInicial == 0 ? "" : valorInicial.ToString(CultureInfo.CurrentCulture);
            while (true)
            {
                var t = Texto(owner, titulo, etiqueta, inicial, false);
                if (t == null) return null;
                decimal n;
                // NumberStyles.Number accepts a sign, decimal point and thousands separators of
                // the current culture. For example, "1,5" and "1.5" read differently depending on
                // the culture.
                if (decimal.TryParse(t.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out n)) return n;
                MessageBox.Show("Ingrese un número válido.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                // The rejected text is offered again so the user can correct it instead of
                // retyping it.
                inicial = t;
            }
        }
        /// <summary>Pide un texto con máscara de caracteres (contraseñas).</summary>
        public static string Password(IWin32Window owner, string titulo, string etiqueta, int maxLength = 32767)
        {
            using (var f = new PromptForm(titulo, etiqueta, "", false))
            {
                // Masking and the length limit are set on the built form before ShowDialog, which
                // the private constructor does not do.
                f._txt.UseSystemPasswordChar = true; f._txt.MaxLength = maxLength;
                return f.ShowDialog(owner) == DialogResult.OK ? f.Valor : null;
            }
        }
    }
}
