// Stand-in for the work Finkok (the PAC) does for FinkokClient: stamp a sealed CFDI 4.0 with a TimbreFiscalDigital 1.1
// and cancel what it stamped. It is not Finkok and not the SAT: it checks that the CFDI is well-formed UTF-8 XML and
// that its Sello verifies with the certificate it carries over the cadena original (built as the SAT's
// cadenaoriginal_4_0.xslt builds it, for the nodes a CFDI without complements has), then signs the timbre with its own
// key. Answers use the element names FinkokClient reads (UUID, Fecha, CodEstatus, SatSeal, NoCertificadoSAT, xml,
// Incidencia{CodigoError, MensajeIncidencia}, Folio{UUID, EstatusUUID, EstatusCancelacion}, Acuse).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace PacFinkok
{
    public sealed class Pac
    {
        public static readonly XNamespace NsStamp = "http://facturacion.finkok.com/stamp";
        public static readonly XNamespace NsCancel = "http://facturacion.finkok.com/cancellation";
        static readonly XNamespace Views = "apps.services.soap.core.views";
        static readonly XNamespace Cfdi = "http://www.sat.gob.mx/cfd/4";
        static readonly XNamespace Tfd = "http://www.sat.gob.mx/TimbreFiscalDigital";
        static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        const string RfcProvCertif = "FIN1203015JA";

        readonly RSACryptoServiceProvider llave = new RSACryptoServiceProvider(2048);
        /// <summary>UUID → RFC del emisor y si ya se canceló.</summary>
        readonly Dictionary<string, Tuple<string, bool>> timbrados = new Dictionary<string, Tuple<string, bool>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>20 digits taken from the hash of the stand-in's public key, in place of the SAT certificate number.</summary>
        public string NoCertificadoSat { get; }

        public Pac()
        {
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(llave.ExportParameters(false).Modulus);
            NoCertificadoSat = BitConverter.ToUInt64(hash, 0).ToString("D20");
        }

        /// <summary>apps:stamp{xml (base64 of the CFDI), username, password} → stampResult.</summary>
        public XElement Stamp(XElement op)
        {
            // The username and password elements are never read, so any values are stamped. Finkok
            // refuses a stamp request whose credentials do not match an account.
            XDocument cfdi;
            try
            {
                using (var ms = new MemoryStream(Convert.FromBase64String((string)op.Element(NsStamp + "xml") ?? "")))
                    cfdi = XDocument.Load(ms);
            }
            catch (Exception ex) when (ex is FormatException || ex is XmlException)
            {
                return Rechazo("301", "XML mal formado", ex.Message);
            }
            XElement comp = cfdi.Root;
            if (comp.Name != Cfdi + "Comprobante" || (string)comp.Attribute("Version") != "4.0")
                return Rechazo("301", "XML mal formado", "No es un CFDI 4.0.");
            if (comp.Descendants(Tfd + "TimbreFiscalDigital").Any())
                return Rechazo("307", "El CFDI contiene un timbre previo");

            string sello = (string)comp.Attribute("Sello") ?? "";
            bool valido;
            try
            {
                var cert = new X509Certificate2(Convert.FromBase64String((string)comp.Attribute("Certificado") ?? ""));
                valido = cert.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes(CadenaOriginal(comp)), Convert.FromBase64String(sello),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                valido = false;
            }
            if (!valido) return Rechazo("302", "Sello mal formado o inválido");

            string uuid = Guid.NewGuid().ToString().ToUpperInvariant();
            string fecha = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            string cadenaTfd = "||1.1|" + uuid + "|" + fecha + "|" + RfcProvCertif + "|" + sello + "|" + NoCertificadoSat + "||";
            string selloSat = Convert.ToBase64String(llave.SignData(Encoding.UTF8.GetBytes(cadenaTfd), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            var complemento = comp.Element(Cfdi + "Complemento");
            if (complemento == null) comp.Add(complemento = new XElement(Cfdi + "Complemento"));
            complemento.Add(new XElement(Tfd + "TimbreFiscalDigital",
                new XAttribute(XNamespace.Xmlns + "tfd", Tfd),
                new XAttribute(Xsi + "schemaLocation", "http://www.sat.gob.mx/TimbreFiscalDigital http://www.sat.gob.mx/sitio_internet/cfd/TimbreFiscalDigital/TimbreFiscalDigitalv11.xsd"),
                new XAttribute("Version", "1.1"), new XAttribute("UUID", uuid), new XAttribute("FechaTimbrado", fecha),
                new XAttribute("RfcProvCertif", RfcProvCertif), new XAttribute("SelloCFD", sello),
                new XAttribute("NoCertificadoSAT", NoCertificadoSat), new XAttribute("SelloSAT", selloSat)));
            timbrados[uuid] = Tuple.Create((string)comp.Element(Cfdi + "Emisor")?.Attribute("Rfc") ?? "", false);

            return StampResult(
                new XElement(Views + "xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + comp.ToString(SaveOptions.DisableFormatting)),
                new XElement(Views + "UUID", uuid),
                new XElement(Views + "Fecha", fecha),
                new XElement(Views + "CodEstatus", "Comprobante timbrado satisfactoriamente"),
                new XElement(Views + "SatSeal", selloSat),
                new XElement(Views + "NoCertificadoSAT", NoCertificadoSat));
        }

        /// <summary>apps:cancel{UUIDS/UUID{UUID, Motivo, FolioSustitucion?}, username, password, taxpayer_id, cer, key} → cancelResult.</summary>
        public XElement Cancel(XElement op)
        {
            // Only taxpayer_id is read. Username, password, cer and key are ignored, so nothing is
            // authenticated or signed with the emisor's certificate. Finkok needs valid
            // credentials, and uses that certificate and key to sign the cancellation it sends to
            // the SAT.
            string rfc = (string)op.Element(NsCancel + "taxpayer_id") ?? "";
            string fecha = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            var folios = new XElement(Views + "Folios");
            var incidencias = new List<XElement>();
            foreach (var f in op.Elements(NsCancel + "UUIDS").Elements(NsCancel + "UUID"))
            {
                string uuid = (string)f.Element(NsCancel + "UUID") ?? "", motivo = (string)f.Element(NsCancel + "Motivo") ?? "";
                Tuple<string, bool> t;
                if (!timbrados.TryGetValue(uuid, out t))
                    incidencias.Add(Incidencia("205", "UUID no encontrado", uuid));
                else if (!new[] { "01", "02", "03", "04" }.Contains(motivo) || (motivo == "01" && string.IsNullOrWhiteSpace((string)f.Element(NsCancel + "FolioSustitucion"))))
                    incidencias.Add(Incidencia("CA301", "Motivo de cancelación no válido", motivo));
                else if (!string.Equals(t.Item1, rfc, StringComparison.OrdinalIgnoreCase))
                    folios.Add(Folio(uuid, "203", "No corresponde el RFC del emisor"));
                else if (t.Item2)
                    folios.Add(Folio(uuid, "202", "Previamente cancelado"));
                else
                {
                    timbrados[uuid] = Tuple.Create(t.Item1, true);
                    // Every accepted folio is answered as cancelled at once, without acceptance.
                    // With the SAT, some cancellations instead wait for the receptor to accept
                    // them.
                    folios.Add(Folio(uuid, "201", "Cancelado sin aceptación"));
                }
            }
            var result = new XElement(NsCancel + "cancelResult", folios, new XElement(Views + "Fecha", fecha), new XElement(Views + "RfcEmisor", rfc));
            // The acuse (the SAT's receipt, here the stand-in's) comes only when some folio ended cancelled.
            if (folios.Descendants(Views + "EstatusUUID").Any(e => e.Value == "201" || e.Value == "202"))
            {
                var acuse = new XElement("Acuse", new XAttribute("Fecha", fecha), new XAttribute("RfcEmisor", rfc),
                    folios.Elements().Select(x => new XElement("Folios",
                        new XElement("UUID", x.Element(Views + "UUID").Value), new XElement("EstatusUUID", x.Element(Views + "EstatusUUID").Value))));
                result.Add(new XElement(Views + "Acuse", acuse.ToString(SaveOptions.DisableFormatting)));
            }
            if (incidencias.Count > 0) result.Add(new XElement(Views + "Incidencias", incidencias));
            return new XElement(NsCancel + "cancelResponse", result);
        }

        /// <summary>
        /// Cadena original as cadenaoriginal_4_0.xslt writes it: "||" + the fields in its order, "|"-separated, each
        /// space-normalised, optional ones only when present, + "||". Comprobante taxes: retentions, their total,
        /// transfers, then TotalImpuestosTrasladados.
        /// </summary>
        public static string CadenaOriginal(XElement c)
        {
            var s = new StringBuilder("|");
            Campos(s, c, "Version", "Serie?", "Folio?", "Fecha", "FormaPago?", "NoCertificado", "CondicionesDePago?", "SubTotal", "Descuento?",
                "Moneda", "TipoCambio?", "Total", "TipoDeComprobante", "Exportacion", "MetodoPago?", "LugarExpedicion", "Confirmacion?");
            Campos(s, c.Element(Cfdi + "InformacionGlobal"), "Periodicidad", "Meses", "Año");
            Campos(s, c.Element(Cfdi + "Emisor"), "Rfc", "Nombre", "RegimenFiscal", "FacAtrAdquirente?");
            Campos(s, c.Element(Cfdi + "Receptor"), "Rfc", "Nombre", "DomicilioFiscalReceptor", "ResidenciaFiscal?", "NumRegIdTrib?", "RegimenFiscalReceptor", "UsoCFDI");
            foreach (var con in c.Elements(Cfdi + "Conceptos").Elements(Cfdi + "Concepto"))
            {
                Campos(s, con, "ClaveProdServ", "NoIdentificacion?", "Cantidad", "ClaveUnidad", "Unidad?", "Descripcion", "ValorUnitario", "Importe", "Descuento?", "ObjetoImp");
                foreach (var t in Impuestos(con, "Traslados", "Traslado")) Campos(s, t, "Base", "Impuesto", "TipoFactor", "TasaOCuota?", "Importe?");
                foreach (var r in Impuestos(con, "Retenciones", "Retencion")) Campos(s, r, "Base", "Impuesto", "TipoFactor", "TasaOCuota", "Importe");
            }
            foreach (var r in Impuestos(c, "Retenciones", "Retencion")) Campos(s, r, "Impuesto", "Importe");
            Campos(s, c.Element(Cfdi + "Impuestos"), "TotalImpuestosRetenidos?");
            foreach (var t in Impuestos(c, "Traslados", "Traslado")) Campos(s, t, "Base", "Impuesto", "TipoFactor", "TasaOCuota?", "Importe?");
            Campos(s, c.Element(Cfdi + "Impuestos"), "TotalImpuestosTrasladados?");
            return s.Append("||").ToString();
        }

        static IEnumerable<XElement> Impuestos(XElement e, string grupo, string nodo)
        {
            return e.Elements(Cfdi + "Impuestos").Elements(Cfdi + grupo).Elements(Cfdi + nodo);
        }

        /// <summary>Names ending in "?" are optional: left out when the attribute is absent.</summary>
        static void Campos(StringBuilder s, XElement e, params string[] nombres)
        {
            if (e == null) return;
            foreach (string n in nombres)
            {
                var a = e.Attribute(n.TrimEnd('?'));
                if (a == null && n.EndsWith("?")) continue;
                s.Append('|').Append(Regex.Replace((string)a ?? "", "[ \t\r\n]+", " ").Trim(' '));
            }
        }

        static XElement Rechazo(string codigo, string mensaje, string extra = null)
        {
            return StampResult(new XElement(Views + "Incidencias", Incidencia(codigo, mensaje, extra)));
        }

        static XElement StampResult(params XElement[] campos)
        {
            return new XElement(NsStamp + "stampResponse", new XElement(NsStamp + "stampResult", campos));
        }

        static XElement Incidencia(string codigo, string mensaje, string extra = null)
        {
            return new XElement(Views + "Incidencia", new XElement(Views + "CodigoError", codigo),
                new XElement(Views + "MensajeIncidencia", mensaje), new XElement(Views + "ExtraInfo", extra));
        }

        static XElement Folio(string uuid, string estatus, string texto)
        {
            return new XElement(Views + "Folio", new XElement(Views + "UUID", uuid), new XElement(Views + "EstatusUUID", estatus),
                new XElement(Views + "EstatusCancelacion", texto));
        }
    }
}
