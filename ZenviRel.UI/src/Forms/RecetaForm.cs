/*
 * Collects the prescribing doctor, professional licence, patient and diagnosis for a
 * prescription-only medicine, plus an optional picture of the prescription, and hands them back as
 * a Receta. The picture is previewed from an in-memory copy when it is chosen. It is copied into
 * the recetas directory under a new name only when the user saves. Saving requires a doctor's
 * name; on success Receta is filled and the dialog closes with OK, while Cancel leaves Receta
 * null.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZenviRel.Core.Models;
using ZenviRel.Data;

namespace ZenviRel.UI.Forms
{
    /// <summary>Alta de un medicamento que requiere receta médica (surtido controlado).</summary>
    public class RecetaForm : Form
    {
        private readonly TextBox _txtMedico;
        private readonly TextBox _txtCedula;
        private readonly TextBox _txtPaciente;
        private readonly TextBox _txtDiagnostico;
        private readonly PictureBox _foto;
        /// <summary>
        /// Full path of the file the user picked. It stays null until a pick succeeds, and Guardar
        /// copies this file rather than the preview image.
        /// </summary>
        private string _imagenOrigen;

        /// <summary>
        /// Null until Guardar succeeds, so callers should read it only when ShowDialog returned OK.
        /// </summary>
        public Receta Receta { get; private set; }

        public RecetaForm()
        {
            Text = "Receta médica"; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(660, 400);
            UiTheme.AjustarAlMonitor(this);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Medicamento con receta", ForeColor = Color.White,
                Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            Controls.Add(header);

            // Running top edge for the left column. Each Campo call moves it 62 pixels, so the
            // four fields start at 64, 126, 188 and 250, and y ends at 312, just above the buttons
            // at 340.
            int y = 64;
            _txtMedico = Campo("Médico que prescribe *", ref y);
            _txtCedula = Campo("Cédula profesional", ref y);
            _txtPaciente = Campo("Paciente", ref y);
            _txtDiagnostico = Campo("Diagnóstico / indicación", ref y);

            Controls.Add(new Label { Text = "Foto / escaneo de la receta", Left = 400, Top = 64, Width = 236 });
            _foto = new PictureBox
            {
                Left = 400, Top = 88, Width = 236, Height = 180,
                BorderStyle = BorderStyle.FixedSingle, SizeMode = PictureBoxSizeMode.Zoom, BackColor = UiTheme.Fondo
            };
            Controls.Add(_foto);
            var btnImg = new Button { Left = 400, Top = 274, Width = 236, Height = 34, Text = "Adjuntar foto/escaneo..." };
            // Height is set back to 34 after the styling call, so the button keeps this layout's
            // height whatever that call assigns.
            UiTheme.EstiloBoton(btnImg, UiTheme.Acento); btnImg.Height = 34;
            btnImg.Click += (_, __) => ElegirImagen();
            Controls.Add(btnImg);

            var btnOk = new Button { Text = "Guardar receta", Left = 24, Top = 340, Width = 200, Height = 44 };
            // The DialogResult on this button closes the form without running Guardar, so Receta
            // stays null.
            var btnCancel = new Button { Text = "Cancelar", Left = 236, Top = 340, Width = 150, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnOk); UiTheme.EstiloBoton(btnCancel, UiTheme.TextoSuave);
            btnOk.Click += (_, __) => Guardar();
            Controls.Add(btnOk); Controls.Add(btnCancel);
            // Enter runs Guardar through btnOk, and Esc acts as the cancel button.
            AcceptButton = btnOk; CancelButton = btnCancel;
        }

        /// <summary>
        /// Adds a label at y and a text box 22 pixels below it, then moves y 40 more, so the next
        /// field starts 62 pixels lower.
        /// </summary>
        private TextBox Campo(string etq, ref int y)
        {
            Controls.Add(new Label { Text = etq, Left = 24, Top = y, Width = 352 }); y += 22;
            var t = new TextBox { Left = 24, Top = y, Width = 352, Height = 28 }; y += 40;
            Controls.Add(t);
            return t;
        }

        private void ElegirImagen()
        {
            using (var dlg = new OpenFileDialog { Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif" })
            {
                // Cancelling the dialog keeps the previous selection and preview.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _imagenOrigen = dlg.FileName;
                MostrarFoto(_imagenOrigen);
            }
        }

        private void MostrarFoto(string path)
        {
            // The old image is disposed only after the new one is assigned, so the PictureBox
            // never holds a disposed image.
            var prev = _foto.Image;
            // A missing path, or a file that can't be read or decoded, clears the preview instead
            // of throwing.
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    // Cargar desde un MemoryStream para no bloquear el archivo en disco.
                    var ms = new MemoryStream(File.ReadAllBytes(path));
                    // Image.FromStream needs its stream open for as long as the image is used, so
                    // ms is not disposed here.
                    _foto.Image = Image.FromStream(ms);
                }
                else _foto.Image = null;
            }
            catch { _foto.Image = null; }
            prev?.Dispose();
        }

        private void Guardar()
        {
            // A blank or whitespace-only doctor name stops the save with a warning and leaves the
            // dialog open.
            if (string.IsNullOrWhiteSpace(_txtMedico.Text))
            {
                MessageBox.Show("El nombre del médico es obligatorio para surtir este medicamento.", "Receta",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string path = null;
            // The file is checked again because it may have been moved or deleted since it was
            // picked.
            if (!string.IsNullOrEmpty(_imagenOrigen) && File.Exists(_imagenOrigen))
            {
                try
                {
                    string ext = Path.GetExtension(_imagenOrigen);
                    // The new name is the first 10 hex digits of a new GUID plus the source
                    // extension, for example receta_3f2a9c0b1d.jpg, so each save writes to a fresh
                    // file name in the recetas directory.
                    string dest = Path.Combine(AppPaths.RecetasDirectory, "receta_" + Guid.NewGuid().ToString("N").Substring(0, 10) + ext);
                    File.Copy(_imagenOrigen, dest, true);
                    // If the copy fails, a message is shown and path stays null, so the receta is
                    // still returned, only without an image.
                    path = dest;
                }
                catch (Exception ex) { MessageBox.Show("No se pudo guardar la imagen:\n" + ex.Message, "Receta"); }
            }
            // Text fields are trimmed and Fecha is the local time of saving. Folio is not set
            // here.
            Receta = new Receta
            {
                Medico = _txtMedico.Text.Trim(),
                Cedula = _txtCedula.Text.Trim(),
                Paciente = _txtPaciente.Text.Trim(),
                Diagnostico = _txtDiagnostico.Text.Trim(),
                ImagenPath = path,
                Fecha = DateTime.Now
            };
            // Setting DialogResult to OK before Close is what tells the caller to read Receta.
            DialogResult = DialogResult.OK; Close();
        }
    }
}
