/*
 * Drives a point-of-sale sale. ActualizarPromociones resets and reapplies promotions on the
 * caller's lines, and CalcularTotales calls it before summing amounts and tax. RegistrarVenta
 * validates lines, stock, loyalty points and payments, computes totals, and builds the Venta
 * handed to the repository. The lines are mutated in place, so the promotion fields
 * CalcularTotales writes are the ones RegistrarVenta copies into the details. The cancellation
 * methods check the reason, and Cancelar also checks a credit rule, before delegating.
 * ConstruirTicket turns a stored Venta plus configuration values into TicketData, which
 * ImprimirTicket or VistaPreviaTicket hand to the printer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Services
{
    /// <summary>
    /// Carries a message meant for the cashier. RegistrarVenta also rethrows credit validation
    /// failures as this type.
    /// </summary>
    public class VentaException : Exception
    {
        public VentaException(string mensaje) : base(mensaje) { }
    }

    /// <summary>
    /// Coordina el proceso de venta: valida existencias, calcula totales,
    /// registra la venta y genera el ticket.
    /// </summary>
    public class VentaService
    {
        private readonly IVentaRepository _ventas;
        private readonly IProductoRepository _productos;
        private readonly ConfiguracionService _config;
        private readonly ITicketPrinter _printer;
        /// <summary>
        /// _credito, _puntos and _promociones may be null. Each use checks for null first:
        /// promotions are skipped, credit checks are skipped, and point redemption is refused.
        /// </summary>
        private readonly CreditoService _credito;
        private readonly PuntosService _puntos;
        private readonly IPromocionRepository _promociones;

        /// <summary>
        /// The repositories, configuration and printer are required. Credit, points and promotions
        /// default to null when not supplied.
        /// </summary>
        public VentaService(IVentaRepository ventas, IProductoRepository productos,
                            ConfiguracionService config, ITicketPrinter printer, ILoteRepository lotes = null,
                            CreditoService credito = null, PuntosService puntos = null,
                            IPromocionRepository promociones = null)
        { _ventas = ventas; _productos = productos; _config = config; _printer = printer; _credito = credito; _puntos = puntos; _promociones = promociones; }

        /// <summary>
        /// Pone la promoción (si hay una vigente para el producto) en cada línea: precio de
        /// la promoción como precio unitario, y para "2x1" calcula el descuento según las
        /// unidades enteras de la línea. No aplica a mayoreo ni a pesables.
        /// </summary>
        public void ActualizarPromociones(IList<VentaLinea> lineas)
        {
            // A null list is left alone. An empty list simply runs both loops zero times.
            if (lineas == null) return;
            // The cache also stores a null result, so a product with no promotion is queried only
            // once per call.
            var promosPorProducto = new Dictionary<int, Promocion>();          // cache por venta
            // 2x1 lines are grouped by promotion id, not by product, so different products under
            // the same promotion can pair up.
            var gruposDosPorUno = new Dictionary<int, (Promocion promo, List<VentaLinea> lineas)>();
            foreach (var l in lineas)
            {
                // Every promotion field is reset first, so repeated calls do not stack discounts.
                // Lines outside the catalog, or calls without a promotion repository, keep only
                // this reset.
                l.DescuentoPromocion = 0m;
                l.PromocionId = null; l.PromocionNombre = null; l.PromocionTipo = null; l.ParesPromocion = 0; l.EsPromocion = false;
                if (l.ProductoId <= 0 || _promociones == null) continue;
                if (!promosPorProducto.TryGetValue(l.ProductoId, out var promo))
                    promosPorProducto[l.ProductoId] = promo = _promociones.ObtenerVigentePorProducto(l.ProductoId);
                // The regular or wholesale price is restored on each call, which overwrites a
                // special price left by an earlier call. The wholesale price is used only when the
                // line is wholesale and has one.
                l.PrecioUnitario = (l.Mayoreo && l.TieneMayoreo) ? l.PrecioMayoreo.Value : l.PrecioNormal;
                if (promo == null) continue;

                // Promotion types are matched as exact, case-sensitive strings. Any other type
                // leaves the line at its regular price.
                if (promo.Tipo == "precio_especial")
                {
                    // No pisa ventas al mayoreo, un descuento de línea manual ni un precio promo
                    // más alto que el regular (la promoción solo aplica si abarata).
                    if (!l.Mayoreo && l.Descuento <= 0 && promo.PrecioPromo < l.PrecioNormal)
                    {
                        l.PrecioUnitario = promo.PrecioPromo;
                        l.EsPromocion = true;
                        l.PromocionId = promo.Id; l.PromocionNombre = promo.Nombre; l.PromocionTipo = promo.Tipo;
                    }
                }
                else if (promo.Tipo == "dos_por_uno")
                {
                    if (l.Mayoreo || l.Descuento != 0) continue;                 // mayoreo / descuento manual: sin 2x1
                    if (string.Equals(l.Unidad, "granel", StringComparison.OrdinalIgnoreCase)) continue; // pesables: no
                    // Only positive whole quantities qualify. For example, 2.5 differs from its
                    // truncation 2 and is skipped, while 3 passes.
                    if (l.Cantidad <= 0 || l.Cantidad != Math.Truncate(l.Cantidad)) continue;   // solo unidades enteras
                    if (!gruposDosPorUno.TryGetValue(promo.Id, out var grupo))
                        gruposDosPorUno[promo.Id] = grupo = (promo, new List<VentaLinea>());
                    grupo.lineas.Add(l);
                }
            }

            // 2x1: por promoción se suman las unidades de sus líneas; cada dos líneas de
            // cantidad impar forman un par más entre productos distintos. El descuento es
            // el precio unitario de la línea por cada par.
            foreach (var grupo in gruposDosPorUno.Values)
            {
                // Worked example: line A has quantity 3 at 10 and line B has quantity 1 at 8. The
                // sum is 4, and two lines are odd, so one extra pair exists. B, the cheapest, goes
                // first: 0 pairs plus the extra gives 1, a discount of 8. A gets floor(1.5) = 1
                // pair, a discount of 10. The total discount is 18, which frees two of the four
                // units.
                var ls = grupo.lineas;
                // Lines in a group with fewer than two units keep the reset state, with no
                // promotion marked.
                if (ls.Sum(l => l.Cantidad) < 2) continue;       // con menos de 2 unidades no hay 2x1
                // Integer division: three odd lines give one extra pair, and the third odd unit
                // stays unpaired.
                int residuoDisponible = ls.Count(l => l.Cantidad % 2 != 0) / 2;
                foreach (var l in ls.OrderBy(l => l.PrecioUnitario))   // el par sobrante va al más barato
                {
                    l.ParesPromocion = (int)Math.Floor(l.Cantidad / 2m);
                    if (residuoDisponible > 0 && l.Cantidad % 2 != 0) { l.ParesPromocion++; residuoDisponible--; }
                    // Rounded to cents with midpoints away from zero. The discount is always pairs
                    // times this line's own unit price.
                    l.DescuentoPromocion = Math.Round(l.ParesPromocion * l.PrecioUnitario, 2, MidpointRounding.AwayFromZero);
                    l.EsPromocion = true;
                    l.PromocionId = grupo.promo.Id; l.PromocionNombre = grupo.promo.Nombre; l.PromocionTipo = grupo.promo.Tipo;
                }
            }
        }

        /// <summary>true si alguna línea referencia un producto del catálogo que requiere receta.</summary>
        public bool RequiereReceta(IList<VentaLinea> lineas)
            => lineas.Any(l => l.ProductoId > 0
                ? (_productos.ObtenerPorId(l.ProductoId)?.RequiereReceta ?? false)
                : l.RequiereReceta);

        /// <summary>
        /// Runs ActualizarPromociones first, so it changes the lines it receives. Subtotal is the
        /// sum of gross amounts. The discount is manual plus promotion discounts plus the general
        /// discount.
        /// </summary>
        public TotalesVenta CalcularTotales(IList<VentaLinea> lineas, decimal descuentoGeneral)
        {
            ActualizarPromociones(lineas);
            decimal subtotal = 0, descuento = 0;
            foreach (var l in lineas)
            {
                subtotal += l.ImporteBruto;
                descuento += l.Descuento + l.DescuentoPromocion;
            }
            var descuentoTotal = descuento + descuentoGeneral;
            // A negative combined discount, for example from a negative general discount, is
            // treated as zero. The base is also floored at zero.
            if (descuentoTotal < 0) descuentoTotal = 0;

            var baseImponible = subtotal - descuentoTotal;
            if (baseImponible < 0) baseImponible = 0;

            // Tasa por producto → desglose por línea
            decimal importeTotal = 0m;
            // The total of net line amounts is used only to prorate the general discount across
            // the lines that carry a tax rate.
            foreach (var l in lineas) importeTotal += l.Importe;
            decimal ivaDesglosado = 0m;
            bool hayConTasa = false;
            foreach (var l in lineas)
            {
                // If any line has a positive rate, the per-line path is used and the configured
                // tax settings are ignored for the whole sale.
                if (l.IvaTasa <= 0) continue;
                hayConTasa = true;
                decimal baseLinea = l.Importe;
                if (descuentoGeneral > 0 && importeTotal > 0)
                    baseLinea -= descuentoGeneral * (l.Importe / importeTotal);   // repartir el general
                if (baseLinea < 0) baseLinea = 0;
                // Tax is extracted as already included, and each line is rounded with Math.Round's
                // default to-even midpoint rule. For example, base 116 at a rate of 0.16 gives 116
                // − 100 = 16.
                ivaDesglosado += Math.Round(baseLinea - baseLinea / (1m + l.IvaTasa), 2);
            }
            // In this path the tax is not added: Total is the discounted base rounded to cents.
            if (hayConTasa)
                return new TotalesVenta { Subtotal = subtotal, Descuento = descuentoTotal, Impuesto = ivaDesglosado, Total = Math.Round(baseImponible, 2) };

            decimal impuesto = 0, total;
            // Reached only when no line carries its own rate.
            if (_config.ImpuestoActivo)
            {
                var tasa = _config.ImpuestoTasa;
                if (_config.ImpuestoIncluido)
                {
                    // El precio ya contiene el impuesto: se desglosa
                    total = baseImponible;
                    // Included tax example: base 116 at 0.16 gives an Impuesto of 16, and the
                    // total stays 116.
                    impuesto = baseImponible - (baseImponible / (1 + tasa));
                    impuesto = Math.Round(impuesto, 2);
                }
                else
                {
                    // Added tax example: base 100 at 0.16 gives 16, and a total of 116. The tax is
                    // rounded before it is added.
                    impuesto = Math.Round(baseImponible * tasa, 2);
                    total = baseImponible + impuesto;
                }
            }
            else
            {
                total = baseImponible;
            }

            return new TotalesVenta
            {
                Subtotal = subtotal,
                Descuento = descuentoTotal,
                Impuesto = impuesto,
                Total = Math.Round(total, 2)
            };
        }

        // Sobrecarga con receta y sin canje de puntos.
        public Venta RegistrarVenta(IList<VentaLinea> lineas, IList<PagoInput> pagos, decimal descuentoGeneral,
                                    int usuarioId, int cajaSesionId, out decimal cambio, int? clienteId, Receta receta)
            => RegistrarVenta(lineas, pagos, descuentoGeneral, usuarioId, cajaSesionId, out cambio, clienteId, 0m, receta);

        /// <summary>
        /// The steps run in order: line checks, point checks, totals, payment checks, then building
        /// the Venta. Any VentaException thrown along the way leaves the repository untouched.
        /// Returns whatever the repository's Registrar returns.
        /// </summary>
        public Venta RegistrarVenta(IList<VentaLinea> lineas, IList<PagoInput> pagos, decimal descuentoGeneral,
                                    int usuarioId, int cajaSesionId, out decimal cambio, int? clienteId = null,
                                    decimal puntosACanjear = 0, Receta receta = null)
        {
            cambio = 0;
            if (lineas == null || lineas.Count == 0)
                throw new VentaException("No hay productos en el ticket.");

            // A prescription, when given, must name a doctor, whether or not any product needs
            // one.
            if (receta != null && string.IsNullOrWhiteSpace(receta.Medico))
                throw new VentaException("El nombre del médico es obligatorio.");

            // Validación previa: cantidades y existencias
            foreach (var l in lineas)
            {
                // Catalog lines are re-read from the repository to check they are active, whether
                // they need a prescription, and their stock. Lines with ProductoId ≤ 0 are checked
                // only for quantity.
                if (l.Cantidad <= 0) throw new VentaException($"La cantidad de '{l.Nombre}' debe ser mayor a cero.");
                if (l.ProductoId > 0)
                {
                    var prod = _productos.ObtenerPorId(l.ProductoId);
                    if (prod == null || !prod.Activo)
                        throw new VentaException($"El producto '{l.Nombre}' ya no existe o fue dado de baja.");
                    // Stock example: an Existencia of 2 against a Cantidad of 3 throws. Bulk
                    // ("granel") products skip the stock check.
                    if (prod.RequiereReceta && receta == null)
                        throw new VentaException($"Captura la receta requerida para '{prod.Nombre}' antes de cobrar.");
                    // El control de stock aplica solo a productos de inventario (no pesables)
                    if (!string.Equals(prod.Unidad, "granel", StringComparison.OrdinalIgnoreCase)
                        && prod.Existencia < l.Cantidad)
                        throw new VentaException($"Existencia insuficiente de '{prod.Nombre}'. Disponible: {prod.Existencia}.");
                }
            }

            // Puntos de lealtad: se canjean como descuento sobre la venta.
            decimal descuentoPuntos = 0;
            // Redemption is attempted only for a non-zero amount. A negative amount gets here and
            // is rejected further down.
            if (puntosACanjear != 0)
            {
                if (_puntos == null || !_puntos.Activo)
                    throw new VentaException("Los puntos de lealtad no están activos en esta farmacia.");
                if (!clienteId.HasValue || clienteId.Value <= 0)
                    throw new VentaException("Elige un cliente para canjear puntos.");
                // Rejects negative or fractional amounts, such as 2.5.
                if (puntosACanjear < 0 || puntosACanjear != Math.Truncate(puntosACanjear))
                    throw new VentaException("Los puntos a canjear deben ser un número entero mayor a cero.");
                if (puntosACanjear > _puntos.Saldo(clienteId.Value))
                    throw new VentaException("El cliente no tiene suficientes puntos para este canje.");
                // Point-to-money conversion is done by PuntosService.
                descuentoPuntos = _puntos.ValorEnPesos(puntosACanjear);
                // No se puede descontar más de lo que la venta vale
                var ventaSin = CalcularTotales(lineas, descuentoGeneral);
                // The check uses totals without points. For example, a subtotal of 100 with 20 of
                // discounts allows at most 80, so points worth 90 are refused. This call also
                // reapplies promotions to the lines.
                if (descuentoPuntos > Math.Max(0m, ventaSin.Subtotal - ventaSin.Descuento))
                    throw new VentaException("El valor de los puntos supera el importe descontable de la venta.");
            }

            // The points value joins the general discount, so it is prorated across taxed lines
            // like any general discount.
            var totals = CalcularTotales(lineas, descuentoGeneral + descuentoPuntos);

            // Validación de pagos
            decimal totalPagado = 0, aplicadoEnEfectivo = 0, cargoCredito = 0;
            // Non-positive amounts are ignored here and again when the payments are recorded. Card
            // and transfer count only toward totalPagado.
            foreach (var p in pagos)
            {
                if (p.Monto <= 0) continue;
                totalPagado += p.Monto;
                if (p.Metodo == Core.Enums.MetodoPago.Efectivo) aplicadoEnEfectivo += p.Monto;
                if (p.Metodo == Core.Enums.MetodoPago.Credito) cargoCredito += p.Monto;
            }
            // The 0.0001 tolerance absorbs decimal noise when comparing against the total, which
            // is rounded to cents.
            if (totalPagado + 0.0001m < totals.Total)
                throw new VentaException($"El pago ({totalPagado:N2}) es menor al total ({totals.Total:N2}).");

            // Solo el efectivo puede dar cambio: lo que no es efectivo no puede superar el total.
            decimal aplicablePorOtrosMetodos = totalPagado - aplicadoEnEfectivo;
            // Example with a total of 100: a card payment of 120 is rejected. Card 60 plus cash 50
            // is accepted and gives 10 of change.
            if (aplicablePorOtrosMetodos > totals.Total + 0.0001m)
                throw new VentaException($"Los pagos con tarjeta, transferencia o crédito ({aplicablePorOtrosMetodos:N2}) superan el total de la venta ({totals.Total:N2}).");

            if (cargoCredito > 0)
            {
                if (!clienteId.HasValue || clienteId.Value <= 0)
                    throw new VentaException("La venta a crédito requiere elegir un cliente.");
                if (_credito != null)
                {
                    // Any exception from the credit check is rethrown as a VentaException with the
                    // same message.
                    try { _credito.ValidarCargo(clienteId.Value, cargoCredito); }
                    catch (Exception ex) { throw new VentaException(ex.Message); }
                }
            }

            // Change is everything paid beyond the total, floored at zero.
            cambio = totalPagado - totals.Total;
            if (cambio < 0) cambio = 0;

            var venta = new Venta
            {
                UsuarioId = usuarioId,
                CajaSesionId = cajaSesionId,
                Subtotal = totals.Subtotal,
                Descuento = totals.Descuento,
                Impuesto = totals.Impuesto,
                Total = totals.Total,
                ClienteId = (clienteId.HasValue && clienteId.Value > 0) ? clienteId : null,
                PuntosCanjeados = puntosACanjear,
                DescuentoPuntos = descuentoPuntos,
                CargoCredito = cargoCredito,
                Receta = receta
            };

            // Each detail stores the manual and promotion discounts combined. AhorroPromocion is
            // the 2x1 discount for 2x1 lines. For a special price it is (normal − unit) ×
            // quantity: normal 50, promo 40 and quantity 3 give 30.
            foreach (var l in lineas)
            {
                venta.Detalles.Add(new DetalleVenta
                {
                    ProductoId = l.ProductoId,
                    LotesSeleccionados = l.LotesSeleccionados,
                    Descripcion = l.Nombre,
                    Cantidad = l.Cantidad,
                    PrecioUnitario = l.PrecioUnitario,
                    Descuento = l.Descuento + l.DescuentoPromocion,
                    PromocionId = l.PromocionId,
                    PromocionNombre = l.PromocionNombre,
                    PromocionTipo = l.PromocionTipo,
                    ParesPromocion = l.ParesPromocion,
                    AhorroPromocion = l.PromocionTipo == "dos_por_uno"
                        ? l.DescuentoPromocion
                        : (l.PromocionId.HasValue ? Math.Max(0m, (l.PrecioNormal - l.PrecioUnitario) * l.Cantidad) : 0m),
                    Subtotal = l.Importe
                });
            }

            // Non-cash payments are recorded as given.
            foreach (var p in pagos)
            {
                if (p.Monto <= 0) continue;
                if (p.Metodo == Core.Enums.MetodoPago.Efectivo) continue; // el efectivo se registra neto abajo
                venta.Pagos.Add(new PagoVenta { Metodo = MetodoTexto(p.Metodo), Monto = p.Monto });
            }
            // Lo pagado en exceso del total queda como cambio en efectivo.
            decimal entregadoEnEfectivo = aplicadoEnEfectivo - cambio;
            // Cash is recorded net of change. With a total of 100, card 60 and cash 50, the change
            // is 10 and cash is recorded as 40. Because non-cash payments cannot exceed the total,
            // the recorded payments add up to the total.
            if (entregadoEnEfectivo > 0)
                venta.Pagos.Add(new PagoVenta { Metodo = "efectivo", Monto = entregadoEnEfectivo });

            return _ventas.Registrar(venta);
        }

        /// <summary>Cancela una venta devolviendo el stock, con protección del crédito: si el
        /// cliente ya abonó y la cancelación dejaría su cuenta en negativo, no se permite.
        /// Usar en lugar del repositorio directamente para conservar esa regla.</summary>
        public void Cancelar(int ventaId, int usuarioId, string motivo, bool reintegrarStock)
        {
            // A blank reason is refused before the sale is read.
            if (string.IsNullOrWhiteSpace(motivo))
                throw new VentaException("El motivo de cancelación es obligatorio.");
            var venta = _ventas.ObtenerPorId(ventaId);
            // A missing sale or one without a client skips the credit rule and still goes to the
            // repository.
            if (venta?.ClienteId != null)
            {
                int cli = venta.ClienteId.Value;
                if (_credito != null)
                {
                    decimal cargoDeVenta = _credito.CargoDeVenta(ventaId);   // por el cargo a crédito de la venta, no por su total
                    // Example: a credit charge of 300 against a balance of 200 gives −100, below
                    // the half-cent tolerance, so cancelling is refused.
                    if (cargoDeVenta > 0 && _credito.Saldo(cli) - cargoDeVenta < -0.005m)
                        throw new VentaException("El cliente ya abonó a esta cuenta; cancelar dejaría el crédito en negativo. Reembolsa o ajusta el abono antes de cancelar la venta.");
                }
            }
            // The reason is stored trimmed.
            _ventas.Cancelar(ventaId, usuarioId, motivo.Trim(), reintegrarStock);
        }

        /// <summary>
        /// Cancela una venta y devuelve el resultado de la devolución.
        /// </summary>
        public DevolucionResultado CancelarConDevolucion(int ventaId, int usuarioId, string motivo,
                                                         bool reintegrarStock, CajaSesion cajaActual)
        {
            if (string.IsNullOrWhiteSpace(motivo))
                throw new VentaException("El motivo de cancelación es obligatorio.");
            // No credit balance check is made on this path. The session id is null when no cash
            // session is given.
            return _ventas.CancelarConDevolucion(ventaId, usuarioId, motivo.Trim(), reintegrarStock,
                                                 cajaActual?.Id);
        }

        public Venta ObtenerPorId(int id) => _ventas.ObtenerPorId(id);

        public List<VentaResumen> ListarTickets(DateTime desde, DateTime hasta)
            => _ventas.ListarTickets(desde.Date, hasta.Date.AddDays(1).AddSeconds(-1));

        /// <summary>
        /// Ventas (tickets) de un cliente.
        /// </summary>
        public List<VentaResumen> VentasDeCliente(int clienteId) => _ventas.ListarPorCliente(clienteId);

        /// <summary>
        /// Productos que el cliente ha comprado.
        /// </summary>
        public List<HistorialProducto> ProductosDeCliente(int clienteId) => _ventas.ProductosCliente(clienteId);

        public TicketData ConstruirTicket(Venta venta, string cajeroNombre, decimal recibido, decimal cambio)
        {
            // Missing configuration texts default to empty. The raster logo key depends on the
            // ticket width: 58 selects the 58 key, and any other width selects the 80 key.
            var ticket = new TicketData
            {
                NegocioNombre = _config.NegocioNombre,
                LogoPng = _config.Get("negocio.logo_png", ""),
                LogoRaster = _config.Get(_config.TicketAncho == 58 ? "negocio.logo_raster58" : "negocio.logo_raster80", ""),
                Sucursal = _config.Get("negocio.sucursal", ""),
                Direccion = _config.Get("negocio.direccion", ""),
                Telefono = _config.Get("negocio.telefono", ""),
                Rfc = _config.Get("negocio.rfc", ""),
                Mensaje = _config.Get("ticket.mensaje", ""),
                Folio = venta.Folio,
                Fecha = venta.Fecha,
                Cajero = cajeroNombre,
                Subtotal = venta.Subtotal,
                Descuento = venta.Descuento,
                DescuentoPuntos = venta.DescuentoPuntos,
                PuntosCanjeados = venta.PuntosCanjeados,
                PuntosGenerados = venta.PuntosGenerados,
                Impuesto = venta.Impuesto,
                Total = venta.Total,
                Recibido = recibido,
                Cambio = cambio,
                MonedaSimbolo = _config.MonedaSimbolo,
                AnchoMm = _config.TicketAncho,
                MostrarLotesCaducidad = _config.TicketMostrarLotesCaducidad,
                AbrirCajon = _config.AbrirCajon && venta.Pagos.Exists(p => p.Metodo == "efectivo")
            };

            foreach (var d in venta.Detalles)
            {
                var linea = new TicketLinea
                {
                    Nombre = d.Descripcion,
                    Cantidad = d.Cantidad,
                    PrecioUnitario = d.PrecioUnitario,
                    Importe = d.Subtotal
                };
                // Lots are listed only when enabled and only for catalog products.
                if (ticket.MostrarLotesCaducidad && d.ProductoId > 0)
                {
                    decimal conLote = 0m;
                    foreach (var vl in d.Lotes)
                    {
                        linea.Lotes.Add(new TicketLote
                        {
                            CodigoLote = vl.CodigoLote,
                            FechaCaducidad = vl.FechaCaducidad,
                            Cantidad = vl.Cantidad
                        });
                        conLote += vl.Cantidad;
                    }
                    // Units not covered by a lot, floored at zero. For example, a quantity of 5
                    // with lots totalling 3 leaves 2.
                    linea.CantidadSinLote = Math.Max(0m, d.Cantidad - conLote);
                }
                ticket.Lineas.Add(linea);
            }
            foreach (var p in venta.Pagos)
            {
                // Payments are copied as stored, so cash appears net of change.
                ticket.Pagos.Add(new TicketPago { Metodo = p.Metodo, Monto = p.Monto });
            }
            return ticket;
        }

        public void ImprimirTicket(TicketData ticket)
        {
            // The printer name comes from configuration.
            _printer.Imprimir(ticket, _config.TicketImpresora);
        }

        /// <summary>Vista previa del ticket como texto.</summary>
        public string VistaPreviaTicket(TicketData ticket) => _printer.VistaPreviaTexto(ticket);

        /// <summary>
        /// Tarjeta, Transferencia and Credito get their own text. Efectivo, and any other value,
        /// maps to "efectivo", which ConstruirTicket's drawer check relies on.
        /// </summary>
        private static string MetodoTexto(Core.Enums.MetodoPago m) => m switch
        {
            Core.Enums.MetodoPago.Tarjeta => "tarjeta",
            Core.Enums.MetodoPago.Transferencia => "transferencia",
            Core.Enums.MetodoPago.Credito => "credito",
            _ => "efectivo",
        };
    }
}
