/*
 * Issues, cancels and prints Mexican CFDI invoices for point-of-sale sales. TimbrarVenta and
 * TimbrarGlobal follow the same path. They check the configuration and the folio balance, build a
 * CfdiComprobante from the sales, and seal it with the CSD through CfdiBuilder. They then send the
 * XML to the PAC client, store a CfdiDocumento and consume a folio. Sale prices already include
 * VAT, so both builders divide by 1 + rate to report bases. A global invoice also writes a marker
 * record for each included sale: VentasParaGlobal reads these markers to exclude sales, and
 * CancelarCfdi deletes them when the global invoice is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenviRel.Cfdi;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Models;
using ZenviRel.Reports;

namespace ZenviRel.Services
{
    /// <summary>
    /// Orquesta el timbrado CFDI de una venta: arma el comprobante, lo sella con el CSD, lo
    /// envía al PAC (Finkok), guarda el XML/UUID y consume un folio.
    /// </summary>
    public class TimbradoService
    {
        /// <summary>
        /// Collaborating services are injected, and only the PAC client is created here. CSD paths
        /// and PAC credentials are not cached: they are read from _config on each call.
        /// </summary>
        private readonly VentaService _ventas;
        private readonly ProductoService _productos;
        private readonly ClienteService _clientes;
        private readonly CfdiService _cfdi;
        private readonly ConfiguracionService _config;
        private readonly FinkokClient _finkok;

        public TimbradoService(VentaService ventas, ProductoService productos, ClienteService clientes,
                               CfdiService cfdi, ConfiguracionService config)
        {
            _ventas = ventas;
            _productos = productos;
            _clientes = clientes;
            _cfdi = cfdi;
            _config = config;
            _finkok = new FinkokClient(60);
        }

        /// <summary>Timbra el comprobante de una venta. Si ya estaba timbrada, devuelve ese mismo.</summary>
        /// <exception cref="TimbradoException">Cualquier falla operativa o del PAC.</exception>
        public TimbradoResultado TimbrarVenta(int ventaId, int? receptorClienteId, string usoCfdiOverride = null)
        {
            // The existing record for the sale decides the path. A stamped record is returned as
            // is, with no PAC call and no folio consumed. A "global" marker blocks individual
            // invoicing. Any other state, such as "error", falls through and is later overwritten
            // by GuardarDocumento.
            var existente = _cfdi.ObtenerPorVenta(ventaId);
            if (existente != null && existente.Timbrado)
                return new TimbradoResultado { Ok = true, Uuid = existente.Uuid, Documento = existente,
                                               FoliosRestantes = _cfdi.FoliosSaldo, Mensaje = "La venta ya estaba timbrada." };
            if (existente != null && string.Equals(existente.Estado, "global", StringComparison.OrdinalIgnoreCase))
                throw new TimbradoException("Esta venta ya se incluyó en una factura global (UUID " + existente.Uuid + ").");
            // These guards run before the sale or the CSD is loaded and before SiguienteFolio is
            // called. A balance of zero or below stops here.
            if (!_cfdi.Activo) throw new TimbradoException("El timbrado CFDI no está activado. Actívalo en Configuración.");
            if (!_cfdi.EmisorConfigurado) throw new TimbradoException("Faltan datos fiscales del emisor (razón social, régimen, C.P.). Captúralos en Configuración.");
            if (_cfdi.FoliosSaldo <= 0) throw new TimbradoException("No hay timbres disponibles. Recarga folios para seguir facturando.");

            var venta = _ventas.ObtenerPorId(ventaId);
            if (venta == null) throw new TimbradoException("La venta no existe.");
            if (string.Equals(venta.Estado, "cancelada", StringComparison.OrdinalIgnoreCase))
                throw new TimbradoException("No se puede facturar una venta cancelada.");
            if (venta.Detalles == null || venta.Detalles.Count == 0) throw new TimbradoException("La venta no tiene productos.");

            // CargarCsd throws TimbradoException when the paths are missing or loading fails. The
            // validity window is checked against local time.
            var csd = CargarCsd();
            if (!csd.VigenteEn(DateTime.Now))
                throw new TimbradoException("El CSD está fuera de vigencia (" + csd.VigenciaInicio.ToString("dd/MM/yyyy")
                                            + " a " + csd.VigenciaFin.ToString("dd/MM/yyyy") + ").");

            // The receptor is built first because ConstruirComprobante embeds it, and GuardarError
            // also needs it for the error record.
            var receptor = ConstruirReceptor(receptorClienteId, usoCfdiOverride);
            var comprobante = ConstruirComprobante(venta, receptor);

            CfdiResultado armado;
            try
            {
                // A failure while building or sealing is not recorded through GuardarError, so any
                // earlier record for the sale stays untouched.
                armado = CfdiBuilder.Construir(comprobante, csd.NumeroCertificado, csd.CertificadoBase64, csd.Sellar);
            }
            catch (Exception ex)
            {
                throw new TimbradoException("No se pudo construir/sellar el CFDI: " + ex.Message, ex);
            }

            var credenciales = CredencialesPac();
            FinkokResultado timbrado;
            try
            {
                // A transport exception and a PAC rejection both store an "error" document for the
                // sale. Only the exception propagates. A rejection comes back as Ok = false with
                // the PAC message, or a default message when that is blank.
                timbrado = _finkok.Timbrar(armado.Xml, credenciales);
            }
            catch (FinkokException ex)
            {
                GuardarError(venta, comprobante, receptor, armado, ex.Message);
                throw new TimbradoException(ex.Message, ex);
            }

            if (!timbrado.Ok)
            {
                var motivo = string.IsNullOrWhiteSpace(timbrado.MensajeError) ? "El PAC rechazó el comprobante." : timbrado.MensajeError;
                GuardarError(venta, comprobante, receptor, armado, motivo);
                return new TimbradoResultado { Ok = false, Mensaje = motivo, FoliosRestantes = _cfdi.FoliosSaldo };
            }

            // Total is taken from the CfdiBuilder result rather than from venta.Total. The XML
            // stored is the stamped XML returned by the PAC, not the sealed one that was sent.
            var doc = new CfdiDocumento
            {
                VentaId = venta.Id,
                Tipo = "I",
                Serie = comprobante.Serie,
                Folio = comprobante.Folio,
                Uuid = timbrado.Uuid,
                RfcReceptor = receptor.Rfc,
                NombreReceptor = receptor.Nombre,
                Total = armado.Total,
                Fecha = DateTime.Now,
                Estado = "timbrado",
                Xml = timbrado.XmlTimbrado,
                Mensaje = timbrado.CodEstatus
            };
            // The Id of any earlier record, such as a previous error, is reused, so each sale
            // keeps a single row.
            GuardarDocumento(existente, doc);

            // The folio is consumed only after the stamped document is saved. If consuming fails,
            // the current balance is reported instead, so the caller still gets the UUID.
            int restantes;
            try { restantes = _cfdi.ConsumirFolio(); }
            catch { restantes = _cfdi.FoliosSaldo; }   // el XML ya está timbrado; no perder el resultado

            return new TimbradoResultado { Ok = true, Uuid = timbrado.Uuid, Documento = doc, FoliosRestantes = restantes,
                                           Mensaje = "Comprobante timbrado correctamente." };
        }

        /// <summary>
        /// Cancela ante el PAC un comprobante ya timbrado. Devuelve éxito; si el SAT/PAC lo
        /// rechazó, con <c>Ok = false</c> y el mensaje del PAC.
        /// </summary>
        /// <exception cref="TimbradoException">Faltan datos, CSD o credenciales.</exception>
        public TimbradoResultado CancelarCfdi(int cfdiDocId, string motivo, string folioSustitucion = null)
        {
            // Works on any stored document, individual or global, identified by its record Id.
            // Folios are not touched by a cancellation.
            var doc = _cfdi.ObtenerPorId(cfdiDocId);
            if (doc == null) throw new TimbradoException("No se encontró el comprobante.");
            if (!doc.Timbrado || string.IsNullOrWhiteSpace(doc.Uuid))
                throw new TimbradoException("Solo se puede cancelar un comprobante timbrado.");
            // Motive "01" is the only one checked for a substitution UUID here. For other motives,
            // folioSustitucion is passed through unchanged, even when null.
            if (motivo == "01" && string.IsNullOrWhiteSpace(folioSustitucion))
                throw new TimbradoException("El motivo 01 requiere el UUID que sustituye al comprobante.");

            // The .key path is checked separately because the PAC receives the raw key file bytes
            // in base64, while the certificate comes from the loaded CSD.
            var keyPath = _config.Get("cfdi.csd_key_path", "");
            if (string.IsNullOrWhiteSpace(keyPath) || !File.Exists(keyPath))
                throw new TimbradoException("No se encontró el archivo .key del CSD para firmar la cancelación.");

            var csd = CargarCsd();
            var cerBase64 = csd.CertificadoBase64;
            var keyBase64 = Convert.ToBase64String(File.ReadAllBytes(keyPath));
            var credenciales = CredencialesPac();

            FinkokCancelResultado res;
            try
            {
                res = _finkok.Cancelar(doc.Uuid, motivo, folioSustitucion, csd.RfcEmisor, cerBase64, keyBase64, credenciales);
            }
            catch (FinkokException ex)
            {
                throw new TimbradoException(ex.Message, ex);
            }

            // A rejection leaves the stored document unchanged and returns Ok = false with the PAC
            // message, or a default message when that is blank.
            if (!res.Ok)
            {
                var msg = string.IsNullOrWhiteSpace(res.MensajeError) ? "El PAC no aceptó la cancelación." : res.MensajeError;
                return new TimbradoResultado { Ok = false, Uuid = doc.Uuid, Documento = doc, Mensaje = msg,
                                               FoliosRestantes = _cfdi.FoliosSaldo };
            }

            // Cancelación confirmada: el comprobante queda como cancelado.
            doc.Estado = "cancelado";
            // The message records the local cancellation time as dd/MM/yyyy HH:mm and, when the
            // PAC returned one, its acknowledgement date in parentheses.
            doc.Mensaje = "Cancelado " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + (string.IsNullOrEmpty(res.Fecha) ? "" : " (acuse " + res.Fecha + ")");
            _cfdi.Actualizar(doc);
            // Sin sus marcadores, las ventas de una global cancelada pueden facturarse de nuevo.
            if (doc.Tipo == "G" && doc.VentaId == null) _cfdi.EliminarMarcadoresGlobal(doc.Uuid);

            return new TimbradoResultado { Ok = true, Uuid = doc.Uuid, Documento = doc,
                                           FoliosRestantes = _cfdi.FoliosSaldo, Mensaje = "Comprobante cancelado." };
        }

        /// <summary>
        /// Ventas (no canceladas) en un periodo que aún no se han facturado ni incluido en una
        /// global. Es lo que entra en la factura al público en general.
        /// </summary>
        public List<VentaResumen> VentasParaGlobal(DateTime desde, DateTime hasta)
        {
            // A sale is pending when it has no record, or when its record is neither stamped nor a
            // "global" marker. Sales whose individual stamping ended in "error" are therefore
            // offered again. Cancelled sales are skipped by their own Estado.
            var candidatas = _ventas.ListarTickets(desde, hasta);
            var pendientes = new List<VentaResumen>();
            foreach (var v in candidatas)
            {
                if (string.Equals(v.Estado, "cancelada", StringComparison.OrdinalIgnoreCase)) continue;
                var doc = _cfdi.ObtenerPorVenta(v.Id);
                if (doc == null || (!doc.Timbrado && !string.Equals(doc.Estado, "global", StringComparison.OrdinalIgnoreCase)))
                    pendientes.Add(v);
            }
            return pendientes;
        }

        /// <summary>
        /// Emite el CFDI global (RFC genérico XAXX010101000) que agrupa las ventas de un periodo.
        /// <paramref name="periodicidad"/> YA convertida al código del catálogo (01..05).
        /// </summary>
        public TimbradoResultado TimbrarGlobal(DateTime desde, DateTime hasta, string periodicidad, string meses, string anio)
        {
            // These are the same guards as in TimbrarVenta. The per-sale record checks are not
            // needed because VentasParaGlobal already filtered the sales.
            if (!_cfdi.Activo) throw new TimbradoException("El timbrado CFDI no está activado. Actívalo en Configuración.");
            if (!_cfdi.EmisorConfigurado) throw new TimbradoException("Faltan datos fiscales del emisor. Captúralos en Configuración.");
            if (_cfdi.FoliosSaldo <= 0) throw new TimbradoException("No hay timbres disponibles. Recarga folios.");

            var ventas = VentasParaGlobal(desde, hasta);
            // An empty period fails here, before the CSD is loaded.
            if (ventas.Count == 0) throw new TimbradoException("No hay ventas sin facturar en el periodo seleccionado.");

            var csd = CargarCsd();
            if (!csd.VigenteEn(DateTime.Now)) throw new TimbradoException("El CSD está fuera de vigencia.");

            var comp = ConstruirComprobanteGlobal(ventas, periodicidad, meses, anio);
            // No concepts result when every sale is missing or has no details, or when all of its
            // bases come out at zero or below.
            if (comp.Conceptos.Count == 0)
                throw new TimbradoException("Las ventas del periodo no tienen importes facturables.");

            CfdiResultado armado;
            try { armado = CfdiBuilder.Construir(comp, csd.NumeroCertificado, csd.CertificadoBase64, csd.Sellar); }
            catch (Exception ex) { throw new TimbradoException("No se pudo construir/sellar la factura global: " + ex.Message, ex); }

            var credenciales = CredencialesPac();
            FinkokResultado timbrado;
            // Unlike TimbrarVenta, failures here write no document at all, so the sales stay
            // pending and can be included in a later attempt.
            try { timbrado = _finkok.Timbrar(armado.Xml, credenciales); }
            catch (FinkokException ex) { throw new TimbradoException(ex.Message, ex); }

            if (!timbrado.Ok)
            {
                var motivo = string.IsNullOrWhiteSpace(timbrado.MensajeError) ? "El PAC rechazó la factura global." : timbrado.MensajeError;
                return new TimbradoResultado { Ok = false, Mensaje = motivo, FoliosRestantes = _cfdi.FoliosSaldo };
            }

            // The summary record has VentaId null and Tipo "G". CancelarCfdi relies on that pair
            // to find and delete the per-sale markers by UUID.
            var doc = new CfdiDocumento
            {
                VentaId = null,
                Tipo = "G",
                Serie = comp.Serie,
                Folio = comp.Folio,
                Uuid = timbrado.Uuid,
                RfcReceptor = "XAXX010101000",
                NombreReceptor = "PUBLICO EN GENERAL (GLOBAL)",
                Total = armado.Total,
                Fecha = DateTime.Now,
                Estado = "timbrado",
                Xml = timbrado.XmlTimbrado,
                Mensaje = (timbrado.CodEstatus) + " — " + ventas.Count + " ventas"
            };
            // The summary is saved before the markers. A marker that fails to save is skipped, and
            // its sale stays listed by VentasParaGlobal.
            _cfdi.Guardar(doc);

            // Marca cada venta incluida para que no se facture dos veces.
            foreach (var v in ventas)
            {
                try
                {
                    // Each marker carries the sale Id, the global UUID and Estado "global", with
                    // no XML. TimbrarVenta refuses any sale that carries such a marker.
                    _cfdi.Guardar(new CfdiDocumento
                    {
                        VentaId = v.Id, Tipo = "G", Serie = comp.Serie, Folio = comp.Folio, Uuid = timbrado.Uuid,
                        RfcReceptor = "XAXX010101000", NombreReceptor = "PUBLICO EN GENERAL",
                        Total = v.Total, Fecha = DateTime.Now, Estado = "global", Xml = null,
                        Mensaje = "Incluida en factura global " + timbrado.Uuid
                    });
                }
                catch { /* el marcador es auxiliar; no corta el timbrado */ }
            }

            int restantes;
            // As with single sales, a failure while consuming the folio falls back to the current
            // balance.
            try { restantes = _cfdi.ConsumirFolio(); }
            catch { restantes = _cfdi.FoliosSaldo; }

            return new TimbradoResultado { Ok = true, Uuid = timbrado.Uuid, Documento = doc, FoliosRestantes = restantes,
                                           Mensaje = "Factura global timbrada (" + ventas.Count + " ventas)." };
        }

        /// <summary>
        /// Conceptos de la global: se agrupan las líneas por tasa de IVA para que cada base
        /// quede bien desglosada.
        /// </summary>
        private CfdiComprobante ConstruirComprobanteGlobal(List<VentaResumen> ventas, string periodicidad, string meses, string anio)
        {
            // Issuer data is trimmed and the RFC upper-cased, the same way as in
            // ConstruirComprobante.
            var emisor = new CfdiEmisor
            {
                Rfc = (_cfdi.EmisorRfc ?? "").Trim().ToUpperInvariant(),
                Nombre = (_cfdi.EmisorRazonSocial ?? "").Trim(),
                RegimenFiscal = (_cfdi.EmisorRegimenFiscal ?? "").Trim(),
                LugarExpedicion = (_cfdi.EmisorCp ?? "").Trim()
            };

            // The receptor is the generic public RFC with régimen 616 and use S01. Its postal code
            // is the issuer's own, copied from LugarExpedicion.
            var comp = new CfdiComprobante
            {
                Serie = _cfdi.Serie,
                Folio = _cfdi.SiguienteFolio(),
                Fecha = DateTime.Now,
                FormaPago = "01",
                MetodoPago = "PUE",
                Moneda = "MXN",
                InformacionGlobal = new CfdiInformacionGlobal { Periodicidad = periodicidad, Meses = meses, Anio = anio },
                Emisor = emisor,
                Receptor = new CfdiReceptor
                {
                    Rfc = "XAXX010101000",
                    Nombre = "PUBLICO EN GENERAL",
                    DomicilioFiscalReceptor = emisor.LugarExpedicion,
                    RegimenFiscalReceptor = "616",
                    UsoCfdi = "S01"
                }
            };

            foreach (var vr in ventas)
            {
                // Each sale is reloaded by Id to get its details. Sales that no longer exist or
                // have no details are skipped without error.
                var venta = _ventas.ObtenerPorId(vr.Id);
                if (venta == null || venta.Detalles == null) continue;

                // Se desglosa cada línea de cobro (ya con IVA incluido): se le reparte su parte
                // de descuento de venta, se separa su base y se suma a su grupo de tasa.
                // p.ej. un producto al 0 % junto con otros al 16 % daría dos grupos: tasa 0 y tasa 16.
                decimal sumaLineas = 0m, sumaDescI = 0m;
                // Negative subtotals count as zero, so the sale-level discount is never spread
                // over them.
                foreach (var d in venta.Detalles)
                {
                    sumaLineas += Math.Max(0, d.Subtotal);
                    sumaDescI += d.Descuento;
                }

                // Descuento de la venta que no está ya en las líneas: se reparte entre ellas en proporción.
                decimal descAabsorber = Math.Min(sumaLineas, Math.Max(0, venta.Descuento - sumaDescI)), restoLineas = sumaLineas;

                // descAabsorber, computed just above, is the sale discount minus the line
                // discounts, floored at zero and capped at the sum of the lines. Rates are the
                // dictionary keys, kept sorted, so the concepts for one ticket come out in
                // ascending rate order.
                var grupos = new SortedDictionary<decimal, decimal>(); // tasa → suma de bases
                foreach (var d in venta.Detalles)
                {
                    decimal lineaCobro = Math.Max(0, d.Subtotal); // ya descontado en la línea
                    if (lineaCobro <= 0) continue;

                    // Each line gets a share of the remaining discount proportional to its amount,
                    // rounded to cents. The last positive line, where restoLineas equals its own
                    // amount, takes whatever is left, so the shares add up exactly. Example:
                    // subtotals 60 and 40, sale discount 15, line discounts 5, leaves 10 to
                    // absorb. The first line gets round(10*60/100) = 6, leaving 4 and restoLineas
                    // 40, so the second line takes 4. restoLineas is never zero here because it
                    // still includes the current line.
                    decimal asignado = restoLineas == lineaCobro ? descAabsorber
                                        : Math.Round(descAabsorber * lineaCobro / restoLineas, 2, MidpointRounding.AwayFromZero);
                    // A line never absorbs more than it charged, so pagado stays at zero or above.
                    asignado = Math.Min(lineaCobro, asignado);
                    descAabsorber -= asignado;
                    restoLineas -= lineaCobro;

                    // The rate defaults to zero when the line has no product or the product is not
                    // found. A negative stored rate is treated as zero.
                    decimal tasa = 0m;
                    if (d.ProductoId > 0)
                    {
                        var prod = _productos.ObtenerPorId(d.ProductoId);
                        if (prod != null) tasa = prod.IvaTasa < 0 ? 0m : prod.IvaTasa;
                    }

                    decimal pagado = lineaCobro - asignado;                                 // lo que cobramos al cliente en esta línea
                    decimal factor = 1m + tasa;
                    // The paid amount includes VAT, so the base is pagado / (1 + rate), rounded to
                    // 6 decimals. For example, 54 at a rate of 0.16 gives 46.551724.
                    decimal baseLinea = Math.Round(pagado / factor, 6, MidpointRounding.AwayFromZero);
                    if (baseLinea <= 0) continue;
                    if (!grupos.ContainsKey(tasa)) grupos[tasa] = 0m;
                    grupos[tasa] += baseLinea;
                }

                // Each ticket gets one concept per rate, with quantity 1, the summed base as the
                // unit value and no discount, since discounts were already taken out of the bases.
                foreach (var g in grupos)
                {
                    decimal tasa = g.Key;
                    // A rate of zero is sent as exempt with IvaTasa 0.
                    bool exento = tasa <= 0;
                    comp.Conceptos.Add(new CfdiConcepto
                    {
                        ClaveProdServ = "01010101",      // No existe en el catálogo
                        ClaveUnidad = "ACT",
                        ObjetoImp = "02",
                        NoIdentificacion = venta.Folio,
                        Cantidad = 1m,
                        Descripcion = "Ventas del ticket " + venta.Folio,
                        ValorUnitario = g.Value,
                        Descuento = 0m,
                        IvaTasa = exento ? 0m : tasa,
                        Exento = exento
                    });
                }
            }

            return comp;
        }

        // ------------------------------------------------------------------

        /// <summary>Valida un par .cer/.key antes de guardarlo: lo usa la pantalla de Configuración.</summary>
        public CsdInfo ProbarCsd(string rutaCer, string rutaKey, string password)
        {
            // Loads the pair with the given password without writing anything to configuration.
            // Loading errors are rethrown as TimbradoException so the settings screen can show the
            // message.
            if (string.IsNullOrWhiteSpace(rutaCer) || string.IsNullOrWhiteSpace(rutaKey))
                throw new TimbradoException("Indica los archivos .cer y .key del CSD.");
            Csd csd;
            try { csd = Csd.Cargar(rutaCer, rutaKey, password); }
            catch (CsdException ex) { throw new TimbradoException(ex.Message, ex); }
            return new CsdInfo
            {
                Rfc = csd.RfcEmisor,
                NumeroCertificado = csd.NumeroCertificado,
                VigenciaInicio = csd.VigenciaInicio,
                VigenciaFin = csd.VigenciaFin,
                Vigente = csd.VigenteEn(DateTime.Now)
            };
        }

        /// <summary>Datos de impresión de un comprobante a partir de su XML ya timbrado.</summary>
        public CfdiImpresion ParaImpresion(CfdiDocumento doc)
        {
            // Only documents with XML can be printed. Global markers, which are stored with Xml
            // null, are rejected here.
            if (doc == null || string.IsNullOrWhiteSpace(doc.Xml))
                throw new TimbradoException("Este comprobante no tiene XML timbrado para imprimir.");
            return CfdiXmlParser.Parsear(doc.Xml);
        }

        /// <summary>Genera el PDF de impresión de un comprobante.</summary>
        public void GenerarPdf(CfdiDocumento doc, string rutaArchivo)
        {
            // The print data is built first, inside the argument list, so a document without XML
            // raises TimbradoException before CfdiPdf.Generar is called.
            CfdiPdf.Generar(ParaImpresion(doc), _config.NegocioNombre, rutaArchivo);
        }

        private CfdiComprobante ConstruirComprobante(Venta venta, CfdiReceptor receptor)
        {
            var emisor = new CfdiEmisor
            {
                Rfc = (_cfdi.EmisorRfc ?? "").Trim().ToUpperInvariant(),
                Nombre = (_cfdi.EmisorRazonSocial ?? "").Trim(),
                RegimenFiscal = (_cfdi.EmisorRegimenFiscal ?? "").Trim(),
                LugarExpedicion = (_cfdi.EmisorCp ?? "").Trim()
            };

            var comp = new CfdiComprobante
            {
                Serie = _cfdi.Serie,
                Folio = _cfdi.SiguienteFolio(),
                Fecha = DateTime.Now,
                FormaPago = FormaPagoSat(venta),
                MetodoPago = MetodoPagoSat(venta),
                Moneda = "MXN",
                Emisor = emisor,
                Receptor = receptor
            };

            // Los detalles de la venta YA traen el IVA dentro del precio; el CFDI pide la base sin IVA.
            decimal bruto = 0m, descRestante = venta.Descuento;
            // bruto is the sum of the line amounts after their own discounts, with VAT included.
            // descRestante ends as the part of the sale discount not already in the lines, floored
            // at zero.
            foreach (var d in venta.Detalles) bruto += d.PrecioUnitario * d.Cantidad - d.Descuento;
            foreach (var d in venta.Detalles) descRestante -= d.Descuento;
            if (descRestante < 0) descRestante = 0m;
            decimal descAsignado = 0m;

            for (int i = 0; i < venta.Detalles.Count; i++)
            {
                var d = venta.Detalles[i];
                decimal tasa = 0m;
                bool exento = true;
                // These defaults apply to lines without a product or with an unknown one: exempt,
                // rate 0, generic product and unit keys, and ObjetoImp "02". Each product value
                // replaces its default only when it is not blank.
                string claveProdServ = "01010101", claveUnidad = "H87", objetoImp = "02";

                if (d.ProductoId > 0)
                {
                    var prod = _productos.ObtenerPorId(d.ProductoId);
                    if (prod != null)
                    {
                        tasa = prod.IvaTasa;
                        exento = prod.IvaTasa <= 0;
                        if (!string.IsNullOrWhiteSpace(prod.ClaveProdServ)) claveProdServ = prod.ClaveProdServ.Trim();
                        if (!string.IsNullOrWhiteSpace(prod.ClaveUnidad)) claveUnidad = prod.ClaveUnidad.Trim();
                        if (!string.IsNullOrWhiteSpace(prod.ObjetoImp)) objetoImp = prod.ObjetoImp.Trim();
                    }
                }

                /* El descuento de la venta que no está en las líneas se reparte por la parte de cada línea. */
                decimal lineaBruto = d.PrecioUnitario * d.Cantidad - d.Descuento, aplicado = 0m;
                // Example: line amounts 80 and 20 with 5 left to spread. The first line gets
                // round(5*80/100) = 4 and the last gets 5 - 4 = 1, so rounding never changes the
                // total discount. Nothing is spread when bruto is zero or below.
                if (descRestante > 0 && bruto > 0)
                {
                    if (i == venta.Detalles.Count - 1) aplicado = descRestante - descAsignado;
                    else
                    {
                        aplicado = Math.Round(descRestante * lineaBruto / bruto, 2, MidpointRounding.AwayFromZero);
                        descAsignado += aplicado;
                    }
                }

                // Precio y descuento se llevan a base sin IVA dividiendo entre (1 + tasa).
                decimal factor = 1m + (exento ? 0m : tasa);
                // The unit price and the combined discount are both divided by 1 + rate and
                // rounded to 6 decimals. For example, a price of 116 at 0.16 gives 100. Exempt
                // lines use a factor of 1.
                decimal valorUnitario = Math.Round(d.PrecioUnitario / factor, 6, MidpointRounding.AwayFromZero);
                decimal descuentoBase = Math.Round((d.Descuento + aplicado) / factor, 6, MidpointRounding.AwayFromZero);

                comp.Conceptos.Add(new CfdiConcepto
                {
                    ClaveProdServ = claveProdServ,
                    ClaveUnidad = claveUnidad,
                    ObjetoImp = exento ? "02" : objetoImp,
                    NoIdentificacion = d.ProductoId > 0 ? d.ProductoId.ToString() : null,
                    Cantidad = d.Cantidad,
                    Descripcion = string.IsNullOrWhiteSpace(d.Descripcion) ? "Producto" : d.Descripcion,
                    ValorUnitario = valorUnitario,
                    Descuento = descuentoBase,
                    IvaTasa = exento ? 0m : tasa,
                    Exento = exento
                });
            }
            return comp;
        }

        private CfdiReceptor ConstruirReceptor(int? clienteId, string usoCfdiOverride)
        {
            var cp = (_cfdi.EmisorCp ?? "").Trim();
            // The client is used only when the Id is positive, the record exists and its RFC is
            // not blank; otherwise the generic public receptor is returned. A missing postal code
            // falls back to the issuer's, a missing régimen to 616 and a missing use to G03.
            if (clienteId.HasValue && clienteId.Value > 0)
            {
                var cliente = _clientes.ObtenerPorId(clienteId.Value);
                if (cliente != null && !string.IsNullOrWhiteSpace(cliente.Rfc))
                {
                    var rfc = cliente.Rfc.Trim().ToUpperInvariant();
                    var domicilio = string.IsNullOrWhiteSpace(cliente.Cp) ? cp : cliente.Cp.Trim();
                    var regimen = string.IsNullOrWhiteSpace(cliente.RegimenFiscal) ? "616" : cliente.RegimenFiscal.Trim();
                    // Only a null override falls back to the client's use. An empty string is
                    // passed through as given.
                    var uso = usoCfdiOverride ?? (string.IsNullOrWhiteSpace(cliente.UsoCfdi) ? "G03" : cliente.UsoCfdi.Trim());
                    return new CfdiReceptor
                    {
                        Rfc = rfc,
                        Nombre = (cliente.Nombre ?? "").Trim().ToUpperInvariant(),
                        DomicilioFiscalReceptor = domicilio,
                        RegimenFiscalReceptor = regimen,
                        UsoCfdi = uso
                    };
                }
            }
            return new CfdiReceptor
            {
                Rfc = "XAXX010101000",
                Nombre = "PUBLICO EN GENERAL",
                DomicilioFiscalReceptor = cp,
                RegimenFiscalReceptor = "616",
                UsoCfdi = "S01"
            };
        }

        /// <summary>Un cobro a crédito vuelve al CFDI pago en parcialidades o diferido (PPD); todo lo demás es PUE.</summary>
        private static string MetodoPagoSat(Venta venta)
        {
            // A sale with no payment list is PUE.
            if (venta.Pagos != null)
                foreach (var p in venta.Pagos)
                    if (string.Equals(p.Metodo, "credito", StringComparison.OrdinalIgnoreCase))
                        return "PPD";
            return "PUE";
        }

        /// <summary>
        /// Forma de pago SAT: 99 si la venta es PPD; si no, según el primer medio de pago reconocido; sin ninguno, 01 (efectivo).
        /// </summary>
        private static string FormaPagoSat(Venta venta)
        {
            // Payments are checked in list order and compared lower-cased, and the first
            // recognized method wins. For example, an unrecognized "cheque" followed by "tarjeta"
            // yields 04.
            if (MetodoPagoSat(venta) == "PPD") return "99";
            if (venta.Pagos != null)
            {
                foreach (var p in venta.Pagos)
                {
                    switch ((p.Metodo ?? "").ToLowerInvariant())
                    {
                        case "tarjeta": return "04";
                        case "transferencia": return "03";
                        case "credito": return "99";
                        case "efectivo": return "01";
                    }
                }
            }
            return "01";
        }

        private Csd CargarCsd()
        {
            // The password passes through Secretos.Desproteger before use. A blank path fails
            // here, while loading failures surface as CsdException from Csd.Cargar and are
            // rethrown as TimbradoException.
            var cer = _config.Get("cfdi.csd_cer_path", "");
            var key = _config.Get("cfdi.csd_key_path", "");
            var pass = Secretos.Desproteger(_config.Get("cfdi.csd_password", ""));
            if (string.IsNullOrWhiteSpace(cer) || string.IsNullOrWhiteSpace(key))
                throw new TimbradoException("No está configurado el CSD (archivos .cer y .key). Cárgalo en Configuración.");
            try { return Csd.Cargar(cer, key, pass); }
            catch (CsdException ex) { throw new TimbradoException(ex.Message, ex); }
        }

        private FinkokCredenciales CredencialesPac()
        {
            var usuario = _config.Get("cfdi.pac_usuario", "");
            var token = Secretos.Desproteger(_config.Get("cfdi.pac_token", ""));
            if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(token))
                throw new TimbradoException("Faltan las credenciales del PAC (Finkok). Configúralas para timbrar.");
            // Any value other than "produccion", in any letter case, selects the sandbox
            // environment. A missing key does too.
            var ambiente = string.Equals(_config.Get("cfdi.pac_ambiente", "sandbox"), "produccion", StringComparison.OrdinalIgnoreCase)
                ? FinkokAmbiente.Produccion : FinkokAmbiente.Sandbox;
            return new FinkokCredenciales { Usuario = usuario, Password = token, Ambiente = ambiente };
        }

        private void GuardarDocumento(CfdiDocumento existente, CfdiDocumento doc)
        {
            // With an existing record, the new document takes its Id and updates that row.
            // Otherwise Guardar inserts it and the returned Id is stored on the document.
            if (existente != null)
            {
                doc.Id = existente.Id;
                _cfdi.Actualizar(doc);
            }
            else
            {
                doc.Id = _cfdi.Guardar(doc);
            }
        }

        private void GuardarError(Venta venta, CfdiComprobante comp, CfdiReceptor receptor, CfdiResultado armado, string mensaje)
        {
            try
            {
                // The record is looked up again so the error overwrites whatever row the sale
                // already has, keeping one row per sale. Everything sits inside the try, so a
                // storage failure never replaces the PAC error that the caller then throws or
                // returns.
                var existente = _cfdi.ObtenerPorVenta(venta.Id);
                var doc = new CfdiDocumento
                {
                    VentaId = venta.Id,
                    Tipo = "I",
                    Serie = comp.Serie,
                    Folio = comp.Folio,
                    RfcReceptor = receptor.Rfc,
                    NombreReceptor = receptor.Nombre,
                    Total = armado != null ? armado.Total : venta.Total,
                    Fecha = DateTime.Now,
                    Estado = "error",
                    Xml = armado != null ? armado.Xml : null,
                    Mensaje = mensaje
                };
                GuardarDocumento(existente, doc);
            }
            catch { /* no ocultar el error original por un fallo al guardar el rastro */ }
        }
    }
}
