/*
 * Shows a list of emergency codes in a read-only box built with the AccessFormLayout helpers.
 * Buttons let the user copy the codes, print them or confirm they were saved. The numbered text is
 * composed once in the constructor and shared by the copy and print handlers, and the box is
 * emptied when the form closes.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Shows the emergency codes once, right after the e-mail is verified, to copy or print; they
    /// are not kept anywhere readable, so closing the window is the last time they are seen.
    /// </summary>
    public class EmergencyCodesForm : Form
    {
        private readonly TextBox list;
        private readonly Label status;

        public EmergencyCodesForm(string[] codes)
        {
            var layout = AccessFormLayout.Start(this, "Códigos de emergencia",
                "Guárdalos en un lugar seguro. Cada código sirve una sola vez para elegir una contraseña nueva sin internet. No se volverán a mostrar.");
            // Each code gets its 1-based index padded to two characters, giving " 1.  " and "10.
            // ". A null array gives an empty box.
            string text = string.Join(Environment.NewLine, (codes ?? new string[0]).Select((c, i) => (i + 1).ToString().PadLeft(2) + ".  " + c));
            list = new TextBox
            {
                Name = "CodigosEmergencia", AccessibleName = "Códigos de emergencia", Multiline = true, ReadOnly = true,
                Text = text, Font = new Font(FontFamily.GenericMonospace, 12), Height = 260, BackColor = Color.White, Margin = new(0, 0, 0, 10)
            };
            AccessFormLayout.Add(layout, list);
            AccessFormLayout.Button(layout, "Copiar", "CopiarCodigos").Click += (_, _) =>
            {
                // The clipboard receives the numbered text, not only the bare codes.
                Clipboard.SetText(text);
                status.Text = "Códigos copiados. Pégalos en un lugar seguro.";
            };
            AccessFormLayout.Button(layout, "Imprimir", "ImprimirCodigos").Click += (_, _) => Print(text);
            var done = AccessFormLayout.Button(layout, "Ya los guardé", "CerrarCodigos");
            // The copy and print handlers use status, which is assigned here. They only run on a
            // click, after the constructor has finished.
            status = AccessFormLayout.Status(layout);
            done.Click += (_, _) => { DialogResult = DialogResult.OK; };
            AcceptButton = done;
            ActiveControl = done;
            // Clearing on close empties the box once the window is gone.
            FormClosed += (_, _) => list.Clear();
        }

        private void Print(string text)
        {
            // The document, the fonts inside the page handler and the dialog are all disposed when
            // this method returns.
            using var document = new PrintDocument { DocumentName = "Códigos de emergencia ZenviRel" };
            document.PrintPage += (_, e) =>
            {
                using var title = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold);
                using var body = new Font(FontFamily.GenericMonospace, 12);
                // The title goes at the top margin and the codes 40 units below it, all on one
                // page, since HasMorePages is never set.
                e.Graphics.DrawString("ZenviRel · Códigos de emergencia", title, Brushes.Black, e.MarginBounds.Left, e.MarginBounds.Top);
                e.Graphics.DrawString(text, body, Brushes.Black, e.MarginBounds.Left, e.MarginBounds.Top + 40);
            };
            using var dialog = new PrintDialog { Document = document, UseEXDialog = true };
            try
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) document.Print();
            }
            catch (Exception ex) when (ex is InvalidPrinterException || ex is System.ComponentModel.Win32Exception)
            {
                // Only printer and Win32 errors are caught and shown in the status label. Other
                // exceptions propagate.
                status.Text = "No se pudo imprimir: " + ex.Message + " Copia los códigos en su lugar.";
            }
        }
    }
}
