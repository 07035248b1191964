/*
 * Holds shared, changeable colors and fonts for the Windows Forms screens, plus helpers that apply
 * them to buttons, grids and forms. Aplicar swaps only the brand colors (Primario, PrimarioOscuro,
 * Acento, Header, Sidebar, SidebarHover) for a theme key; the other colors keep their starting
 * values. The Estilo helpers read the color fields when they run, so a control styled before
 * Aplicar keeps the old colors until it is styled again. AppIcon extracts the executable's icon
 * once and caches it. AjustarAlMonitor shrinks and centers a form inside the monitor's working
 * area when the form is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenviRel.UI
{
    /// <summary>Tema visual reutilizable.</summary>
    public static class UiTheme
    {
        /// <summary>
        /// The color fields are public and writable so Aplicar can replace them at runtime. The
        /// starting values of the six brand colors are the same as the "azul" branch of Aplicar.
        /// </summary>
        public static Color Fondo = Color.FromArgb(236, 239, 243);
        public static Color Panel = Color.White;
        public static Color Primario = Color.FromArgb(45, 125, 210);   // azul de marca
        public static Color PrimarioOscuro = Color.FromArgb(31, 92, 158);
        public static Color Acento = Color.FromArgb(59, 139, 217);
        public static Color Header = Color.FromArgb(45, 125, 210);    // barra superior
        public static Color Sidebar = Color.FromArgb(27, 31, 36);    // panel lateral
        public static Color SidebarHover = Color.FromArgb(45, 125, 210);
        /// <summary>
        /// SidebarActivo has the same value as Exito. Aplicar changes neither of them, so the
        /// active-item green stays the same in every theme.
        /// </summary>
        public static Color SidebarActivo = Color.FromArgb(39, 174, 96);
        public static Color SidebarTexto = Color.FromArgb(228, 231, 235);
        public static Color Exito = Color.FromArgb(39, 174, 96);
        public static Color ExitoOscuro = Color.FromArgb(30, 142, 80);
        public static Color Peligro = Color.FromArgb(231, 76, 60);
        public static Color Advertencia = Color.FromArgb(243, 156, 18);
        public static Color Texto = Color.FromArgb(33, 37, 41);
        public static Color TextoSuave = Color.FromArgb(108, 117, 125);

        /// <summary>
        /// These fonts are shared instances. EstiloGrid assigns FuenteBase directly instead of
        /// creating a new font.
        /// </summary>
        public static readonly Font FuenteBase = new Font("Segoe UI", 10, FontStyle.Regular);
        public static readonly Font FuenteTitulo = new Font("Segoe UI", 16, FontStyle.Bold);
        public static readonly Font FuenteGrande = new Font("Segoe UI", 13, FontStyle.Bold);
        public static readonly Font FuenteTotal = new Font("Segoe UI", 30, FontStyle.Bold);

        private static Icon _appIcon;
        /// <summary>
        /// A separate flag is needed because null is a valid cached result when extraction fails.
        /// Without the flag, every read would retry the extraction.
        /// </summary>
        private static bool _appIconCargado;
        public static Icon AppIcon
        {
            get
            {
                if (!_appIconCargado)
                {
                    // The flag is set before the attempt, so even when extraction throws, later
                    // reads return the cached null without trying again.
                    _appIconCargado = true;
                    try { _appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                    catch { _appIcon = null; }
                }
                return _appIcon;
            }
        }

        // Temas disponibles (se persisten en la tabla Configuracion como "ui.tema")
        public static string TemaActual { get; private set; } = "azul";
        /// <summary>
        /// Each entry pairs a stored key with the name shown to the user. The keys match the case
        /// labels in Aplicar.
        /// </summary>
        public static readonly (string Clave, string Nombre)[] Temas = new[]
        {
            ("azul", "Azul (claro)"),
            ("oscuro", "Azul noche (oscuro)"),
            ("verde", "Verde"),
            ("gris", "Gris"),
        };

        public static void Aplicar(string tema)
        {
            // A null or empty key falls back to "azul". Other keys are lowercased, so "Oscuro"
            // selects the dark palette. An unknown key such as "rojo" is stored in TemaActual as
            // given but gets the azul colors through the default branch.
            TemaActual = string.IsNullOrEmpty(tema) ? "azul" : tema.ToLowerInvariant();
            switch (TemaActual)
            {
                case "oscuro":
                    Primario = Color.FromArgb(23, 55, 94); PrimarioOscuro = Color.FromArgb(13, 32, 56); Acento = Color.FromArgb(33, 80, 130);
                    Header = Color.FromArgb(17, 34, 58); Sidebar = Color.FromArgb(9, 14, 22); SidebarHover = Color.FromArgb(23, 55, 94);
                    break;
                case "verde":
                    Primario = Color.FromArgb(33, 140, 90); PrimarioOscuro = Color.FromArgb(25, 110, 70); Acento = Color.FromArgb(46, 160, 100);
                    Header = Color.FromArgb(33, 140, 90); Sidebar = Color.FromArgb(24, 34, 29); SidebarHover = Color.FromArgb(33, 140, 90);
                    break;
                case "gris":
                    Primario = Color.FromArgb(84, 92, 104); PrimarioOscuro = Color.FromArgb(64, 71, 82); Acento = Color.FromArgb(110, 118, 130);
                    Header = Color.FromArgb(74, 82, 94); Sidebar = Color.FromArgb(40, 43, 48); SidebarHover = Color.FromArgb(90, 98, 110);
                    break;
                default: // azul claro
                    Primario = Color.FromArgb(45, 125, 210); PrimarioOscuro = Color.FromArgb(31, 92, 158); Acento = Color.FromArgb(59, 139, 217);
                    Header = Color.FromArgb(45, 125, 210); Sidebar = Color.FromArgb(27, 31, 36); SidebarHover = Color.FromArgb(45, 125, 210);
                    break;
            }
        }

        public static void EstiloBoton(Button b, Color? color = null)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            // When no color is passed, Primario is read at call time, so the button takes
            // whichever theme is active at that moment.
            b.BackColor = color ?? Primario;
            b.ForeColor = Color.White;
            b.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            b.Height = 44;
            // The hover and pressed colors are derived from the final BackColor, so a custom color
            // passed in gets matching shades. This must run after BackColor is assigned.
            b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(b.BackColor, 0.15f);
            b.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(b.BackColor, 0.1f);
        }

        public static void EstiloBotonMenu(Button b)
        {
            // EstiloBoton sets a height of 44 and an 11 pt font. Those are overridden here, so
            // they must be set after this call.
            EstiloBoton(b);
            b.Height = 90;
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.Font = new Font("Segoe UI", 13, FontStyle.Bold);
        }

        public static void EstiloBotonSidebar(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = Sidebar;
            b.ForeColor = SidebarTexto;
            b.Font = new Font("Segoe UI", 10, FontStyle.Regular);
            b.TextAlign = ContentAlignment.MiddleLeft;
            b.TextImageRelation = TextImageRelation.ImageBeforeText;
            b.Padding = new Padding(10, 0, 0, 0);
            b.Height = 38;
            b.Margin = Padding.Empty;
            b.Cursor = Cursors.Hand;
            // Sidebar buttons take their hover and pressed colors straight from theme fields
            // rather than lightening BackColor.
            b.FlatAppearance.MouseOverBackColor = SidebarHover;
            b.FlatAppearance.MouseDownBackColor = PrimarioOscuro;
        }

        public static void EstiloGrid(DataGridView g)
        {
            g.BackgroundColor = Panel;
            g.BorderStyle = BorderStyle.None;
            // Header visual styles must be off, or WinForms ignores the custom header BackColor
            // and ForeColor.
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = Primario;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            // The header selection color is set to Primario so the header looks the same when it
            // is selected.
            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Primario;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.ColumnHeadersHeight = 38;
            g.RowTemplate.Height = 34;
            g.DefaultCellStyle.Font = FuenteBase;
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(208, 228, 248);
            g.DefaultCellStyle.SelectionForeColor = Texto;
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(244, 247, 250);
            g.RowHeadersVisible = false;
            g.AllowUserToAddRows = false;
            g.AllowUserToResizeRows = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.MultiSelect = false;
            g.ReadOnly = true;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.GridColor = Color.FromArgb(224, 228, 232);
            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        }

        /// <summary>
        /// Formats with N2 under the current culture after a literal "$". For example, 1234.5
        /// becomes "$1,234.50" with comma grouping, and -5 becomes "$-5.00".
        /// </summary>
        public static string Money(decimal valor) => "$" + valor.ToString("N2");

        /// <summary>Ajusta la ventana al área visible del monitor al mostrarse (evita que queden cortadas al
        /// final/arriba en pantallas más pequeñas o con la barra de tareas visible). El AutoScroll permite
        /// alcanzar cualquier control si aún así quedara corto.</summary>
        public static void AjustarAlMonitor(System.Windows.Forms.Form f)
        {
            // AutoScroll is turned on first so that every control can still be reached after the
            // form is shrunk.
            f.AutoScroll = true;
            f.Shown += (s, e) =>
            {
                try
                {
                    var area = System.Windows.Forms.Screen.FromControl(f).WorkingArea;
                    // Each side keeps a 12-pixel margin. For example, a 1400x800 form in a
                    // 1366x728 area becomes 1354x716 and is then placed 6 pixels in from each
                    // edge. If the form is still larger than the area, Math.Max(0, …) pins it to
                    // the area's top-left corner.
                    int w = Math.Min(f.Width, area.Width - 12);
                    int h = Math.Min(f.Height, area.Height - 12);
                    if (w != f.Width || h != f.Height) f.Size = new System.Drawing.Size(w, h);
                    f.Location = new System.Drawing.Point(area.X + Math.Max(0, (area.Width - f.Width) / 2), area.Y + Math.Max(0, (area.Height - f.Height) / 2));
                }
                catch { }
            };
        }
    }
}
