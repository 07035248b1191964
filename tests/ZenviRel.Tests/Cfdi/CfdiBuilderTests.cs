/*
 * Checks that CfdiBuilder produces CFDI 4.0 XML and its original chain: six-decimal concept
 * amounts with IVA per concept, header totals rounded to two decimals, exempt and non-object
 * concepts, the position of global-invoice data, and parsing of a stamped document. The
 * Comprobante helper supplies one fixed header and receptor, so each test only adds concepts.
 * Every built result is compared with Pac.CadenaOriginal over the produced XML, so the builder's
 * chain must match what the PAC library derives from the same document. The last test signs with a
 * loaded CSD, stamps through Pac and parses the returned XML with CfdiXmlParser.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using PacFinkok;
using Xunit;
using ZenviRel.Cfdi;

namespace ZenviRel.Tests.Cfdi
{
    public class CfdiBuilderTests
    {
        /// <summary>
        /// Fixed header values such as serie F and folio 7 are asserted in the parse test, so
        /// changing them breaks those assertions.
        /// </summary>
        static CfdiComprobante Comprobante(params CfdiConcepto[] conceptos)
        {
            var c = new CfdiComprobante
            {
                Serie = "F", Folio = "7", Fecha = new DateTime(2026, 3, 9, 10, 30, 0), FormaPago = "01",
                Emisor = new CfdiEmisor { Rfc = "EKU9003173C9", Nombre = "ESCUELA KEMPER URGATE", RegimenFiscal = "601", LugarExpedicion = "42501" },
                Receptor = new CfdiReceptor { Rfc = "XAXX010101000", Nombre = "PUBLICO EN GENERAL", DomicilioFiscalReceptor = "42501", RegimenFiscalReceptor = "616", UsoCfdi = "S01" }
            };
            c.Conceptos.AddRange(conceptos);
            return c;
        }

        [Fact]
        public void Construir_ImpuestosPorConceptoRedondeoYCadenaOriginal()
        {
            // Builds without signing: a certificate number, an empty certificate and a null
            // sealing delegate.
            var r = CfdiBuilder.Construir(Comprobante(
                new CfdiConcepto { ClaveProdServ = "53131600", Cantidad = 3, Descripcion = "Crema", ValorUnitario = 10.1234567m, Descuento = 0.37m, IvaTasa = 0.16m },
                new CfdiConcepto { ClaveProdServ = "51142100", Cantidad = 1, Descripcion = "Paracetamol", ValorUnitario = 35.5m, Exento = true }),
                "30001000000500003416", "", null);

            // 3 × 10.123457 = 30.370371; base 30.000371 → IVA 4.800059 per concept, 4.80 in the header.
            Assert.Equal(65.87m, r.SubTotal);
            Assert.Equal(0.37m, r.Descuento);
            Assert.Equal(4.80m, r.TotalImpuestos);
            // Trace: subtotal 30.370371 + 35.50 = 65.870371, rounded to 65.87; total 65.87 − 0.37
            // discount + 4.80 IVA = 70.30.
            Assert.Equal(70.30m, r.Total);
            var comp = XDocument.Parse(r.Xml).Root;
            XNamespace cfdi = "http://www.sat.gob.mx/cfd/4";
            // Concepts come back in input order: the taxed one first, then the exempt one.
            var conceptos = comp.Element(cfdi + "Conceptos").Elements(cfdi + "Concepto").GetEnumerator();
            conceptos.MoveNext();
            // The unit price is rounded to six decimals first, and Importe is 3 × 10.123457 =
            // 30.370371, not the 30.370370 the unrounded price would give.
            Assert.Equal("10.123457", (string)conceptos.Current.Attribute("ValorUnitario"));
            Assert.Equal("30.370371", (string)conceptos.Current.Attribute("Importe"));
            // ToString on an inner element repeats the cfdi namespace declaration, so it is
            // stripped and only attributes, values and their order are compared; Base is 30.370371
            // − 0.37.
            Assert.Equal("<cfdi:Traslado Base=\"30.000371\" Impuesto=\"002\" TipoFactor=\"Tasa\" TasaOCuota=\"0.160000\" Importe=\"4.800059\" />",
                conceptos.Current.Descendants(cfdi + "Traslado").Single().ToString().Replace(" xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\"", ""));
            conceptos.MoveNext();
            // The exempt concept still gets a Traslado, with TipoFactor Exento and no Importe
            // attribute.
            Assert.Equal("Exento", (string)conceptos.Current.Descendants(cfdi + "Traslado").Single().Attribute("TipoFactor"));
            Assert.Null(conceptos.Current.Descendants(cfdi + "Traslado").Single().Attribute("Importe"));
            // The exempt concept's base goes to its own Exento Traslado in the header.
            Assert.Equal(new[] { "30.000371", "35.50" }, comp.Element(cfdi + "Impuestos").Element(cfdi + "Traslados").Elements(cfdi + "Traslado").Select(t => (string)t.Attribute("Base")));

            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", r.Xml);
            // The builder's chain must equal the one the PAC library computes from the same parsed
            // root.
            Assert.Equal(Pac.CadenaOriginal(comp), r.CadenaOriginal);
            // The chain closes with the header taxes: the taxed line with its base, rate and
            // amount now rounded to 4.80, the exempt line with base 35.50 and no rate or amount, a
            // final 4.80, then the closing ||.
            Assert.EndsWith("|30.000371|002|Tasa|0.160000|4.80|35.50|002|Exento|4.80||", r.CadenaOriginal);
        }

        [Fact]
        public void Construir_SoloExentosYNoObjetoDeImpuesto_SinTrasladosConTasaNiTotal()
        {
            // An exempt concept plus one whose ObjetoImp 01 keeps its IvaTasa from producing a
            // tax.
            var r = CfdiBuilder.Construir(Comprobante(
                new CfdiConcepto { ClaveProdServ = "51142100", Cantidad = 1, Descripcion = "Paracetamol", ValorUnitario = 35.5m, Exento = true },
                new CfdiConcepto { ClaveProdServ = "53131600", Cantidad = 1, Descripcion = "Crema", ValorUnitario = 10m, IvaTasa = 0.16m, ObjetoImp = "01" }),
                "30001000000500003416", "", null);

            // 35.50 + 10.00 with no IVA added.
            Assert.Equal(45.50m, r.Total);
            var impuestos = XDocument.Parse(r.Xml).Root.Element(XName.Get("Impuestos", "http://www.sat.gob.mx/cfd/4"));
            // With no rate-based transfers, the header omits TotalImpuestosTrasladados.
            Assert.Null(impuestos.Attribute("TotalImpuestosTrasladados"));
            Assert.Equal(Pac.CadenaOriginal(XDocument.Parse(r.Xml).Root), r.CadenaOriginal);
            // The second concept's ObjetoImp 01 is followed directly by the header's exempt line
            // and the closing ||, with no total field.
            Assert.EndsWith("|01|35.50|002|Exento||", r.CadenaOriginal);
        }

        [Fact]
        public void Construir_FacturaGlobal_InformacionGlobalAntesDelEmisor()
        {
            var c = Comprobante(new CfdiConcepto { ClaveProdServ = "01010101", ClaveUnidad = "ACT", NoIdentificacion = "V12", Cantidad = 1, Descripcion = "Venta", ValorUnitario = 100m, IvaTasa = 0.16m });
            c.InformacionGlobal = new CfdiInformacionGlobal { Periodicidad = "05", Meses = "14", Anio = "2026" };
            var r = CfdiBuilder.Construir(c, "30001000000500003416", "", null);

            // InformacionGlobal must sit immediately before Emisor in the XML.
            Assert.Contains("<cfdi:InformacionGlobal Periodicidad=\"05\" Meses=\"14\" Año=\"2026\" /><cfdi:Emisor ", r.Xml);
            // PUE is not set by the helper, so the builder supplies it; the three global values
            // follow LugarExpedicion and precede the issuer RFC.
            Assert.Contains("|PUE|42501|05|14|2026|EKU9003173C9|", r.CadenaOriginal);
        }

        [Fact]
        public void Parsear_XmlTimbrado_DaLosDatosDeImpresionYElQr()
        {
            // Loads certificate and key files with their password; the certificate number, Base64
            // certificate and Sellar delegate then go into Construir.
            var csd = Csd.Cargar(Farmacia.Csd(".cer"), Farmacia.Csd(".key"), "12345678a");
            var armado = CfdiBuilder.Construir(Comprobante(new CfdiConcepto { ClaveProdServ = "53131600", Cantidad = 1, Descripcion = "Crema", ValorUnitario = 100m, IvaTasa = 0.16m }),
                csd.NumeroCertificado, csd.CertificadoBase64, csd.Sellar);
            XNamespace stamp = "http://facturacion.finkok.com/stamp";
            // The stamp request carries the built XML as Base64-encoded UTF-8 text inside a stamp
            // element.
            var respuesta = new Pac().Stamp(new XElement(stamp + "stamp", new XElement(stamp + "xml", Convert.ToBase64String(Encoding.UTF8.GetBytes(armado.Xml)))));
            // The stamped XML and its UUID are found by local name, so response namespaces do not
            // matter.
            string timbrado = respuesta.Descendants().Single(e => e.Name.LocalName == "xml").Value;
            string uuid = respuesta.Descendants().Single(e => e.Name.LocalName == "UUID").Value;

            var imp = CfdiXmlParser.Parsear(timbrado);

            Assert.Equal(uuid, imp.Uuid);
            Assert.Equal("F", imp.Serie);
            Assert.Equal("7", imp.Folio);
            // 100 plus 16% IVA gives a total of 116 with 16 in taxes.
            Assert.Equal(116m, imp.Total);
            Assert.Equal(16m, imp.TotalImpuestos);
            Assert.Equal("Crema", Assert.Single(imp.Conceptos).Descripcion);
            Assert.Equal("XAXX010101000", imp.ReceptorRfc);
            Assert.Equal("FIN1203015JA", imp.RfcProvCertif);
            Assert.NotEmpty(imp.SelloSat);
            Assert.Equal(20, imp.NoCertificadoSat.Length);
            Assert.True(imp.FechaTimbrado.HasValue);
            // tt is the total with six decimals, and fe is the tail of the built XML's Sello
            // attribute from index 336 on.
            Assert.Equal("https://verificacfdi.facturaelectronica.sat.gob.mx/default.aspx?id=" + uuid + "&re=EKU9003173C9&rr=XAXX010101000&tt=116.000000&fe="
                + armado.Xml.Split(new[] { "Sello=\"" }, StringSplitOptions.None)[1].Split('"')[0].Substring(336), imp.CadenaQr);
        }
    }
}
