/*
 * Parses a CFDI XML string into a CfdiImpresion for the printed ticket. A missing attribute
 * becomes null, a number that fails to parse becomes 0 and an unreadable date becomes null, or
 * MinValue for the main Fecha. The timbre data comes from the first TimbreFiscalDigital found at
 * any depth, and the QR verification URL is built last from the values already read.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using ZenviRel.Core.Dtos;

namespace ZenviRel.Cfdi
{
    /// <summary>
    /// Lee un XML CFDI 4.0 (timbrado o no) y extrae los datos que necesita el ticket impreso.
    /// Es tolerante con los namespaces: no importa el prefijo, sólo el nombre local del elemento.
    /// </summary>
    public static class CfdiXmlParser
    {
        public static CfdiImpresion Parsear(string xml)
        {
            // Empty or whitespace input fails with ArgumentException before parsing; malformed XML
            // is wrapped in CfdiException with the parser error as inner exception.
            if (string.IsNullOrWhiteSpace(xml))
                throw new ArgumentException("El XML del CFDI está vacío.");

            XDocument doc;
            try { doc = XDocument.Parse(xml); }
            catch (Exception ex)
            {
                throw new CfdiException("El XML timbrado no es válido.", ex);
            }

            // Normally the root is the Comprobante itself; a Comprobante that is a direct child of
            // the root is used instead when present.
            XElement comp = Elem(doc.Root, "Comprobante") ?? doc.Root;

            // Each Attr lookup returns null when the attribute is absent, and Dec turns null into
            // 0, so a missing Descuento reads as 0.
            var imp = new CfdiImpresion
            {
                Serie = Attr(comp, "Serie"),
                Folio = Attr(comp, "Folio"),
                Fecha = Fecha(Attr(comp, "Fecha")) ?? DateTime.MinValue,
                FormaPago = Attr(comp, "FormaPago"),
                MetodoPago = Attr(comp, "MetodoPago"),
                Moneda = Attr(comp, "Moneda") ?? "MXN",
                LugarExpedicion = Attr(comp, "LugarExpedicion"),
                NoCertificadoEmisor = Attr(comp, "NoCertificado"),
                SelloCfd = Attr(comp, "Sello"),
                SubTotal = Dec(Attr(comp, "SubTotal")),
                Descuento = Dec(Attr(comp, "Descuento")),
                Total = Dec(Attr(comp, "Total"))
            };

            // Emisor and Receptor are optional; when missing, their fields are left unset.
            XElement emisor = Elem(comp, "Emisor");
            if (emisor != null)
            {
                imp.EmisorRfc = Attr(emisor, "Rfc");
                imp.EmisorNombre = Attr(emisor, "Nombre");
                imp.EmisorRegimen = Attr(emisor, "RegimenFiscal");
            }

            XElement receptor = Elem(comp, "Receptor");
            if (receptor != null)
            {
                imp.ReceptorRfc = Attr(receptor, "Rfc");
                imp.ReceptorNombre = Attr(receptor, "Nombre");
                imp.ReceptorCp = Attr(receptor, "DomicilioFiscalReceptor");
                imp.ReceptorRegimen = Attr(receptor, "RegimenFiscalReceptor");
                imp.UsoCfdi = Attr(receptor, "UsoCFDI");
            }

            XElement conceptos = Elem(comp, "Conceptos");
            if (conceptos != null)
            {
                // Concepto elements are matched only as direct children of Conceptos, in document
                // order.
                foreach (XElement c in Elems(conceptos, "Concepto"))
                {
                    imp.Conceptos.Add(new CfdiImpresionConcepto
                    {
                        ClaveProdServ = Attr(c, "ClaveProdServ"),
                        NoIdentificacion = Attr(c, "NoIdentificacion"),
                        Cantidad = Dec(Attr(c, "Cantidad")),
                        ClaveUnidad = Attr(c, "ClaveUnidad"),
                        Descripcion = Attr(c, "Descripcion"),
                        ValorUnitario = Dec(Attr(c, "ValorUnitario")),
                        Importe = Dec(Attr(c, "Importe")),
                        Descuento = Dec(Attr(c, "Descuento"))
                    });
                }
            }

            // Elem looks only at direct children of Comprobante, so this finds the global
            // Impuestos node and never the per-concept ones nested under Concepto.
            XElement impuestos = Elem(comp, "Impuestos");
            if (impuestos != null)
            {
                // An absent TotalImpuestosTrasladados, as in an exempt-only invoice, reads as 0.
                imp.TotalImpuestos = Dec(Attr(impuestos, "TotalImpuestosTrasladados"));
            }

            // Searched at any depth, not only among direct children; an XML without a timbre
            // leaves these fields unset.
            XElement tfd = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "TimbreFiscalDigital");
            if (tfd != null)
            {
                imp.Uuid = Attr(tfd, "UUID");
                imp.FechaTimbrado = Fecha(Attr(tfd, "FechaTimbrado"));
                imp.SelloSat = Attr(tfd, "SelloSAT");
                imp.NoCertificadoSat = Attr(tfd, "NoCertificadoSAT");
                imp.RfcProvCertif = Attr(tfd, "RfcProvCertif");
            }

            // Built last because it reads Uuid, both RFCs, Total and SelloCfd set above.
            imp.CadenaQr = ConstruirCadenaQr(imp);
            return imp;
        }

        // --------------------------------------------------------------------
        /// <summary>
        /// Cadena que el SAT lee del QR: los ÚLTIMOS 8 caracteres del Sello,
        /// el total con seis decimales y el uuid / RFCs sin recortar.
        /// </summary>
        public static string ConstruirCadenaQr(CfdiImpresion imp)
        {
            // Total with six decimals, e.g. 35.96 becomes 35.960000.
            string total = imp.Total.ToString("0.000000", CultureInfo.InvariantCulture);
            string sello = imp.SelloCfd ?? "";
            // Keeps the last 8 characters; a Sello of 8 characters or fewer is used whole and a
            // null one becomes empty.
            if (sello.Length > 8) sello = sello.Substring(sello.Length - 8);
            // A null Uuid or RFC concatenates as empty text.
            return "https://verificacfdi.facturaelectronica.sat.gob.mx/default.aspx?id=" + imp.Uuid +
                   "&re=" + imp.EmisorRfc +
                   "&rr=" + imp.ReceptorRfc +
                   "&tt=" + total +
                   "&fe=" + sello;
        }

        // --------------------------------------------------------------------
        private static XElement Elem(XElement padre, string nombre)
        {
            // A null parent yields null, so lookups can be chained without checks.
            if (padre == null) return null;
            return padre.Elements().FirstOrDefault(e => e.Name.LocalName == nombre);
        }

        private static System.Collections.Generic.IEnumerable<XElement> Elems(XElement padre, string nombre)
        {
            // Needs a non-null parent; Parsear calls it only after checking Conceptos exists.
            return padre.Elements().Where(e => e.Name.LocalName == nombre);
        }

        private static string Attr(XElement e, string nombre)
        {
            // Takes the first attribute whose local name matches, whatever its namespace; a null
            // element or missing attribute gives null.
            XAttribute a = e == null ? null : e.Attributes().FirstOrDefault(x => x.Name.LocalName == nombre);
            return a == null ? null : a.Value;
        }

        private static decimal Dec(string s)
        {
            decimal d;
            // NumberStyles.Number accepts a sign, a decimal point and thousands separators but no
            // exponent; anything else, null included, gives 0.
            return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }

        private static DateTime? Fecha(string s)
        {
            DateTime d;
            // Invariant-culture parse; a null or unparseable value gives null.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : (DateTime?)null;
        }
    }
}
