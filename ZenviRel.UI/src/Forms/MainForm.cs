/*
 * Shows the main menu: a 3×4 grid of buttons, each opening a modal form, and most admin areas
 * first pass PermisoHelper.Asegurar with a permission key. The session's current cash register
 * (Session.CajaActual) is shared state. Selling and the cash dialogs need it, opening or cutting
 * the register refetches it from the cash service, and the bottom status bar is redrawn from it
 * after each dialog. F2 starts a sale from anywhere in the window, and logging out sets
 * CerrarSesionSolicitado before closing so the code that showed this form can tell a logout from a
 * plain close.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;
using ZenviRel.UI.Controls;

namespace ZenviRel.UI.Forms
{
    public class MainForm : Form
    {
        private readonly AppServices _s;
        private Label _lblEstado;
        /// <summary>
        /// This is true only when the window closed through the logout button.
        /// </summary>
        public bool CerrarSesionSolicitado { get; private set; }

        public MainForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // KeyPreview lets the form see F2 even while a menu button has focus.
            KeyPreview = true;
            KeyDown += MainForm_KeyDown;
        }

        private void ConstruirUi()
        {
            Text = "ZenviRel - Punto de Venta";
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(900, 600);
            BackColor = UiTheme.Fondo;
            Font = UiTheme.FuenteBase;

            var encabezado = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = Color.White };
            var logo = IntegratedLogo.Create(240, 70);
            logo.Location = new Point(22, 8);
            // The user label is left blank when no user is in the session.
            var u = _s.Session.UsuarioActual;
            var lblUsuario = new Label
            {
                Text = "Usuario: " + (u != null ? u.Nombre + " (" + u.RolNombre + ")" : ""),
                ForeColor = AccessStyle.Ink,
                Font = new Font("Segoe UI", 10f),
                Top = 24,
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            encabezado.Controls.Add(logo);
            encabezado.Controls.Add(lblUsuario);
            // Keeps the user label 24 px from the header's right edge whenever the header is
            // resized.
            encabezado.Resize += (s, e) => lblUsuario.Left = encabezado.Width - lblUsuario.Width - 24;

            var barraInf = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = UiTheme.PrimarioOscuro };
            _lblEstado = new Label { ForeColor = Color.White, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0) };
            barraInf.Controls.Add(_lblEstado);

            var menu = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(30), ColumnCount = 3, RowCount = 4, BackColor = UiTheme.Fondo };
            // Equal percentage columns and rows give twelve equal cells, one for each button added
            // below.
            for (int i = 0; i < 3; i++) menu.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            for (int i = 0; i < 4; i++) menu.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));

            menu.Controls.Add(BotonMenu("VENDER (F2)", UiTheme.Primario, (s, e) => AbrirVenta()), 0, 0);
            menu.Controls.Add(BotonMenu("Productos", UiTheme.Acento, (s, e) => Abrir(new ProductosForm(_s))), 1, 0);
            menu.Controls.Add(BotonMenu("Caja", UiTheme.Acento, (s, e) => AbrirCaja()), 2, 0);
            menu.Controls.Add(BotonMenu("Compras", UiTheme.Acento, (s, e) => AbrirCompras()), 0, 1);
            menu.Controls.Add(BotonMenu("Proveedores", UiTheme.Acento, (s, e) => AbrirProveedores()), 1, 1);
            menu.Controls.Add(BotonMenu("Corte de Caja", UiTheme.Acento, (s, e) => AbrirCorte()), 2, 1);
            menu.Controls.Add(BotonMenu("Reportes", UiTheme.Acento, (s, e) => AbrirReportes()), 0, 2);
            menu.Controls.Add(BotonMenu("Usuarios", UiTheme.Acento, (s, e) => AbrirUsuarios()), 1, 2);
            menu.Controls.Add(BotonMenu("Configuración", UiTheme.Acento, (s, e) => AbrirConfig()), 2, 2);
            menu.Controls.Add(BotonMenu("Respaldo", UiTheme.Acento, (s, e) => AbrirRespaldo()), 0, 3);
            menu.Controls.Add(BotonMenu("Facturas (CFDI)", UiTheme.Acento, (s, e) => AbrirFacturas()), 1, 3);
            menu.Controls.Add(BotonMenu("Cerrar sesión", UiTheme.Peligro, (s, e) => CerrarSesion()), 2, 3);

            var soporteBtn = new Button
            {
                Text = "Centro de soporte · Chat y asistencia",
                Dock = DockStyle.Bottom,
                Height = 42,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = AccessStyle.Ink
            };
            soporteBtn.FlatAppearance.BorderSize = 0;
            soporteBtn.Click += (sender, args) =>
            {
                using (var f = new CentroSoporteForm(_s))
                    f.ShowDialog(this);
            };

            // Docking works from the last added control backwards, so the header sits on top and
            // the status bar at the bottom. The support button sits just above the status bar, and
            // the menu fills the rest.
            Controls.Add(menu);
            Controls.Add(soporteBtn);
            Controls.Add(barraInf);
            Controls.Add(encabezado);
            ActualizarEstado();
        }

        private Button BotonMenu(string texto, Color color, EventHandler onClick)
        {
            var b = new Button { Text = texto, Dock = DockStyle.Fill, Margin = new Padding(12) };
            UiTheme.EstiloBotonMenu(b);
            b.BackColor = color;
            b.Click += onClick;
            return b;
        }

        private void ActualizarEstado()
        {
            var caja = _s.Session.CajaActual;
            // With no open register the bar reads "Caja CERRADA". The date after the separator is
            // taken when the status was last refreshed and does not update on its own.
            string txt = (caja != null ? "Caja ABIERTA desde " + caja.FechaApertura.ToString("dd/MM HH:mm") + " (inicial " + UiTheme.Money(caja.MontoInicial) + ")" : "Caja CERRADA");
            _lblEstado.Text = txt + "    |    " + DateTime.Now.ToString("dddd dd/MM/yyyy");
        }

        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F2) { AbrirVenta(); e.Handled = true; }
        }

        /// <summary>
        /// Disposes the dialog once it closes, then refreshes the status bar in case the dialog
        /// changed the session's register.
        /// </summary>
        private void Abrir(Form f)
        {
            using (f) f.ShowDialog(this);
            ActualizarEstado();
        }

        private void AbrirVenta()
        {
            // A sale needs an open register, and the user may open one on the spot; declining or
            // cancelling either prompt stops the sale.
            if (_s.Session.CajaActual == null)
            {
                if (MessageBox.Show("No hay caja abierta. ¿Desea abrir la caja ahora?", "ZenviRel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                if (!AbrirAperturaCaja()) return;
            }
            Abrir(new VentaForm(_s));
        }

        /// <summary>
        /// On OK, the session's register is reloaded for the current user, which requires
        /// UsuarioActual to be set; any other dialog result returns false.
        /// </summary>
        private bool AbrirAperturaCaja()
        {
            using (var f = new AperturaCajaForm(_s))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id);
                    ActualizarEstado();
                    return true;
                }
            }
            return false;
        }

        private void AbrirCaja()
        {
            // Without an open register this button only runs the opening dialog, and cash
            // movements need a second click.
            if (_s.Session.CajaActual == null) { AbrirAperturaCaja(); return; }
            Abrir(new MovimientoCajaForm(_s));
        }

        private void AbrirCorte()
        {
            // The open-register check runs before the permission prompt, so a user without the
            // permission still sees this message first.
            if (_s.Session.CajaActual == null) { MessageBox.Show("No hay caja abierta para cortar.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (!PermisoHelper.Asegurar(_s, this, "caja.corte", "Realizar corte de caja")) return;
            using (var f = new CorteCajaForm(_s))
            {
                f.ShowDialog(this);
                // The register is refetched whatever the dialog result, so the session and the
                // status bar match the cash service after a cut.
                _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id);
                ActualizarEstado();
            }
        }

        private void AbrirCompras()
        {
            if (!PermisoHelper.Asegurar(_s, this, "compras.administrar", "Registrar compras")) return;
            Abrir(new ComprasForm(_s));
        }

        private void AbrirProveedores()
        {
            if (!PermisoHelper.Asegurar(_s, this, "proveedores.administrar", "Administrar proveedores")) return;
            Abrir(new ProveedoresForm(_s));
        }

        private void AbrirReportes()
        {
            if (!PermisoHelper.Asegurar(_s, this, "reportes.ver", "Ver reportes")) return;
            Abrir(new ReporteVentasForm(_s));
        }

        private void AbrirUsuarios()
        {
            if (!PermisoHelper.Asegurar(_s, this, "usuarios.administrar", "Administrar usuarios")) return;
            Abrir(new UsuariosForm(_s));
        }

        private void AbrirConfig()
        {
            if (!PermisoHelper.Asegurar(_s, this, "configuracion.editar", "Editar configuración")) return;
            Abrir(new ConfiguracionForm(_s));
        }

        private void AbrirRespaldo()
        {
            if (!PermisoHelper.Asegurar(_s, this, "respaldo.administrar", "Administrar respaldos")) return;
            Abrir(new RespaldoForm(_s));
        }

        private void AbrirFacturas()
        {
            // Invoices reuse the reports permission key.
            if (!PermisoHelper.Asegurar(_s, this, "reportes.ver", "Ver facturas (CFDI)")) return;
            Abrir(new CfdiListForm(_s));
        }

        private void CerrarSesion()
        {
            if (MessageBox.Show("¿Cerrar sesión?", "ZenviRel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            CerrarSesionSolicitado = true;
            // The null-conditional passes a null id to the audit log when no user is set.
            _s.Auditoria.Registrar(_s.Session.UsuarioActual?.Id, "logout", null, null, null);
            Close();
        }
    }
}
