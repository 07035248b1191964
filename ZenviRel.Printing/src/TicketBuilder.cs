/*
 * Builds a sale receipt from one TicketData in two forms: an ESC/POS byte stream for a thermal
 * printer and a plain-text preview for the screen. Both paths share CuerpoLineas, which lays out
 * the folio, items, optional lot and expiry sub-lines, totals and payments as fixed-width strings.
 * They differ only in the header, the closing message and the printer commands around the body.
 * Column width comes from AnchoMm: 58 gives 32 columns and any other value gives 48.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using ZenviRel.Core.Dtos;

namespace ZenviRel.Printing
{
    /// <summary>
    /// Construye el contenido del ticket de venta.
    /// - BuildBytes(TicketData): comandos ESC/POS -> se envía a la impresora RAW.
    /// - BuildPreview(TicketData): texto plano -> vista previa en pantalla.
    /// </summary>
    public static class TicketBuilder
    {
        #region Utilidades de texto

        private static int Ancho(TicketData d)
        {
            // The 58 mm versus other split must stay in step with the logo width limit in
            // BuildBytes, which allows 48 bytes on 58 mm paper and 72 otherwise.
            return d.AnchoMm == 58 ? 32 : 48;
        }

        private static Encoding ObtenerEncoding()
        {
            // The resulting bytes are meant to match the code page that BuildBytes selects on the
            // printer with EscPos.CodePage858.
            try { return Encoding.GetEncoding(858); }          // PC858: Latin-1 con €
            catch { return Encoding.GetEncoding(850); }
        }

        private static string Dinero(TicketData d, decimal valor)
        {
            // A null symbol falls back to "$". N2 uses the current culture, so under en-US 1234.5
            // prints as "$1,234.50".
            return (d.MonedaSimbolo ?? "$") + valor.ToString("N2");
        }

        private static string Cantidad(decimal c)
        {
            // Whole quantities drop their decimals (3.00 gives "3"). Fractional ones keep up to
            // three decimals (1.25 gives "1.25", 0.3333 gives "0.333").
            return c == Math.Truncate(c) ? ((long)c).ToString() : c.ToString("0.###");
        }

        /// <summary>Texto a la izquierda + texto a la derecha, rellenado a 'ancho'.</summary>
        private static string DosColumnas(string izq, string der, int ancho)
        {
            if (izq == null) izq = "";
            if (der == null) der = "";
            // The left text is trimmed so at least one space separates it from the right text.
            // With ancho 32 and der "$120.00" (7 chars), maxIzq is 25, so izq is cut to 24 chars
            // and padded with 1 space. If der leaves no room, izq is not cut, padding stays at 1
            // and the line runs past ancho.
            int maxIzq = ancho - der.Length;
            if (izq.Length > maxIzq - 1 && maxIzq - 1 > 0)
                izq = izq.Substring(0, maxIzq - 1);

            int espacios = ancho - izq.Length - der.Length;
            if (espacios < 1) espacios = 1;
            return izq + new string(' ', espacios) + der;
        }

        private static string Centrar(string texto, int ancho)
        {
            if (texto == null) texto = "";
            // Long text is truncated, not wrapped. Short text gets left padding only, so "ABC" in
            // 32 columns gets 14 leading spaces and no trailing spaces.
            if (texto.Length >= ancho) return texto.Substring(0, ancho);
            int espacios = (ancho - texto.Length) / 2;
            return new string(' ', espacios) + texto;
        }

        /// <summary>Agrega al ticket el detalle de un lote con sangría, partiendo las líneas
        /// en el último espacio que cabe para no cortar palabras.</summary>
        private static void AgregarDetalleLote(List<string> lineas, string texto, int ancho)
        {
            // Sin caracteres de control: el plegado sólo trabaja con texto de una línea.
            var limpio = new StringBuilder();
            // Control characters such as newlines and tabs become spaces, so every width count
            // below applies to a single physical line.
            foreach (char c in texto)
                limpio.Append(char.IsControl(c) ? ' ' : c);
            string fragmento = limpio.ToString();

            // Example with ancho 32: tope is 30.
            int tope = ancho - 2;            // dos espacios de sangría
            int pos = 0;
            while (pos < fragmento.Length)
            {
                int trozo = Math.Min(tope, fragmento.Length - pos);
                if (pos + trozo < fragmento.Length)
                {
                    // This searches backwards over the block [pos, pos+trozo-1] for its last
                    // space. Requiring corte > pos avoids an empty piece. A word longer than tope
                    // with no space is cut hard at tope.
                    int corte = fragmento.LastIndexOf(' ', pos + trozo - 1, trozo);
                    if (corte > pos)
                        trozo = corte - pos;      // parte en el último espacio del bloque
                }
                lineas.Add("  " + fragmento.Substring(pos, trozo));
                pos += trozo;
                // Exactly one space is skipped at each break. Trace with tope 30, 40 chars and the
                // last block space at index 25: the first line holds 25 chars, pos becomes 26, and
                // the second line holds the remaining 14.
                if (pos < fragmento.Length && fragmento[pos] == ' ') pos++;   // el espacio sobra
            }
        }

        /// <summary>
        /// Item names are added as they are, with no truncation or wrapping. Every other line is
        /// built to fit ancho.
        /// </summary>
        private static List<string> CuerpoLineas(TicketData d)
        {
            int ancho = Ancho(d);
            var lista = new List<string>();
            lista.Add(new string('-', ancho));
            lista.Add("Folio: " + d.Folio);
            lista.Add("Fecha: " + d.Fecha.ToString("dd/MM/yyyy HH:mm"));
            if (!string.IsNullOrWhiteSpace(d.Cajero)) lista.Add("Cajero: " + d.Cajero);
            lista.Add(new string('-', ancho));

            // d.Lineas, each l.Lotes and d.Pagos are enumerated with no null check, so each must
            // be non-null.
            foreach (TicketLinea l in d.Lineas)
            {
                lista.Add(l.Nombre);
                string izq = "  " + Cantidad(l.Cantidad) + " x " + Dinero(d, l.PrecioUnitario);
                lista.Add(DosColumnas(izq, Dinero(d, l.Importe), ancho));
                if (d.MostrarLotesCaducidad)
                {
                    // Subrenglones de lote y caducidad, sangrados.
                    foreach (TicketLote lote in l.Lotes)
                    {
                        AgregarDetalleLote(lista, "Lote: " + (string.IsNullOrWhiteSpace(lote.CodigoLote) ? "Sin código" : lote.CodigoLote), ancho);
                        AgregarDetalleLote(lista,
                            "Cad.: " + (lote.FechaCaducidad.HasValue
                                ? lote.FechaCaducidad.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
                                : "Sin caducidad") + " | Cant.: " + Cantidad(lote.Cantidad), ancho);
                    }
                    // Any quantity not covered by a lot gets its own sub-line after the lots.
                    if (l.CantidadSinLote > 0)
                        AgregarDetalleLote(lista, "Sin lote registrado | Cant.: " + Cantidad(l.CantidadSinLote), ancho);
                }
            }

            lista.Add(new string('-', ancho));
            lista.Add(DosColumnas("Subtotal:", Dinero(d, d.Subtotal), ancho));
            // Descuento is treated as including the points discount, and only the remainder,
            // clamped at zero, shows as a commercial discount. With Descuento 50 and
            // DescuentoPuntos 20, the ticket shows "Descuento: -$30.00" followed by the points
            // line at "-$20.00".
            decimal descuentoComercial = Math.Max(0m, d.Descuento - d.DescuentoPuntos);
            if (descuentoComercial > 0)
                lista.Add(DosColumnas("Descuento:", "-" + Dinero(d, descuentoComercial), ancho));
            if (d.DescuentoPuntos > 0)
                lista.Add(DosColumnas("Canje " + d.PuntosCanjeados.ToString("0") + " pts:", "-" + Dinero(d, d.DescuentoPuntos), ancho));
            if (d.Impuesto > 0)
                lista.Add(DosColumnas("Impuesto:", Dinero(d, d.Impuesto), ancho));
            lista.Add(DosColumnas("TOTAL:", Dinero(d, d.Total), ancho));
            lista.Add(new string('-', ancho));

            // Each payment becomes one row, with its method name capitalized, so "efectivo" prints
            // as "Efectivo:".
            foreach (TicketPago p in d.Pagos)
                lista.Add(DosColumnas(Capitalizar(p.Metodo) + ":", Dinero(d, p.Monto), ancho));
            if (d.Recibido > 0)
                lista.Add(DosColumnas("Recibido:", Dinero(d, d.Recibido), ancho));
            if (d.Cambio > 0)
                lista.Add(DosColumnas("Cambio:", Dinero(d, d.Cambio), ancho));
            if (d.PuntosGenerados > 0)
                lista.Add("Puntos ganados: " + d.PuntosGenerados.ToString("0"));

            return lista;
        }

        private static string Capitalizar(string s)
        {
            // Null or empty input comes back unchanged, and a null Metodo therefore produces the
            // label ":". Only the first character is uppercased, using the current culture.
            if (string.IsNullOrEmpty(s)) return s;
            return char.ToUpper(s[0]) + s.Substring(1);
        }

        #endregion

        #region Construccion de bytes ESC/POS

        public static byte[] BuildBytes(TicketData d)
        {
            int ancho = Ancho(d);
            Encoding enc = ObtenerEncoding();
            var buf = new List<byte>();

            // Cmd appends raw command bytes. Texto encodes a string and ends it with LF, so each
            // Texto call is one printed line.
            Action<byte[]> Cmd = b => buf.AddRange(b);
            Action<string> Texto = s =>
            {
                buf.AddRange(enc.GetBytes(s));
                buf.Add(0x0A); // LF
            };

            // Init resets the printer before the code page is chosen. The code page must be set
            // before any text is sent, and the centered alignment applies to the logo and the
            // header.
            Cmd(EscPos.Init());
            Cmd(EscPos.CodePage858());
            Cmd(EscPos.Align(1)); // centrado

            // Logotipo opcional ya rasterizado (GS v 0). Si no es un comando válido o no cabe
            // en el papel, se imprime el ticket sin él.
            if (!string.IsNullOrEmpty(d.LogoRaster) && d.LogoRaster.Length <= 24000)
            {
                try
                {
                    // The 24000-character cap on the base64 string limits the decoded command to
                    // at most 18000 bytes.
                    byte[] comando = Convert.FromBase64String(d.LogoRaster);
                    // GS v 0 modo normal: xL xH yL yH seguidos de los datos de la imagen
                    if (comando.Length >= 8 && comando[0] == 0x1D && comando[1] == 0x76 && comando[2] == 0x30 && comando[3] == 0)
                    {
                        // Width and height are little-endian 16-bit fields. A 48-byte-wide (384
                        // dots) by 120-dot image needs 5760 data bytes, so 5768 bytes in total.
                        int anchoBytes = comando[4] + comando[5] * 256;
                        int altoPuntos = comando[6] + comando[7] * 256;
                        if (anchoBytes > 0 && anchoBytes <= (d.AnchoMm == 58 ? 48 : 72)
                            && altoPuntos > 0 && altoPuntos <= 240
                            && comando.Length == 8 + anchoBytes * altoPuntos)
                        {
                            // The exact length check means no trailing bytes beyond the image
                            // reach the printer as commands.
                            Cmd(comando);
                            // An empty string sends only the LF, which leaves one blank line under
                            // the logo.
                            Texto("");                                   // una línea de espacio
                        }
                    }
                }
                catch (FormatException) { }                              // base64 corrupto: se omite el logo
            }

            // Encabezado del negocio
            Cmd(EscPos.Bold(true));
            // Size and bold are reset right after the name, so only the business name is enlarged.
            Cmd(EscPos.Size(0x11)); // doble ancho y alto
            Texto(d.NegocioNombre ?? "");
            Cmd(EscPos.Size(0x00));
            Cmd(EscPos.Bold(false));
            if (!string.IsNullOrWhiteSpace(d.Sucursal)) Texto("Sucursal: " + d.Sucursal);
            if (!string.IsNullOrWhiteSpace(d.Direccion)) Texto(d.Direccion);
            if (!string.IsNullOrWhiteSpace(d.Telefono)) Texto("Tel: " + d.Telefono);
            if (!string.IsNullOrWhiteSpace(d.Rfc)) Texto("RFC: " + d.Rfc);

            // Body lines already carry their own column padding, so they are printed left-aligned.
            Cmd(EscPos.Align(0)); // izquierda para el cuerpo
            foreach (string linea in CuerpoLineas(d))
                Texto(linea);

            if (!string.IsNullOrWhiteSpace(d.Mensaje))
            {
                // In print the message is centered by the printer. The preview centers it with
                // spaces through Centrar instead.
                Cmd(EscPos.Align(1));
                Texto("");
                Texto(d.Mensaje);
            }

            // Feeds three lines and then cuts. The drawer pulse, when requested, is sent last,
            // after the cut.
            Cmd(EscPos.Feed(3));
            Cmd(EscPos.Cut());
            if (d.AbrirCajon) Cmd(EscPos.AbrirCajon());

            return buf.ToArray();
        }

        #endregion

        #region Vista previa en texto plano

        /// <summary>
        /// Mirrors the printed layout without the logo, bold or size changes. The header and
        /// message are centered with Centrar, so over-width lines are truncated rather than
        /// wrapped, and lines end with Environment.NewLine.
        /// </summary>
        public static string BuildPreview(TicketData d)
        {
            int ancho = Ancho(d);
            var sb = new StringBuilder();
            sb.AppendLine(Centrar(d.NegocioNombre ?? "", ancho));
            if (!string.IsNullOrWhiteSpace(d.Sucursal)) sb.AppendLine(Centrar("Sucursal: " + d.Sucursal, ancho));
            if (!string.IsNullOrWhiteSpace(d.Direccion)) sb.AppendLine(Centrar(d.Direccion, ancho));
            if (!string.IsNullOrWhiteSpace(d.Telefono)) sb.AppendLine(Centrar("Tel: " + d.Telefono, ancho));
            if (!string.IsNullOrWhiteSpace(d.Rfc)) sb.AppendLine(Centrar("RFC: " + d.Rfc, ancho));

            foreach (string linea in CuerpoLineas(d))
                sb.AppendLine(linea);

            if (!string.IsNullOrWhiteSpace(d.Mensaje))
            {
                sb.AppendLine();
                sb.AppendLine(Centrar(d.Mensaje, ancho));
            }
            return sb.ToString();
        }

        #endregion
    }
}
