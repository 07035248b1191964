/*
 * Shows the installed version, the update the UpdateClient has ready with its notes, and the
 * client's status text, and lets the user start a check or choose to install. Mostrar copies the
 * client's Ready and Status into the controls; it runs at construction, after each manual check
 * and whenever the client raises Changed. A cancellation source is tied to the form's life:
 * closing cancels a running check and unhooks the Changed handler. Install only closes with OK and
 * leaves the installing to the caller.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ZenviRel.Updates;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Versión instalada, la actualización disponible con sus notas y el estado de la descarga.
    /// Cierra con OK solo cuando el usuario puede actualizar y elige instalar una versión lista.
    /// </summary>
    public class ActualizacionesForm : Form
    {
        private readonly UpdateClient _client;
        /// <summary>
        /// When false the Install button is hidden and never enabled, so the form cannot close with
        /// OK.
        /// </summary>
        private readonly bool _puedeActualizar;
        /// <summary>
        /// Cancelled in FormClosed so a check started from this window stops when it goes away.
        /// </summary>
        private readonly CancellationTokenSource _cancelar = new CancellationTokenSource();
        private readonly Label _lblDisponible, _lblEstado;
        private readonly TextBox _txtNotas;
        private readonly Button _btnBuscar, _btnInstalar;

        public ActualizacionesForm(UpdateClient client, bool puedeActualizar)
        {
            _client = client;
            _puedeActualizar = puedeActualizar;
            Text = "Actualizaciones";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(560, 440); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var hdr = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTheme.Header };
            hdr.Controls.Add(new Label { Text = "  Actualizaciones de ZenviRel", ForeColor = Color.White, Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            Controls.Add(hdr);

            var instalada = GetType().Assembly.GetName().Version;
            Controls.Add(new Label { Text = "Versión instalada: " + instalada.ToString(3), Left = 24, Top = 62, Width = 510, Font = UiTheme.FuenteGrande });
            _lblDisponible = new Label { Left = 24, Top = 96, Width = 510 };
            Controls.Add(_lblDisponible);
            Controls.Add(new Label { Text = "Novedades:", Left = 24, Top = 124, Width = 510, ForeColor = UiTheme.TextoSuave });
            _txtNotas = new TextBox { Left = 24, Top = 146, Width = 510, Height = 150, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = UiTheme.Fondo };
            Controls.Add(_txtNotas);
            _lblEstado = new Label { Left = 24, Top = 306, Width = 510, Height = 50, ForeColor = UiTheme.TextoSuave };
            Controls.Add(_lblEstado);

            _btnBuscar = new Button { Text = "Buscar ahora", Left = 24, Top = 372, Width = 160, Height = 44 };
            _btnInstalar = new Button { Text = "Instalar", Left = 196, Top = 372, Width = 180, Height = 44, Visible = puedeActualizar };
            var cerrar = new Button { Text = "Cerrar", Left = 388, Top = 372, Width = 146, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(_btnBuscar, UiTheme.Acento); UiTheme.EstiloBoton(_btnInstalar, UiTheme.Exito); UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave);
            _btnBuscar.Click += async (s, e) =>
            {
                // Disabled during the check so a second click cannot start another check in
                // parallel.
                _btnBuscar.Enabled = false;
                try { await _client.CheckAsync(instalada, _cancelar.Token); }
                catch (Exception ex) { _lblEstado.Text = "No se pudo buscar la actualización: " + ex.Message; }
                // After the await the form may already be closed and disposed, so the controls are
                // touched only while it still exists.
                if (!IsDisposed) { _btnBuscar.Enabled = true; Mostrar(); }
            };
            _btnInstalar.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(_btnBuscar); Controls.Add(_btnInstalar); Controls.Add(cerrar);
            CancelButton = cerrar;

            // Changed may be raised on a thread-pool thread while a download runs.
            Action cambio = () => { if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)Mostrar); };
            _client.Changed += cambio;
            // Unhooking stops the client from calling back into a closed form; cancelling ends a
            // check still in flight.
            FormClosed += (s, e) => { _client.Changed -= cambio; _cancelar.Cancel(); };
            Mostrar();
        }

        private void Mostrar()
        {
            var listo = _client.Ready;
            _lblDisponible.Text = listo == null ? "No hay una actualización descargada." : "Disponible: versión " + listo.Version;
            _txtNotas.Text = listo?.Notes ?? "";
            _lblEstado.Text = _client.Status;
            // Install needs both permission and a downloaded update; with permission but no Ready
            // version the button stays visible but disabled.
            _btnInstalar.Enabled = _puedeActualizar && listo != null;
        }
    }
}
