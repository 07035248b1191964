/*
 * Renders single glyphs of the Segoe MDL2 Assets font to small transparent bitmaps. The named
 * constants are character codes passed to Mdl2 as code. Bitmaps are cached by code, colour and
 * size, so repeated calls return the same instance.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;

namespace ZenviRel.UI
{
    public static class IconHelper
    {
        public const int Verificador = 59169;
        public const int Agregar = 59152;
        public const int Reloj = 59427;
        public const int Etiqueta = 59628;
        public const int Celular = 59626;
        public const int Pagina = 59331;
        public const int Regresar = 59303;
        public const int Carpeta = 59575;
        public const int Cronometro = 59670;
        public const int Documento = 59557;
        public const int Escudo = 59375;
        public const int Personas = 59158;
        public const int Banco = 59429;
        public const int Reporte = 59897;
        public const int Grafica = 59858;
        public const int Carrito = 59327;
        public const int Bolsa = 59161;
        public const int Persona = 59259;
        public const int Engrane = 59155;
        public const int Guardar = 59214;
        public const int Candado = 59182;
        public const int Conexion = 59449;
        public const int Equipo = 59767;
        public const int Bitacora = 59234;
        public const int Descargar = 59542;

        /// <summary>
        /// Entries are never removed. Callers share the cached bitmaps, so disposing a returned
        /// bitmap would break every later call that uses the same key.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> _cache = new Dictionary<string, Bitmap>();

        public static Bitmap Mdl2(int code, Color color, int size = 18)
        {
            // The key joins the hex code, the ARGB value and the size; the same glyph in another
            // colour or size gets its own bitmap.
            string clave = code.ToString("X") + "|" + color.ToArgb().ToString() + "|" + size.ToString();
            Bitmap cached;
            if (_cache.TryGetValue(clave, out cached)) return cached;
            string glifo = ((char)code).ToString();
            // Adds 8 pixels of padding to each side length; size 18 gives a 26×26 bitmap with the
            // glyph centred.
            int lado = size + 8;
            var bmp = new Bitmap(lado, lado);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                using (var fuente = new Font("Segoe MDL2 Assets", size, GraphicsUnit.Pixel))
                using (var brocha = new SolidBrush(color))
                {
                    var formato = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString(glifo, fuente, brocha, new RectangleF(0f, 0f, lado, lado), formato);
                }
            }
            _cache[clave] = bmp;
            return bmp;
        }
    }
}
