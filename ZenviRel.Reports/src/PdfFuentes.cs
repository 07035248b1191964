using System;
using System.IO;
using PdfSharp.Fonts;

namespace ZenviRel.Reports
{
    /// <summary>
    /// Fuentes para PDFsharp. Fuera de Windows PDFsharp no encuentra Arial, así que se usa el
    /// archivo de Windows si existe y, si no, Liberation Sans (mismas métricas que Arial).
    /// Asegurar() se llama antes de crear el primer XFont.
    /// </summary>
    internal sealed class PdfFuentes : IFontResolver
    {
        static readonly object Candado = new object();
        static bool _asignado;

        public static void Asegurar()
        {
            lock (Candado)
            {
                if (_asignado) return;
                if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new PdfFuentes();
                _asignado = true;
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            string cara = (bold ? "b" : "") + (italic ? "i" : "");
            return new FontResolverInfo("arial" + cara);
        }

        public byte[] GetFont(string faceName)
        {
            string cara = faceName.Substring("arial".Length);
            string windows = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts) ?? "", "arial" + (cara == "" ? "" : cara == "b" ? "bd" : cara) + ".ttf");
            string liberation = "/usr/share/fonts/truetype/liberation/LiberationSans-" +
                (cara == "b" ? "Bold" : cara == "i" ? "Italic" : cara == "bi" ? "BoldItalic" : "Regular") + ".ttf";
            if (File.Exists(windows)) return File.ReadAllBytes(windows);
            if (File.Exists(liberation)) return File.ReadAllBytes(liberation);
            throw new FileNotFoundException("No se encontró la fuente Arial ni Liberation Sans (paquete fonts-liberation).");
        }
    }
}
