/*
 * Opens a serial scale with the given port, baud rate and unit as soon as the dialog is built. A
 * UI timer then polls it every 250 ms, showing either the current weight or a waiting hint. If
 * opening fails, the error message is shown instead and no timer starts. The timer and the scale
 * are disposed when the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    public class BasculaPruebaForm : Form
    {
        private readonly string _puerto;
        private readonly int _baud;
        private readonly string _unidad;
        /// <summary>
        /// Stays null only if construction itself throws. If Conectar fails instead, it is still
        /// assigned and gets disposed on close.
        /// </summary>
        private BasculaSerial? _bascula;
        private Timer? _timer;
        private Label _lblPeso = null!;
        private Label _lblEstado = null!;

        public BasculaPruebaForm(string puerto, int baud, string unidad)
        {
            _puerto = puerto;
            _baud = baud;
            _unidad = unidad;
            // The UI must exist first, because Conectar writes to the labels.
            ConstruirUi();
            Conectar();
        }

        private void ConstruirUi()
        {
            Text = "Probar báscula"; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(420, 250); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var lbl = new Label
            {
                Text = "Puerto " + _puerto + " · " + _baud + " baudios",
                Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = UiTheme.TextoSuave
            };
            Controls.Add(lbl);

            var card = new Panel { Left = 30, Top = 50, Width = 360, Height = 96, BackColor = Color.FromArgb(27, 31, 36) };
            _lblPeso = new Label
            {
                Dock = DockStyle.Fill, Text = "-- kg", ForeColor = Color.White,
                Font = new Font("Segoe UI", 34, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter
            };
            card.Controls.Add(_lblPeso);
            Controls.Add(card);

            _lblEstado = new Label
            {
                Left = 30, Top = 156, Width = 360, Height = 40,
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(_lblEstado);

            // DialogResult OK closes the form when it is shown modally, and CancelButton gives
            // Escape the same effect.
            var btn = new Button { Text = "Cerrar", Left = 140, Top = 200, Width = 140, Height = 36, DialogResult = DialogResult.OK };
            UiTheme.EstiloBoton(btn, UiTheme.Primario);
            Controls.Add(btn);
            CancelButton = btn;
            FormClosed += (_, _) => { _timer?.Dispose(); _bascula?.Dispose(); };
        }

        private void Conectar()
        {
            try
            {
                _bascula = new BasculaSerial();
                _bascula.Conectar(_puerto, _baud, _unidad);
                _lblEstado.Text = "Conectado. Coloca algo en la báscula…";
                _lblEstado.ForeColor = UiTheme.TextoSuave;

                // A Windows Forms timer ticks on the UI thread, so the labels can be updated
                // directly.
                _timer = new Timer { Interval = 250 };
                _timer.Tick += (_, _) =>
                {
                    // The null-forgiving operator holds because the timer is created only after
                    // _bascula is assigned.
                    if (_bascula!.RecibiendoDatos)
                    {
                        // The weight is shown with three decimals, so 1.5 displays as "1.500 kg".
                        _lblPeso.Text = _bascula.PesoActual.ToString("0.000") + " kg";
                        _lblEstado.Text = "✔ Recibiendo datos de la báscula correctamente.";
                        _lblEstado.ForeColor = UiTheme.ExitoOscuro;
                    }
                    else
                    {
                        _lblEstado.Text = "Esperando datos… Si no llega nada, prueba otra velocidad o puerto.";
                        _lblEstado.ForeColor = UiTheme.Advertencia;
                    }
                };
                _timer.Start();
            }
            catch (Exception ex)
            {
                // The timer never starts on this path, so the error text stays until the dialog
                // closes.
                _lblPeso.Text = "✕";
                _lblEstado.Text = "No se pudo abrir el puerto:\n" + ex.Message;
                _lblEstado.ForeColor = UiTheme.Peligro;
            }
        }
    }
}
