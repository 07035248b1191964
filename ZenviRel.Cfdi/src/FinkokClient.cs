using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace ZenviRel.Cfdi
{
    /// <summary>Cliente SOAP del timbrado con Finkok, sin WCF.</summary>
    public class FinkokClient
    {
        /// <summary>
        /// Cancellation uses its own namespace, NsCancel; the two are never mixed within one
        /// envelope.
        /// </summary>
        private const string NsStamp = "http://facturacion.finkok.com/stamp";
        private readonly int _timeoutMs;

        /// <param name="timeoutSegundos">Tiempo máximo de respuesta del PAC.</param>
        public FinkokClient(int timeoutSegundos = 60)
        {
            // The timeout has a floor of 10 seconds and is stored in milliseconds: 5 becomes 10000
            // and the default 60 becomes 60000.
            _timeoutMs = Math.Max(10, timeoutSegundos) * 1000;
        }

        private const string NsCancel = "http://facturacion.finkok.com/cancellation";

        /// <summary>
        /// Envía un CFDI ya firmado (XML completo en texto) a Finkok y devuelve el
        /// resultado de la operación. No lanza excepción por un CFDI rechazado: en ese
        /// caso <see cref="FinkokResultado.Ok"/> vale <c>false</c> —ojo: por encima de
        /// eso, puede lanzar <see cref="FinkokException"/> por problemas de conexión.
        /// </summary>
        public FinkokResultado Timbrar(string xmlCfdi, FinkokCredenciales cred)
        {
            if (string.IsNullOrWhiteSpace(xmlCfdi))
                throw new ArgumentException("El XML del CFDI está vacío.");
            if (cred == null)
                throw new ArgumentNullException("cred");
            // Missing credentials raise FinkokException, not ArgumentException, so callers that
            // catch only FinkokException also see this case.
            if (string.IsNullOrWhiteSpace(cred.Usuario) || string.IsNullOrWhiteSpace(cred.Password))
                throw new FinkokException("Faltan las credenciales del PAC (usuario y contraseña).");

            // The CFDI travels as Base64 of its UTF-8 bytes, so it needs no XML escaping inside
            // the envelope; 1000 bytes become 1336 characters.
            string xmlBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlCfdi));
            string sobre = ConstruirSobre(xmlBase64, cred.Usuario, cred.Password);
            string respuesta = Enviar(cred.UrlTimbrado, sobre);
            return ParsearRespuesta(respuesta);
        }

        // =====================================================================
        // Cancelación
        // =====================================================================

        /// <summary>
        /// Cancela un CFDI ante el PAC. El motivo es un código del SAT
        /// (<see cref="MotivosCancelacion"/>). Cuando el motivo es <c>01</c>
        /// (comprobante con errores con relación), hay que indicar el UUID del
        /// comprobante que lo sustituye.
        /// </summary>
        /// <param name="uuid">UUID del CFDI que se cancela.</param>
        /// <param name="motivo">Uno de los códigos de <see cref="MotivosCancelacion"/>.</param>
        /// <param name="folioSustitucion">UUID del CFDI sustituto (solo con motivo 01), o null.</param>
        /// <param name="rfcEmisor">RFC del emisor tal como está en el CFDI.</param>
        /// <param name="cerBase64">Certificado del emisor, en Base64.</param>
        /// <param name="keyBase64">Llave privada del emisor, en Base64.</param>
        /// <param name="cred">Usuario/contraseña del PAC.</param>
        public FinkokCancelResultado Cancelar(string uuid, string motivo, string folioSustitucion,
            string rfcEmisor, string cerBase64, string keyBase64, FinkokCredenciales cred)
        {
            if (string.IsNullOrWhiteSpace(uuid))
                throw new ArgumentException("Falta el UUID a cancelar.");
            if (cred == null)
                throw new ArgumentNullException("cred");
            if (string.IsNullOrWhiteSpace(cred.Usuario) || string.IsNullOrWhiteSpace(cred.Password))
                throw new FinkokException("Faltan las credenciales del PAC.");

            // Only the UUID and credentials are checked; RFC, certificate and key go into the
            // envelope as given, even when null.
            string sobre = ConstruirSobreCancel(uuid, motivo, folioSustitucion, rfcEmisor,
                cerBase64, keyBase64, cred);
            string respuesta = Enviar(cred.UrlCancelacion, sobre);
            return ParsearCancelacion(respuesta);
        }

        private static string ConstruirSobreCancel(string uuid, string motivo, string folioSustitucion,
            string rfcEmisor, string cerBase64, string keyBase64, FinkokCredenciales cred)
        {
            XNamespace soapenv = XNamespace.Get("http://schemas.xmlsoap.org/soap/envelope/");
            XNamespace ns = NsCancel;

            // The outer element and the inner field are both named UUID; the inner one holds the
            // value.
            var folio = new XElement(ns + "UUID",
                new XElement(ns + "UUID", uuid),
                new XElement(ns + "Motivo", string.IsNullOrWhiteSpace(motivo) ? MotivosCancelacion.ConErroresSinRelacion : motivo));
            // FolioSustitucion is added whenever it is non-blank, whatever the motivo.
            if (!string.IsNullOrWhiteSpace(folioSustitucion))
                folio.Add(new XElement(ns + "FolioSustitucion", folioSustitucion));

            var hijoCancel = new XElement(ns + "cancel",
                new XElement(ns + "UUIDS", folio),
                new XElement(ns + "username", cred.Usuario),
                new XElement(ns + "password", cred.Password),
                new XElement(ns + "taxpayer_id", rfcEmisor),
                new XElement(ns + "cer", cerBase64),
                new XElement(ns + "key", keyBase64),
                new XElement(ns + "store_pending", "false"));

            var body = new XElement(soapenv + "Body", hijoCancel);

            var envelope = new XElement(soapenv + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", soapenv.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "apps", NsCancel),
                new XElement(soapenv + "Header"),
                body);

            // XElement.ToString never writes the declaration, so it is prepended by hand; it must
            // say UTF-8 to match the bytes Enviar sends.
            return new XDeclaration("1.0", "UTF-8", null).ToString() + Environment.NewLine
                   + envelope.ToString(SaveOptions.DisableFormatting);
        }

        private static FinkokCancelResultado ParsearCancelacion(string xml)
        {
            XDocument doc;
            try { doc = XDocument.Parse(xml); }
            catch (Exception ex) { throw new FinkokException("La respuesta de cancelación no es un XML válido.", ex); }

            // Acuse and Fecha take the first non-empty match anywhere in the response.
            var r = new FinkokCancelResultado { Acuse = ValorLocal(doc, "Acuse"), Fecha = ValorLocal(doc, "Fecha") };

            foreach (var f in Locales(doc, "Folio"))
            {
                r.Folios.Add(new FinkokFolioCancel
                {
                    Uuid = HijoLocal(f, "UUID"),
                    EstatusUuid = HijoLocal(f, "EstatusUUID"),
                    EstatusCancelacion = HijoLocal(f, "EstatusCancelacion")
                });
            }

            foreach (var i in Locales(doc, "Incidencia"))
            {
                r.Incidencias.Add(new FinkokIncidencia
                {
                    CodigoError = HijoLocal(i, "CodigoError"),
                    Mensaje = HijoLocal(i, "MensajeIncidencia"),
                    ExtraInfo = HijoLocal(i, "ExtraInfo")
                });
            }

            // El SAT responde, por cada folio, con un EstatusUUID:
            //   201 -> cancelado sin aceptación (lo normal cuando no hace falta aceptar)
            //   202 -> ya estaba cancelado previamente
            //   203 -> es de otro RFC
            //   205 -> no existe
            // 202/201 dejan el CFDI ya cancelado; 203 y 205, no.
            bool algunFolioCancelado = false;
            // algunFolioCancelado turns true as soon as any single folio reports 201 or 202, even
            // if others report 203 or 205.
            foreach (var f in r.Folios)
            {
                // A missing status counts as empty, and Trim lets padded values such as " 201 "
                // still match.
                string e = (f.EstatusUuid ?? "").Trim();
                if (e == "201" || e == "202") algunFolioCancelado = true;
            }

            bool acuseNoVacio = !string.IsNullOrEmpty(r.Acuse);
            // Any incidence makes Ok false, even when an acuse came back. Without incidences,
            // either an acuse or one cancelled folio is enough.
            r.Ok = r.Incidencias.Count == 0 && (acuseNoVacio || algunFolioCancelado);
            return r;
        }

        // =====================================================================
        // Petición / respuesta
        // =====================================================================

        private static string ConstruirSobre(string xmlBase64, string usuario, string password)
        {
            XNamespace soapenv = XNamespace.Get("http://schemas.xmlsoap.org/soap/envelope/");
            XNamespace ns = NsStamp;

            var body = new XElement(soapenv + "Body",
                new XElement(ns + "stamp",
                    new XElement(ns + "xml", xmlBase64),
                    new XElement(ns + "username", usuario),
                    new XElement(ns + "password", password)));

            var envelope = new XElement(soapenv + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", soapenv.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "apps", NsStamp),
                new XElement(soapenv + "Header"),
                body);

            return new XDeclaration("1.0", "UTF-8", null).ToString() + Environment.NewLine
                   + envelope.ToString(SaveOptions.DisableFormatting);
        }

        private string Enviar(string url, string sobreSoap)
        {
            try
            {
                // .NET Framework 4.8 por defecto ya negocia TLS 1.2, pero algunos
                // equipos viejos quedan en TLS 1.0 y Finkok lo rechaza.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
                catch { /* en equipos muy viejos puede no existir; se ignora */ }

                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "text/xml; charset=utf-8";
                req.Headers.Add("SOAPAction", "\"\"");
                // Timeout covers obtaining the request stream and the response; ReadWriteTimeout
                // covers each read and write on those streams.
                req.Timeout = _timeoutMs;
                req.ReadWriteTimeout = _timeoutMs;

                byte[] bytes = Encoding.UTF8.GetBytes(sobreSoap);
                // ContentLength has to be set before GetRequestStream; HttpWebRequest rejects
                // changes once the request has started.
                req.ContentLength = bytes.Length;

                using (Stream st = req.GetRequestStream())
                    st.Write(bytes, 0, bytes.Length);

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (WebException ex)
            {
                // Un error HTTP (p.ej. 500) casi siempre trae un SOAP Fault con el
                // mensaje real del PAC; se intenta sacarlo del cuerpo de la respuesta.
                var httpResp = ex.Response as HttpWebResponse;
                // Only a WebException that carries an HTTP response has a body to inspect.
                // Timeouts and DNS or connection failures go straight to the generic message.
                if (httpResp != null)
                {
                    try
                    {
                        using (var sr = new StreamReader(httpResp.GetResponseStream(), Encoding.UTF8))
                        {
                            string cuerpo = sr.ReadToEnd();
                            string fault = ExtraerFault(cuerpo);
                            // An empty or absent faultstring falls through to the generic message.
                            if (!string.IsNullOrEmpty(fault))
                                throw new FinkokException("El PAC devolvió un error: " + fault);
                        }
                    }
                    catch (FinkokException) { throw; }
                    catch { /* no se pudo leer el cuerpo: se cae al mensaje genérico */ }
                }
                throw new FinkokException("No se pudo conectar con el PAC (Finkok). Revisa tu conexión a internet.", ex);
            }
        }

        private static FinkokResultado ParsearRespuesta(string xml)
        {
            XDocument doc;
            try { doc = XDocument.Parse(xml); }
            catch (Exception ex) { throw new FinkokException("La respuesta del PAC no es un XML válido.", ex); }

            var r = new FinkokResultado
            {
                Uuid = ValorLocal(doc, "UUID"),
                Fecha = ValorLocal(doc, "Fecha"),
                CodEstatus = ValorLocal(doc, "CodEstatus"),
                SelloSat = ValorLocal(doc, "SatSeal"),
                NoCertificadoSat = ValorLocal(doc, "NoCertificadoSAT"),
                XmlTimbrado = ValorLocal(doc, "xml"),
            };

            // Errores e incidencias. Se leen las incidencias ANTES de decidir Ok,
            // para que un CFDI con UUID pero con una incidencia no se reporte como timbrado.
            foreach (var inc in Locales(doc, "Incidencia"))
            {
                r.Incidencias.Add(new FinkokIncidencia
                {
                    CodigoError = HijoLocal(inc, "CodigoError"),
                    Mensaje = HijoLocal(inc, "MensajeIncidencia"),
                    ExtraInfo = HijoLocal(inc, "ExtraInfo")
                });
            }

            // A response with a UUID still counts as failed if it holds any incidence.
            r.Ok = !string.IsNullOrWhiteSpace(r.Uuid) && r.Incidencias.Count == 0;
            return r;
        }

        // Busca el primer elemento con ese nombre local y valor no vacío; así da
        // igual el namespace con que venga en la respuesta.
        private static string ValorLocal(XDocument doc, string nombre)
        {
            // Value joins the text of all descendants, so a container element with that name also
            // matches. Empty elements are skipped, and document order decides which one wins.
            foreach (var e in doc.Descendants())
                if (e.Name.LocalName == nombre && !string.IsNullOrEmpty(e.Value))
                    return e.Value;
            return null;
        }

        private static IEnumerable<XElement> Locales(XDocument doc, string nombre)
        {
            // Lazy and name-only: nested elements with the same local name are yielded as well.
            foreach (var e in doc.Descendants())
                if (e.Name.LocalName == nombre)
                    yield return e;
        }

        // Un hijo por nombre local, para datos que Finkok devuelve como atributo o
        // elemento dentro de Folio o Incidencia (CodigoError, MensajeIncidencia,
        // ExtraInfo, EstatusUUID, EstatusCancelacion).
        private static string HijoLocal(XElement padre, string nombre)
        {
            // Descendant elements at any depth come before attributes. Unlike ValorLocal, an empty
            // match is returned as "" instead of being skipped.
            foreach (var e in padre.Descendants())
                if (e.Name.LocalName == nombre) return e.Value;
            foreach (var a in padre.Attributes())
                if (a.Name.LocalName == nombre) return a.Value;
            return null;
        }

        private static string ExtraerFault(string xml)
        {
            try
            {
                // A body that is not XML yields null, never an exception, because the caller is
                // already inside a catch.
                var doc = XDocument.Parse(xml);
                // localName evita depender del namespace del sobre (1.1 vs 1.2).
                foreach (var e in doc.Descendants())
                    if (e.Name.LocalName == "faultstring") return e.Value;
            }
            catch { }
            return null;
        }
    }

    public class FinkokCredenciales
    {
        public string Usuario { get; set; }
        public string Password { get; set; }
        public FinkokAmbiente Ambiente { get; set; }

        public string UrlTimbrado
        {
            // Any value other than Produccion, including the default Sandbox, selects the demo
            // host.
            get { return Ambiente == FinkokAmbiente.Produccion
                    ? "https://facturacion.finkok.com/servicios/soap/stamp.wsdl"
                    : "https://demo-facturacion.finkok.com/servicios/soap/stamp.wsdl"; }
        }

        public string UrlCancelacion
        {
            get { return Ambiente == FinkokAmbiente.Produccion
                    ? "https://facturacion.finkok.com/servicios/soap/cancel.wsdl"
                    : "https://demo-facturacion.finkok.com/servicios/soap/cancel.wsdl"; }
        }
    }

    public class FinkokIncidencia
    {
        public string CodigoError { get; set; }
        public string Mensaje { get; set; }
        public string ExtraInfo { get; set; }
        public override string ToString()
        {
            // With code A, message B and extra C the result is "A: B (C)". Without a code it is "B
            // (C)", and with nothing it is "".
            string s = (CodigoError ?? "").Trim();
            if (!string.IsNullOrEmpty(Mensaje))
                s = string.IsNullOrEmpty(s) ? Mensaje : s + ": " + Mensaje;
            if (!string.IsNullOrEmpty(ExtraInfo))
                s += " (" + ExtraInfo + ")";
            return s;
        }
    }

    /// <summary>Un folio (CFDI) dentro de la respuesta de cancelación.</summary>
    public class FinkokFolioCancel
    {
        public string Uuid { get; set; }
        /// <summary>Estatus de la cancelación del folio: 201 cancelado, 202 ya estaba cancelado, 203 de otro RFC, 205 no existe.</summary>
        public string EstatusUuid { get; set; }
        /// <summary>Estatus de la solicitud de cancelación devuelto por el PAC.</summary>
        public string EstatusCancelacion { get; set; }
    }

    public class FinkokCancelResultado
    {
        public bool Ok { get; set; }
        public string Acuse { get; set; }
        public string Fecha { get; set; }
        public List<FinkokFolioCancel> Folios { get; set; } = new List<FinkokFolioCancel>();
        public List<FinkokIncidencia> Incidencias { get; set; } = new List<FinkokIncidencia>();

        /// <summary>Texto con los errores devueltos, para mostrarlos o guardarlos.</summary>
        public string MensajeError
        {
            get
            {
                // Incidences take precedence. Otherwise only the first folio's status is shown, so
                // statuses of other folios are left out.
                if (Incidencias != null && Incidencias.Count > 0)
                {
                    var partes = new List<string>();
                    foreach (var inc in Incidencias) partes.Add(inc.ToString());
                    return string.Join(" | ", partes);
                }
                if (Folios != null && Folios.Count > 0)
                    return "Estatus: " + Folios[0].EstatusUuid;
                return "";
            }
        }
    }

    public class FinkokResultado
    {
        public bool Ok { get; set; }
        public string Uuid { get; set; }
        /// <summary>XML timbrado que devuelve Finkok (con TimbreFiscalDigital).</summary>
        public string XmlTimbrado { get; set; }
        public string Fecha { get; set; }
        public string CodEstatus { get; set; }
        public string SelloSat { get; set; }
        public string NoCertificadoSat { get; set; }
        public List<FinkokIncidencia> Incidencias { get; set; } = new List<FinkokIncidencia>();

        /// <summary>Texto con los errores devueltos, para mostrarlos o guardarlos.</summary>
        public string MensajeError
        {
            get
            {
                // With no incidences, the text falls back to CodEstatus, which can be empty even
                // on a successful stamp.
                if (Incidencias == null || Incidencias.Count == 0) return CodEstatus ?? "";
                var partes = new List<string>();
                foreach (var inc in Incidencias) partes.Add(inc.ToString());
                return string.Join(" | ", partes);
            }
        }
    }

    /// <summary>
    /// Sandbox is 0, so credentials whose Ambiente is never set point to the demo service.
    /// </summary>
    public enum FinkokAmbiente { Sandbox = 0, Produccion = 1 }

    /// <summary>
    /// Códigos de "Motivo" que pide el SAT al cancelar un CFDI.
    /// Corresponden al catálogo c_MotivoCancelacion.
    /// </summary>
    public static class MotivosCancelacion
    {
        /// <summary>01 — Comprobante emitido con errores con relación: lleva el UUID que lo sustituye.</summary>
        public const string ConErroresConRelacion = "01";
        /// <summary>02 — Comprobante emitido con errores sin relación; es el motivo por defecto.</summary>
        public const string ConErroresSinRelacion = "02";
        /// <summary>03 — No se llevó a cabo la operación.</summary>
        public const string NoSeLlevoACabo = "03";
        /// <summary>04 — Operación nominativa relacionada en una factura global.</summary>
        public const string OperacionNominativaEnGlobal = "04";
    }
}
