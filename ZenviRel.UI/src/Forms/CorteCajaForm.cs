/*
 * Shows a summary of the current user's open cash register and closes it with the cash actually
 * counted. The constructor computes the summary once from Session.CajaActual, so the figures are a
 * snapshot taken when the form opens. ConstruirUi stacks labels top-down using a running y
 * coordinate passed by reference. As the user types, Recalcular shows the counted cash minus the
 * expected cash. Cerrar asks for confirmation, closes the register through _s.Caja, records an
 * audit entry, clears the session's register, starts a report tick in the background, prints a
 * ticket if a printer is set, and returns OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Models;
using ZenviRel.Printing;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Corte de caja: resume la sesión del usuario actual y permite cerrarla
    /// registrando el efectivo realmente contado.
    /// </summary>
    public class CorteCajaForm : Form
    {
        private readonly AppServices _s;
        private readonly ResumenCorte _resumen;
        private TextBox _txtEfectivoReal;
        private Label _lblDiferencia;
        private Button _btnCerrar;

        public CorteCajaForm(AppServices s)
        {
            _s = s;
            // The session must have an open register at this point, because CajaActual is
            // dereferenced without a check.
            _resumen = _s.Caja.CalcularResumen(_s.Session.CajaActual.Id);
            ConstruirUi();
        }

        private void ConstruirUi()
        {
            Text = "Corte de caja";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 520);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            UiTheme.AjustarAlMonitor(this);

            // Each helper places its control at y and then advances y by the height it used.
            int y = 16;
            Titulo("Resumen de caja", ref y);
            Fila("Cajero:", _resumen.CajeroNombre, ref y);
            Fila("Apertura:", _resumen.FechaApertura.ToString("dd/MM/yyyy HH:mm"), ref y);
            Fila("Monto inicial:", UiTheme.Money(_resumen.MontoInicial), ref y);
            Separador(ref y);
            Fila("N° de ventas:", _resumen.NumeroVentas.ToString(), ref y);
            Fila("Total ventas:", UiTheme.Money(_resumen.TotalVentas), ref y);
            Fila("  Efectivo:", UiTheme.Money(_resumen.TotalEfectivo), ref y);
            Fila("  Tarjeta:", UiTheme.Money(_resumen.TotalTarjeta), ref y);
            Fila("  Transferencia:", UiTheme.Money(_resumen.TotalTransferencia), ref y);
            Fila("Entradas:", UiTheme.Money(_resumen.TotalEntradas), ref y);
            Fila("Salidas:", UiTheme.Money(_resumen.TotalSalidas), ref y);
            Separador(ref y);
            Fila("Efectivo esperado:", UiTheme.Money(_resumen.EfectivoEsperado), ref y, fuerte: true);

            var lblR = new Label { Text = "Efectivo contado en caja:", Left = 24, Top = y, Width = 380 };
            y += 24;
            // The box starts at "0", so the difference first shows the full expected amount as
            // missing.
            _txtEfectivoReal = new TextBox { Left = 24, Top = y, Width = 380, Height = 34, Font = UiTheme.FuenteGrande, Text = "0" };
            // Recalculates on every keystroke.
            _txtEfectivoReal.TextChanged += (_, __) => Recalcular();
            Controls.Add(lblR);
            Controls.Add(_txtEfectivoReal);
            y += 44;

            _lblDiferencia = new Label { Left = 24, Top = y, Width = 380, Height = 30, Font = new Font("Segoe UI", 13f, FontStyle.Bold) };
            Controls.Add(_lblDiferencia);
            y += 40;

            _btnCerrar = new Button { Text = "Cerrar caja", Left = 24, Top = y, Width = 240, Height = 46 };
            var btnCancelar = new Button { Text = "Cancelar", Left = 276, Top = y, Width = 128, Height = 46, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(_btnCerrar, UiTheme.Peligro);
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            _btnCerrar.Click += (_, __) => Cerrar();
            Controls.Add(_btnCerrar);
            Controls.Add(btnCancelar);
            CancelButton = btnCancelar;

            // This initial call fills the difference label before the user types anything.
            Recalcular();
        }

        private void Titulo(string t, ref int y)
        {
            Controls.Add(new Label { Text = t, Left = 24, Top = y, Width = 380, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario });
            y += 30;
        }

        private void Fila(string etq, string val, ref int y, bool fuerte = false)
        {
            Controls.Add(new Label { Text = etq, Left = 24, Top = y, Width = 230, Font = fuerte ? UiTheme.FuenteGrande : UiTheme.FuenteBase });
            Controls.Add(new Label
            {
                Text = val,
                Left = 254,
                Top = y,
                Width = 150,
                TextAlign = ContentAlignment.MiddleRight,
                Font = fuerte ? UiTheme.FuenteGrande : UiTheme.FuenteBase
            });
            // Emphasized rows use the larger font and so take 30 pixels instead of 24.
            y += fuerte ? 30 : 24;
        }

        private void Separador(ref int y)
        {
            Controls.Add(new Label { BorderStyle = BorderStyle.Fixed3D, Left = 24, Top = y, Width = 380, Height = 2 });
            y += 10;
        }

        /// <summary>
        /// TryParse uses the current culture and allows thousands separators and a sign. On failure
        /// it leaves v at 0, so empty or unparsable text counts as zero cash, both in the label and
        /// in the amount Cerrar sends.
        /// </summary>
        private decimal EfectivoReal()
        {
            decimal v;
            decimal.TryParse((_txtEfectivoReal.Text ?? "").Trim(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out v);
            return v;
        }

        private void Recalcular()
        {
            // A positive value means extra cash. With 1000 expected, counting 1050 shows 50
            // "(sobra)" and counting 980 shows -20 "(falta)".
            var diferencia = EfectivoReal() - _resumen.EfectivoEsperado;
            _lblDiferencia.Text = diferencia == 0m
                ? "Diferencia: $0.00 (cuadra)"
                : "Diferencia: " + UiTheme.Money(diferencia) + (diferencia > 0 ? " (sobra)" : " (falta)");
            _lblDiferencia.ForeColor = diferencia == 0m ? UiTheme.Primario : UiTheme.Peligro;
        }

        private void Cerrar()
        {
            // Any answer other than Yes leaves the register open and changes nothing.
            if (MessageBox.Show("¿Cerrar la caja con este corte? Esta acción no se puede deshacer.",
                "ZenviRel", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            try
            {
                // The counted cash is re-read at click time. The returned CorteCaja carries the
                // Diferencia that is audited, printed and shown.
                var corte = _s.Caja.CerrarCaja(_s.Session.CajaActual.Id, EfectivoReal(), _s.Session.UsuarioActual.Id);
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "caja.corte", "cortes_caja", corte.Id.ToString(),
                    "Diferencia " + UiTheme.Money(corte.Diferencia));
                // Clearing CajaActual marks the session as having no open register once the close
                // has been recorded.
                _s.Session.CajaActual = null;
                // The report tick runs on a thread-pool task that is not awaited, so the dialog
                // does not wait for it, and its errors are not seen here.
                System.Threading.Tasks.Task.Run(() => _s.Informes.Tick(DateTime.Now));
                // Printing happens only after the close is recorded. ImprimirCorte swallows its
                // own errors, so a printer failure never reaches the catch below.
                ImprimirCorte(corte);
                MessageBox.Show("Corte realizado.\nDiferencia: " + UiTheme.Money(corte.Diferencia),
                    "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // If closing or auditing throws, the message is shown and the form stays open for
                // another try.
                MessageBox.Show(ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ImprimirCorte(CorteCaja c)
        {
            var impresora = _s.Config.TicketImpresora;
            // With no ticket printer configured, no ticket is printed and nothing is reported.
            if (string.IsNullOrWhiteSpace(impresora)) return;
            // A 58 mm paper width gives 32 characters per line. Any other setting gives 48.
            var ancho = _s.Config.TicketAncho == 58 ? 32 : 48;
            var lineas = new System.Collections.Generic.List<string>
            {
                Centrar(_s.Config.NegocioNombre, ancho),
                Centrar("CORTE DE CAJA", ancho),
                new string('-', ancho),
                "Cajero: " + c.UsuarioNombre,
                "Fecha:  " + c.Fecha.ToString("dd/MM/yyyy HH:mm"),
                new string('-', ancho),
                Par("Monto inicial:", UiTheme.Money(c.MontoInicial), ancho),
                Par("Total ventas:", UiTheme.Money(c.TotalVentas), ancho),
                Par("Efectivo:", UiTheme.Money(c.TotalEfectivo), ancho),
                Par("Tarjeta:", UiTheme.Money(c.TotalTarjeta), ancho),
                Par("Transferencia:", UiTheme.Money(c.TotalTransferencia), ancho),
                new string('-', ancho),
                Par("Esperado:", UiTheme.Money(c.EfectivoEsperado), ancho),
                Par("Contado:", UiTheme.Money(c.EfectivoReal), ancho),
                Par("Diferencia:", UiTheme.Money(c.Diferencia), ancho)
            };
            try
            {
                // Text is encoded in code page 858 to match the code page that the CodePage858
                // command selects on the printer, so accented characters print as intended.
                var enc = System.Text.Encoding.GetEncoding(858);
                var bytes = new System.Collections.Generic.List<byte>();
                bytes.AddRange(EscPos.Init());
                bytes.AddRange(EscPos.CodePage858());
                // Each ticket line ends with a line feed byte.
                foreach (var l in lineas) { bytes.AddRange(enc.GetBytes(l)); bytes.Add(0x0A); }
                // Feeds three lines, then cuts the paper.
                bytes.AddRange(EscPos.Feed(3));
                bytes.AddRange(EscPos.Cut());
                RawPrinterHelper.EnviarBytes(impresora, bytes.ToArray());
            }
            catch { }
        }

        /// <summary>
        /// Left-pads by half the free width and does not pad on the right. "CORTE DE CAJA" (13
        /// characters) at width 32 gets (32-13)/2 = 9 spaces. Text at least w long is cut to w.
        /// </summary>
        private static string Centrar(string t, int w)
        {
            t = t ?? "";
            if (t.Length >= w) return t.Substring(0, w);
            return new string(' ', (w - t.Length) / 2) + t;
        }

        /// <summary>
        /// Spaces fill the gap so the right-hand text ends at column w. "Efectivo:" (9) and
        /// "$100.00" (7) at width 32 get 16 spaces. If the two texts are too long, one space is
        /// kept and the line runs past w.
        /// </summary>
        private static string Par(string izq, string der, int w)
        {
            izq = izq ?? ""; der = der ?? "";
            var e = w - izq.Length - der.Length;
            if (e < 1) e = 1;
            return izq + new string(' ', e) + der;
        }
    }
}
