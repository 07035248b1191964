/*
 * Builds a CFDI 4.0 income invoice from plain data classes. Construir first works out each
 * concept's import, discount, tax base and IVA at six decimals, groups the transferred tax by
 * rate, and then derives the two-decimal totals. From those figures ConstruirCadena produces the
 * pipe-delimited cadena original, which goes to the caller's sellador delegate, and ConstruirXml
 * then writes the XML carrying the returned Sello. Both builders read the same ConceptoCalc list
 * and rate groups and apply the same optional-field conditions, so the signed string and the XML
 * carry the same values in the same order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace ZenviRel.Cfdi
{
    /// <summary>
    /// Describe qué comprobante armar, sin saber nada del SAT ni de XML.
    /// </summary>
    public class CfdiComprobante
    {
        /// <summary>
        /// Optional: when null or whitespace it is left out of both the XML and the cadena
        /// original.
        /// </summary>
        public string Serie { get; set; }
        /// <summary>
        /// Optional, with the same omission rule as Serie.
        /// </summary>
        public string Folio { get; set; }
        /// <summary>Fecha y hora de emisión, en hora local.</summary>
        public DateTime Fecha { get; set; }
        /// <summary>Código del catálogo c_FormaPago (01, 02, 03, 04, 28, 99...).</summary>
        public string FormaPago { get; set; }
        /// <summary>Código del catálogo c_MetodoPago (PUE por defecto).</summary>
        public string MetodoPago { get; set; } = "PUE";
        /// <summary>
        /// A blank value is written as MXN in both outputs.
        /// </summary>
        public string Moneda { get; set; } = "MXN";
        /// <summary>
        /// When null, the InformacionGlobal node and its three cadena fields are not written.
        /// </summary>
        public CfdiInformacionGlobal InformacionGlobal { get; set; }
        /// <summary>
        /// Required: the builder reads Rfc, Nombre, RegimenFiscal and LugarExpedicion without a
        /// null check, and LugarExpedicion is written on the Comprobante node rather than under
        /// Emisor.
        /// </summary>
        public CfdiEmisor Emisor { get; set; }
        /// <summary>
        /// Required: all five fields are read without a null check and written in the order Rfc,
        /// Nombre, DomicilioFiscalReceptor, RegimenFiscalReceptor, UsoCFDI.
        /// </summary>
        public CfdiReceptor Receptor { get; set; }
        /// <summary>
        /// Must hold at least one item; concepts are written in list order.
        /// </summary>
        public List<CfdiConcepto> Conceptos { get; set; } = new List<CfdiConcepto>();
    }

    public class CfdiEmisor
    {
        /// <summary>RFC tal como vendrá en el XML.</summary>
        public string Rfc { get; set; }
        public string Nombre { get; set; }
        /// <summary>Código del catálogo c_RegimenFiscal.</summary>
        public string RegimenFiscal { get; set; }
        /// <summary>Código postal del domicilio fiscal del emisor.</summary>
        public string LugarExpedicion { get; set; }
    }

    public class CfdiReceptor
    {
        public string Rfc { get; set; }
        public string Nombre { get; set; }
        /// <summary>Código postal del domicilio fiscal del receptor. Es OBLIGATORIO en 4.0.</summary>
        public string DomicilioFiscalReceptor { get; set; }
        /// <summary>Código del catálogo c_RegimenFiscal del receptor. Obligatorio en 4.0.</summary>
        public string RegimenFiscalReceptor { get; set; }
        /// <summary>Código del catálogo c_UsoCFDI.</summary>
        public string UsoCfdi { get; set; }
    }

    public class CfdiConcepto
    {
        /// <summary>Clave del catálogo c_ClaveProdServ (8 dígitos).</summary>
        public string ClaveProdServ { get; set; }
        /// <summary>
        /// Optional: omitted from the XML and the cadena when blank.
        /// </summary>
        public string NoIdentificacion { get; set; }
        /// <summary>
        /// Multiplied by ValorUnitario rounded to six decimals, and printed with up to six decimals
        /// and no trailing zeros, so 3 prints as "3" and 2.5 as "2.5".
        /// </summary>
        public decimal Cantidad { get; set; }
        /// <summary>Código del catálogo c_ClaveUnidad.</summary>
        public string ClaveUnidad { get; set; } = "H87";
        public string Descripcion { get; set; }
        /// <summary>Precio SIN IVA del concepto.</summary>
        public decimal ValorUnitario { get; set; }
        /// <summary>Monto del descuento, ya calculado en pesos (no en porcentaje).</summary>
        public decimal Descuento { get; set; }
        /// <summary>Tasa de IVA como fracción: 0.16 o 0.00.</summary>
        public decimal IvaTasa { get; set; }
        /// <summary>True si el concepto es exento de IVA (TipoFactor Exento).</summary>
        public bool Exento { get; set; }
        /// <summary>Indica si se desglosan impuestos. "02" normal, "01" no objeto de impuestos.</summary>
        public string ObjetoImp { get; set; } = "02";
    }

    public class CfdiInformacionGlobal
    {
        /// <summary>c_Periodicidad: 01 diaria, 02 semanal, 03 quincenal, 04 mensual...</summary>
        public string Periodicidad { get; set; }
        /// <summary>c_Meses: 01..12.</summary>
        public string Meses { get; set; }
        /// <summary>
        /// Written as the XML attribute named Año.
        /// </summary>
        public string Anio { get; set; }
    }

    /// <summary>
    /// The amounts are the same rounded figures written into the Comprobante node.
    /// </summary>
    public class CfdiResultado
    {
        /// <summary>XML del comprobante, ya sellado.</summary>
        public string Xml { get; set; }
        /// <summary>Cadena original que se firmó (útil para depurar).</summary>
        public string CadenaOriginal { get; set; }
        /// <summary>
        /// Sum of the concept imports rounded to two decimals; Total equals SubTotal - Descuento +
        /// TotalImpuestos.
        /// </summary>
        public decimal SubTotal { get; set; }
        public decimal Descuento { get; set; }
        /// <summary>
        /// Only rate-based traslados count here; exempt concepts add nothing.
        /// </summary>
        public decimal TotalImpuestos { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>
    /// Arma el XML CFDI 4.0 a partir del comprobante y le aplica el Sello.
    ///
    /// Limitaciones conocidas de este release: traslado de un solo impuesto (IVA "002").
    /// </summary>
    public static class CfdiBuilder
    {
        /// <summary>
        /// Namespace of the cfdi prefix used for every element written.
        /// </summary>
        private const string NsCfdi = "http://www.sat.gob.mx/cfd/4";
        private const string NsXsi = "http://www.w3.org/2001/XMLSchema-instance";
        /// <summary>
        /// Namespace and XSD location pair written into xsi:schemaLocation.
        /// </summary>
        private const string SchemaLocation =
            "http://www.sat.gob.mx/cfd/4 http://www.sat.gob.mx/sitio_internet/cfd/4/cfdv40.xsd";
        /// <summary>
        /// Every Traslado, per concept and global, is written with this tax code.
        /// </summary>
        private const string ImpuestoIva = "002";

        /// <param name="noCertificado">Número del certificado CSD.</param>
        /// <param name="certificadoBase64">Certificado CSD en Base64.</param>
        /// <param name="sellador">Recibe la cadena original y devuelve el Sello en Base64.</param>
        public static CfdiResultado Construir(CfdiComprobante c, string noCertificado,
            string certificadoBase64, Func<string, string> sellador)
        {
            // Emisor and Receptor are dereferenced later without checks, so a null in either ends
            // in a NullReferenceException rather than an ArgumentException.
            if (c == null) throw new ArgumentNullException("c");
            if (c.Conceptos == null || c.Conceptos.Count == 0)
                throw new ArgumentException("El CFDI necesita al menos un concepto.");

            // ---- 1. Totales de cada concepto
            var calc = new List<ConceptoCalc>();
            // Running sums of the six-decimal imports and discounts; they are rounded to two
            // decimals only once, after the loop, not per concept.
            decimal sumaImporte = 0m, sumaDescuento = 0m;
            foreach (CfdiConcepto cc in c.Conceptos)
            {
                // ValorUnitario is rounded to six decimals before multiplying, matching the
                // printed ValorUnitario attribute; e.g. 3 x 10.3333333 becomes 3 x 10.333333 =
                // 30.999999.
                decimal importe = RedondearConcepto(cc.Cantidad * RedondearConcepto(cc.ValorUnitario));
                decimal desc = RedondearConcepto(cc.Descuento);
                // The tax base is import minus discount; e.g. 30.999999 - 0 = 30.999999.
                decimal baseImp = importe - desc;
                bool exento = cc.Exento;
                // An exempt concept ignores IvaTasa and gets no traslado amount.
                decimal tasa = exento ? 0m : cc.IvaTasa;
                // IVA per concept at six decimals: 30.999999 x 0.16 = 4.95999984, rounded to
                // 4.960000.
                decimal traslado = exento ? 0m : RedondearConcepto(baseImp * tasa);
                calc.Add(new ConceptoCalc
                {
                    Src = cc, Importe = importe, Descuento = desc, Base = baseImp,
                    Traslado = traslado, Exento = exento, Tasa = tasa
                });
                // Every concept counts toward SubTotal and Descuento, including those whose
                // ObjetoImp is not 02.
                sumaImporte += importe;
                sumaDescuento += desc;
            }

            // Agrupado de traslados por tasa; los conceptos exentos suman su base en un Traslado Exento
            // y los que no son ObjetoImp "02" no llevan impuestos
            var grupos = new SortedDictionary<decimal, decimal[]>();   // tasa -> {base, importe}
            // Stays null when no concept is exempt, which is how both builders know to leave out
            // the exempt Traslado; an exempt base of 0 is still written.
            decimal? baseExenta = null;
            foreach (ConceptoCalc cc in calc)
            {
                // A blank ObjetoImp counts as 02, the same rule both builders use when writing the
                // concept.
                if ((Vacio(cc.Src.ObjetoImp) ? "02" : cc.Src.ObjetoImp) != "02") continue;
                // Exempt bases are added into one total rather than grouped by rate.
                if (cc.Exento) { baseExenta = (baseExenta ?? 0m) + cc.Base; continue; }
                decimal[] g;
                // The SortedDictionary keeps rates ascending, so both builders list the groups in
                // the same order, e.g. 0.00 before 0.16.
                if (!grupos.TryGetValue(cc.Tasa, out g)) { g = new decimal[2]; grupos[cc.Tasa] = g; }
                // Slot 0 accumulates the base and slot 1 the six-decimal traslado amounts of every
                // concept at this rate.
                g[0] += cc.Base;
                g[1] += cc.Traslado;
            }

            // With the example import 30.999999 the SubTotal becomes 31.00.
            decimal subTotal = RedondearMoneda(sumaImporte);
            decimal descTotal = RedondearMoneda(sumaDescuento);
            decimal totalImpuestos = 0m;
            foreach (decimal[] g in grupos.Values)
            {
                // Each group's tax is rounded to two decimals in place, so the global Traslado
                // Importe prints the rounded value and the total is the sum of those rounded group
                // amounts.
                g[1] = RedondearMoneda(g[1]);
                totalImpuestos += g[1];
            }
            // E.g. 31.00 - 0.00 + 4.96 = 35.96.
            decimal total = subTotal - descTotal + totalImpuestos;

            // ---- 2. Cadena original y Sello
            string cadena = ConstruirCadena(c, calc, grupos, baseExenta, noCertificado,
                subTotal, descTotal, totalImpuestos, total);
            // Without a sellador the Sello attribute is written empty; the cadena must exist
            // before the XML because the XML carries its signature.
            string sello = sellador != null ? sellador(cadena) : "";

            // ---- 3. XML final
            string xml = ConstruirXml(c, calc, grupos, baseExenta, noCertificado, certificadoBase64, sello,
                subTotal, descTotal, totalImpuestos, total);

            return new CfdiResultado
            {
                Xml = xml, CadenaOriginal = cadena,
                SubTotal = subTotal, Descuento = descTotal,
                TotalImpuestos = totalImpuestos, Total = total
            };
        }

        // --------------------------------------------------------------------
        // XML
        // --------------------------------------------------------------------
        private static string ConstruirXml(CfdiComprobante c, List<ConceptoCalc> calc,
            SortedDictionary<decimal, decimal[]> grupos, decimal? baseExenta, string noCertificado,
            string certificadoBase64, string sello,
            decimal subTotal, decimal descTotal, decimal trasTotal, decimal total)
        {
            var ms = new MemoryStream();
            // UTF8Encoding(false) writes no byte-order mark, so the decoded string starts right at
            // the XML declaration.
            var ajustes = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false), Indent = false, OmitXmlDeclaration = false
            };
            // Written to bytes so the declaration says UTF-8, the encoding the PAC receives.
            using (XmlWriter w = XmlWriter.Create(ms, ajustes))
            {
                w.WriteStartDocument();
                w.WriteStartElement("cfdi", "Comprobante", NsCfdi);
                // Declares the xsi prefix explicitly on the root so schemaLocation below is
                // written with that prefix.
                w.WriteAttributeString("xmlns", "xsi", null, NsXsi);
                w.WriteAttributeString("xsi", "schemaLocation", NsXsi, SchemaLocation);

                // Each attribute below has a matching item in ConstruirCadena under the same
                // condition; changing one side without the other leaves a Sello that no longer
                // matches the XML content.
                w.WriteAttributeString("Version", "4.0");
                if (!Vacio(c.Serie)) w.WriteAttributeString("Serie", c.Serie);
                if (!Vacio(c.Folio)) w.WriteAttributeString("Folio", c.Folio);
                w.WriteAttributeString("Fecha", c.Fecha.ToString("yyyy-MM-ddTHH:mm:ss"));
                // The Sello signs the cadena, which holds every other value on this node except
                // Certificado and the Sello itself.
                w.WriteAttributeString("Sello", sello);
                if (!Vacio(c.FormaPago)) w.WriteAttributeString("FormaPago", c.FormaPago);
                w.WriteAttributeString("NoCertificado", noCertificado);
                w.WriteAttributeString("Certificado", certificadoBase64);
                w.WriteAttributeString("SubTotal", M(subTotal));
                // Written only when at least one concept's rounded discount is above zero.
                if (calc.Exists(cc => cc.Descuento > 0m)) w.WriteAttributeString("Descuento", M(descTotal));
                w.WriteAttributeString("Moneda", Vacio(c.Moneda) ? "MXN" : c.Moneda);
                w.WriteAttributeString("Total", M(total));
                // Fixed values: every document is an income invoice (I) with Exportacion 01.
                w.WriteAttributeString("TipoDeComprobante", "I");
                w.WriteAttributeString("Exportacion", "01");
                if (!Vacio(c.MetodoPago)) w.WriteAttributeString("MetodoPago", c.MetodoPago);
                w.WriteAttributeString("LugarExpedicion", c.Emisor.LugarExpedicion);

                // InformacionGlobal: va después de los encabezados y antes de Emisor
                if (c.InformacionGlobal != null)
                {
                    w.WriteStartElement("cfdi", "InformacionGlobal", NsCfdi);
                    w.WriteAttributeString("Periodicidad", c.InformacionGlobal.Periodicidad);
                    w.WriteAttributeString("Meses", c.InformacionGlobal.Meses);
                    w.WriteAttributeString("Año", c.InformacionGlobal.Anio);
                    w.WriteEndElement();
                }

                w.WriteStartElement("cfdi", "Emisor", NsCfdi);
                w.WriteAttributeString("Rfc", c.Emisor.Rfc);
                w.WriteAttributeString("Nombre", c.Emisor.Nombre);
                w.WriteAttributeString("RegimenFiscal", c.Emisor.RegimenFiscal);
                w.WriteEndElement();

                w.WriteStartElement("cfdi", "Receptor", NsCfdi);
                w.WriteAttributeString("Rfc", c.Receptor.Rfc);
                w.WriteAttributeString("Nombre", c.Receptor.Nombre);
                w.WriteAttributeString("DomicilioFiscalReceptor", c.Receptor.DomicilioFiscalReceptor);
                w.WriteAttributeString("RegimenFiscalReceptor", c.Receptor.RegimenFiscalReceptor);
                w.WriteAttributeString("UsoCFDI", c.Receptor.UsoCfdi);
                w.WriteEndElement();

                // ---- Conceptos
                w.WriteStartElement("cfdi", "Conceptos", NsCfdi);
                // Concepts come out in the order of calc, which follows c.Conceptos.
                foreach (ConceptoCalc cc in calc)
                {
                    CfdiConcepto s = cc.Src;
                    w.WriteStartElement("cfdi", "Concepto", NsCfdi);
                    w.WriteAttributeString("ClaveProdServ", s.ClaveProdServ);
                    if (!Vacio(s.NoIdentificacion)) w.WriteAttributeString("NoIdentificacion", s.NoIdentificacion);
                    w.WriteAttributeString("Cantidad", Cant(s.Cantidad));
                    w.WriteAttributeString("ClaveUnidad", Vacio(s.ClaveUnidad) ? "H87" : s.ClaveUnidad);
                    w.WriteAttributeString("Descripcion", s.Descripcion);
                    // Printed from the six-decimal value used in the import calculation, not the
                    // raw input.
                    w.WriteAttributeString("ValorUnitario", MConcepto(RedondearConcepto(s.ValorUnitario)));
                    w.WriteAttributeString("Importe", MConcepto(cc.Importe));
                    if (cc.Descuento > 0m) w.WriteAttributeString("Descuento", MConcepto(cc.Descuento));
                    w.WriteAttributeString("ObjetoImp", Vacio(s.ObjetoImp) ? "02" : s.ObjetoImp);
                    // Repeats the blank-means-02 rule used for grouping, so a concept gets an
                    // Impuestos child exactly when it was counted in the global groups or in the
                    // exempt base.
                    if ((Vacio(s.ObjetoImp) ? "02" : s.ObjetoImp) == "02")
                    {
                        w.WriteStartElement("cfdi", "Impuestos", NsCfdi);
                        w.WriteStartElement("cfdi", "Traslados", NsCfdi);
                        w.WriteStartElement("cfdi", "Traslado", NsCfdi);
                        // MConcepto keeps 30.999999 as is but prints 31 as 31.00.
                        w.WriteAttributeString("Base", MConcepto(cc.Base));
                        w.WriteAttributeString("Impuesto", ImpuestoIva);
                        // Exempt traslados carry only Base, Impuesto and TipoFactor, with no
                        // TasaOCuota or Importe.
                        if (cc.Exento)
                        {
                            w.WriteAttributeString("TipoFactor", "Exento");
                        }
                        else
                        {
                            w.WriteAttributeString("TipoFactor", "Tasa");
                            // Six decimals, e.g. 0.16 prints as 0.160000.
                            w.WriteAttributeString("TasaOCuota", Tasa(cc.Tasa));
                            w.WriteAttributeString("Importe", MConcepto(cc.Traslado));
                        }
                        w.WriteEndElement(); // Traslado
                        w.WriteEndElement(); // Traslados
                        w.WriteEndElement(); // Impuestos
                    }
                    w.WriteEndElement(); // Concepto
                }
                w.WriteEndElement(); // Conceptos

                // ---- Impuestos globales (solo si hay traslados); sin tasas, solo exentos, no hay total
                if (grupos.Count > 0 || baseExenta.HasValue)
                {
                    w.WriteStartElement("cfdi", "Impuestos", NsCfdi);
                    if (grupos.Count > 0) w.WriteAttributeString("TotalImpuestosTrasladados", M(trasTotal));
                    w.WriteStartElement("cfdi", "Traslados", NsCfdi);
                    // Rate groups come first in ascending rate, then the single exempt entry, the
                    // same order ConstruirCadena uses.
                    foreach (KeyValuePair<decimal, decimal[]> g in grupos)
                    {
                        w.WriteStartElement("cfdi", "Traslado", NsCfdi);
                        w.WriteAttributeString("Base", MConcepto(g.Value[0]));
                        w.WriteAttributeString("Impuesto", ImpuestoIva);
                        w.WriteAttributeString("TipoFactor", "Tasa");
                        w.WriteAttributeString("TasaOCuota", Tasa(g.Key));
                        // The group amount was already rounded to two decimals in Construir, so it
                        // uses M; the group Base keeps MConcepto and may show up to six decimals.
                        w.WriteAttributeString("Importe", M(g.Value[1]));
                        w.WriteEndElement();
                    }
                    if (baseExenta.HasValue)
                    {
                        w.WriteStartElement("cfdi", "Traslado", NsCfdi);
                        w.WriteAttributeString("Base", MConcepto(baseExenta.Value));
                        w.WriteAttributeString("Impuesto", ImpuestoIva);
                        w.WriteAttributeString("TipoFactor", "Exento");
                        w.WriteEndElement();
                    }
                    w.WriteEndElement(); // Traslados
                    w.WriteEndElement(); // Impuestos
                }

                w.WriteEndElement(); // Comprobante
                w.WriteEndDocument();
            }
            // By now the using block has disposed the writer, flushing everything into the stream
            // before the bytes are read and decoded.
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        // --------------------------------------------------------------------
        // Cadena original (Anexo 20): delimitada por "||", campos separados "|"
        // --------------------------------------------------------------------
        private static string ConstruirCadena(CfdiComprobante c, List<ConceptoCalc> calc,
            SortedDictionary<decimal, decimal[]> grupos, decimal? baseExenta, string noCertificado,
            decimal subTotal, decimal descTotal, decimal trasTotal, decimal total)
        {
            // Items are joined with | and wrapped in ||, e.g. items 4.0, A, 1 give ||4.0|A|1||;
            // the order of the Add calls is the field order that gets signed.
            var items = new List<string>();
            items.Add("4.0");
            if (!Vacio(c.Serie)) items.Add(c.Serie);
            if (!Vacio(c.Folio)) items.Add(c.Folio);
            items.Add(c.Fecha.ToString("yyyy-MM-ddTHH:mm:ss"));
            if (!Vacio(c.FormaPago)) items.Add(c.FormaPago);
            items.Add(noCertificado);
            items.Add(M(subTotal));
            // Same condition as the XML Descuento attribute.
            if (calc.Exists(cc => cc.Descuento > 0m)) items.Add(M(descTotal));
            items.Add(Vacio(c.Moneda) ? "MXN" : c.Moneda);
            items.Add(M(total));
            items.Add("I");
            items.Add("01");
            if (!Vacio(c.MetodoPago)) items.Add(c.MetodoPago);
            items.Add(c.Emisor.LugarExpedicion);

            // InformacionGlobal (va después de los encabezados y antes del Emisor)
            if (c.InformacionGlobal != null)
            {
                items.Add(c.InformacionGlobal.Periodicidad);
                items.Add(c.InformacionGlobal.Meses);
                items.Add(c.InformacionGlobal.Anio);
            }

            items.Add(c.Emisor.Rfc);
            items.Add(c.Emisor.Nombre);
            items.Add(c.Emisor.RegimenFiscal);
            items.Add(c.Receptor.Rfc);
            items.Add(c.Receptor.Nombre);
            // En 4.0 la cadena original del Receptor va en el orden del XSD del SAT:
            // Rfc, Nombre, DomicilioFiscalReceptor, RegimenFiscalReceptor, UsoCFDI.
            items.Add(c.Receptor.DomicilioFiscalReceptor);
            items.Add(c.Receptor.RegimenFiscalReceptor);
            items.Add(c.Receptor.UsoCfdi);

            // Each concept adds its fields and, only for ObjetoImp 02, one traslado: base, 002,
            // then either Exento or Tasa with rate and amount.
            foreach (ConceptoCalc cc in calc)
            {
                CfdiConcepto s = cc.Src;
                items.Add(s.ClaveProdServ);
                if (!Vacio(s.NoIdentificacion)) items.Add(s.NoIdentificacion);
                items.Add(Cant(s.Cantidad));
                items.Add(Vacio(s.ClaveUnidad) ? "H87" : s.ClaveUnidad);
                items.Add(s.Descripcion);
                items.Add(MConcepto(RedondearConcepto(s.ValorUnitario)));
                items.Add(MConcepto(cc.Importe));
                if (cc.Descuento > 0m) items.Add(MConcepto(cc.Descuento));
                items.Add(Vacio(s.ObjetoImp) ? "02" : s.ObjetoImp);
                if ((Vacio(s.ObjetoImp) ? "02" : s.ObjetoImp) == "02")
                {
                    items.Add(MConcepto(cc.Base));
                    items.Add(ImpuestoIva);
                    if (cc.Exento)
                    {
                        items.Add("Exento");
                    }
                    else
                    {
                        items.Add("Tasa");
                        items.Add(Tasa(cc.Tasa));
                        items.Add(MConcepto(cc.Traslado));
                    }
                }
            }

            // Group tax is the two-decimal value, printed with M as in the XML.
            foreach (KeyValuePair<decimal, decimal[]> g in grupos)
            {
                items.Add(MConcepto(g.Value[0]));
                items.Add(ImpuestoIva);
                items.Add("Tasa");
                items.Add(Tasa(g.Key));
                items.Add(M(g.Value[1]));
            }
            if (baseExenta.HasValue)
            {
                items.Add(MConcepto(baseExenta.Value));
                items.Add(ImpuestoIva);
                items.Add("Exento");
            }
            // The SAT's cadena original puts TotalImpuestosTrasladados after the Traslados.
            if (grupos.Count > 0) items.Add(M(trasTotal));
            return "||" + string.Join("|", items) + "||";
        }

        // --------------------------------------------------------------------
        private static bool Vacio(string s) { return string.IsNullOrWhiteSpace(s); }

        /// <summary>
        /// Six-decimal rounding with halves away from zero, used for concept-level values:
        /// 4.9599995 becomes 4.960000.
        /// </summary>
        private static decimal RedondearConcepto(decimal d)
        { return Math.Round(d, 6, MidpointRounding.AwayFromZero); }

        /// <summary>
        /// Two-decimal rounding with halves away from zero: 2.345 becomes 2.35 rather than the 2.34
        /// of the default to-even rounding.
        /// </summary>
        private static decimal RedondearMoneda(decimal d)
        { return Math.Round(d, 2, MidpointRounding.AwayFromZero); }

        /// <summary>
        /// Always two decimals in the invariant culture, so 35.96 never prints as 35,96.
        /// </summary>
        private static string M(decimal d) { return d.ToString("0.00", CultureInfo.InvariantCulture); }

        private static string MConcepto(decimal d)
        {
            // Two decimals when the value has no more, otherwise up to six with trailing zeros
            // dropped: 31 gives 31.00, 30.999999 stays 30.999999 and 1.2345 gives 1.2345.
            return d == RedondearMoneda(d) ? d.ToString("0.00", CultureInfo.InvariantCulture)
                                           : d.ToString("0.######", CultureInfo.InvariantCulture);
        }

        private static string Cant(decimal d) { return d.ToString("0.######", CultureInfo.InvariantCulture); }

        private static string Tasa(decimal d) { return d.ToString("0.000000", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Per-concept figures computed once in Construir and read by both builders, so the XML and
        /// the cadena print identical numbers.
        /// </summary>
        private class ConceptoCalc
        {
            /// <summary>
            /// The input concept, read for its descriptive fields and ObjetoImp.
            /// </summary>
            public CfdiConcepto Src;
            /// <summary>
            /// Six-decimal figures; Tasa is 0 for exempt concepts.
            /// </summary>
            public decimal Importe, Descuento, Base, Traslado, Tasa;
            public bool Exento;
        }
    }
}
