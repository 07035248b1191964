/*
 * Records point-of-sale sales in SQLite through Dapper, reverses them on cancellation, and builds
 * listings, invoicing data and sales reports. Registrar writes a sale with its lines, payments,
 * loyalty points, credit charge, prescription, stock change and lot deductions in one transaction.
 * CancelarInterno undoes those effects in another single transaction. Each public method opens its
 * own connection, and the write paths pass that connection and transaction to private static
 * helpers so that all writes of one operation commit together. Lot tracking links both paths:
 * Registrar writes venta_lotes rows through DescontarLotesFefo or DescontarSeleccion,
 * CargarLotesVendidos reads them back onto lines, and ReingresarLotes uses them to return units.
 * The report queries share two SQL fragments that spread a sale's general discount over its lines.
 */
using Dapper;
using ZenviRel.Core.Dtos;
using Microsoft.Data.Sqlite;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZenviRel.Data.Repositories
{
    /// <summary>
    /// Each public method opens a connection with Open() and disposes it through using before
    /// returning.
    /// </summary>
    public class VentaRepository : RepositoryBase, IVentaRepository
    {
        /// <summary>
        /// Subquery joined as aj, with one row per sale: neto_lineas is the sum of line subtotals
        /// and descuento_lineas is the sum of line discounts. The host query must alias
        /// detalle_ventas as dv. The fragment is placed right before WHERE, so its trailing space
        /// is needed.
        /// </summary>
        private const string AjusteVentaJoin = "JOIN (SELECT venta_id, SUM(CAST(subtotal AS REAL)) AS neto_lineas, SUM(CAST(descuento AS REAL)) AS descuento_lineas FROM detalle_ventas GROUP BY venta_id) aj ON aj.venta_id = dv.venta_id ";
        /// <summary>
        /// The part of the sale-level discount that falls on line dv. It takes v.descuento minus
        /// the line discounts, floors that at 0, caps it at neto_lineas, and splits it by line
        /// subtotal, with negative subtotals counting as 0. Example: v.descuento 30, line discounts
        /// 10, and subtotals 60 and 40 leave 20 to spread, so the lines get 12 and 8. The host
        /// query needs both v and the aj join.
        /// </summary>
        private const string DescuentoGeneralLineaSql = "(CASE WHEN aj.neto_lineas > 0 THEN MIN(aj.neto_lineas, MAX(0, CAST(v.descuento AS REAL) - aj.descuento_lineas)) * MAX(0, CAST(dv.subtotal AS REAL)) / aj.neto_lineas ELSE 0 END)";
        /// <summary>
        /// Indexed by SQLite strftime('%w') values, where 0 is Sunday, so the order must stay
        /// Sunday first.
        /// </summary>
        private static readonly string[] NombresDia = { "Domingo", "Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado" };

        public VentaRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Validates and writes the whole sale inside one transaction, then sets Id, Folio, Fecha,
        /// Estado and LotesRegistrados on the passed object and returns it. An exception leaves the
        /// transaction uncommitted, so no row, folio increment, stock change or points entry
        /// persists. The object may still carry PuntosGenerados, the client name and RFC, and
        /// detail ids that were set before the failure.
        /// </summary>
        public Venta Registrar(Venta venta)
        {
            // Checked before any connection opens: a prescription without a doctor name is
            // rejected outright.
            if (venta.Receta != null && string.IsNullOrWhiteSpace(venta.Receta.Medico)) throw new ArgumentException("El nombre del médico es obligatorio.");
            using var c = Open();
            using var tx = c.BeginTransaction();
            var ahora = DateTime.Now;
            int recetaId = 0;
            // The cash session must exist, belong to this user and still be open. It is read
            // inside the transaction, so a session closed after the checkout screen loaded stops
            // the charge.
            if (c.ExecuteScalar<int>(
            "SELECT COUNT(1) FROM caja_sesiones WHERE id = @CajaSesionId " +
            "AND usuario_id = @UsuarioId AND estado = 'abierta'",
            new { venta.CajaSesionId, venta.UsuarioId }, tx) != 1)
                throw new InvalidOperationException("La caja ya no está abierta o no " +
                    "pertenece al usuario actual. Abra su caja antes de cobrar.");

            // Validar canje de puntos (revalidado adentro de la transacción): el
            // programa debe estar activo, el cliente existir, los puntos enteros,
            // el descuento calculado igual que en el cobro y el saldo suficiente.
            if (venta.PuntosCanjeados < 0 || venta.DescuentoPuntos < 0)
                throw new InvalidOperationException("Los puntos a canjear no son válidos.");
            // The program counts as active only when the stored value is exactly "1". A missing
            // key reads as null and turns it off.
            bool puntosActivos = c.ExecuteScalar<string>(
            "SELECT valor FROM configuracion WHERE clave = 'puntos.activo'", transaction: tx) == "1";
            if (venta.PuntosCanjeados > 0)
            {
                if (!puntosActivos) throw new InvalidOperationException("El programa de puntos está desactivado.");
                if (venta.ClienteId == null || venta.ClienteId.Value <= 0)
                    throw new InvalidOperationException("Elige un cliente para canjear puntos.");
                // Only whole points can be redeemed: 12.5 fails and 12.0 passes.
                if (venta.PuntosCanjeados != decimal.Truncate(venta.PuntosCanjeados))
                    throw new InvalidOperationException("Sólo se pueden canjear puntos enteros.");
                decimal valorPunto = ConfigDecimal(c, tx, "puntos.valor_punto", 1m);
                // The discount is recomputed with the current point value. With 150 points at 0.5
                // each, DescuentoPuntos must be exactly 75.00. It also may not exceed the sale's
                // Descuento, which includes it. A point value of 0 or less is refused as well.
                decimal descEsperado = Math.Round(venta.PuntosCanjeados * valorPunto, 2);
                if (valorPunto <= 0 || venta.DescuentoPuntos != descEsperado || venta.DescuentoPuntos > venta.Descuento)
                    throw new InvalidOperationException("Cambió el valor de los puntos; revisa el cobro e inténtalo de nuevo.");
                // The redemption may not exceed the balance returned for the client through this
                // same connection and transaction.
                if (venta.PuntosCanjeados > PuntosRepository.SaldoEnTransaccion(c, tx, venta.ClienteId.Value))
                    throw new InvalidOperationException("El cliente ya no tiene suficientes puntos; revisa su saldo.");
            }
            else if (venta.DescuentoPuntos != 0)
            {
                // A points discount with no redeemed points is refused, so DescuentoPuntos can't
                // lower a sale on its own.
                throw new InvalidOperationException("El descuento de puntos no corresponde a un canje.");
            }
            // Puntos a generar: sólo con cliente, programa activo y bono configurado.
            venta.PuntosGenerados = 0;
            // Points are earned on the final Total, one for each acumula amount, rounded down. A
            // Total of 257.80 with the default 10 earns 25 points. A setting of 0 or less earns
            // nothing, and a sale that redeems points can still earn them.
            if (puntosActivos && venta.ClienteId != null && venta.ClienteId.Value > 0 && venta.Total > 0)
            {
                decimal acumula = ConfigDecimal(c, tx, "puntos.acumula_por_peso", 10);
                if (acumula > 0) venta.PuntosGenerados = Math.Floor(venta.Total / acumula);
            }

            // Tomar el siguiente folio y actualizar el consecutivo.
            string prefijo = c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave = 'folio.prefijo'", transaction: tx) ?? "V";
            // A missing or non-numeric counter falls back to 1. The read and the increment happen
            // in the same transaction, so the folio and the counter change commit together.
            int consecutivo = int.TryParse(c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave = 'folio.consecutivo'", transaction: tx) ?? "1", NumberStyles.Integer, CultureInfo.InvariantCulture, out var actual) ? actual : 1;
            // The counter is zero-padded to six digits: prefix V and counter 42 give V000042, and
            // 43 is stored for the next sale. Counters longer than six digits are written in full.
            var folio = prefijo + consecutivo.ToString("D6", CultureInfo.InvariantCulture);
            c.Execute("UPDATE configuracion SET valor = @v WHERE clave = 'folio.consecutivo'",
                new { v = (consecutivo + 1).ToString(CultureInfo.InvariantCulture) }, tx);

            // lotes_registrados is always 1 for sales written here. ReingresarLotes reads this
            // flag to tell these sales apart from ones without a venta_lotes trail.
            const string insVenta = "INSERT INTO ventas (folio, fecha, usuario_id, caja_sesion_id, subtotal, descuento, impuesto, total, estado, cliente_id, puntos_canjeados, descuento_puntos, puntos_generados, lotes_registrados) VALUES (@folio, @ahora, @UsuarioId, @CajaSesionId, @Subtotal, @Descuento, @Impuesto, @Total, 'completada', @ClienteId, @PuntosCanjeados, @DescuentoPuntos, @PuntosGenerados, 1); SELECT last_insert_rowid();";
            var ventaId = c.ExecuteScalar<int>(insVenta, new
            {
                folio,
                ahora,
                venta.UsuarioId,
                venta.CajaSesionId,
                venta.Subtotal,
                venta.Descuento,
                venta.Impuesto,
                venta.Total,
                venta.ClienteId,
                venta.PuntosCanjeados,
                venta.DescuentoPuntos,
                venta.PuntosGenerados
            }, tx);

            // The redemption row stores the points and their peso value, and the earning row
            // stores '0' pesos. Both carry the sale id, which ValidarReversion later sums by.
            if (venta.PuntosCanjeados > 0)
                c.Execute("INSERT INTO cliente_puntos (cliente_id, venta_id, tipo, puntos, valor_pesos, usuario_id, fecha) VALUES (@clienteId, @ventaId, 'canje', @puntos, @valor, @usuarioId, @fecha)",
                    new { clienteId = venta.ClienteId!.Value, ventaId, puntos = venta.PuntosCanjeados, valor = venta.DescuentoPuntos, usuarioId = venta.UsuarioId, fecha = ahora }, tx);
            if (venta.PuntosGenerados > 0)
                c.Execute("INSERT INTO cliente_puntos (cliente_id, venta_id, tipo, puntos, valor_pesos, usuario_id, fecha) VALUES (@clienteId, @ventaId, 'acumula', @puntos, '0', @usuarioId, @fecha)",
                    new { clienteId = venta.ClienteId!.Value, ventaId, puntos = venta.PuntosGenerados, usuarioId = venta.UsuarioId, fecha = ahora }, tx);
            // Conserva el nombre y el RFC del cliente como aparecen en la nota.
            if (venta.ClienteId.HasValue && venta.ClienteId.Value > 0)
            {
                // Copies the client's current name and RFC onto the sale, so later edits to the
                // client don't change the note. A client id that no longer exists aborts the sale.
                var cliNota = c.QuerySingleOrDefault<Cliente>(
                    "SELECT nombre,rfc FROM clientes WHERE id=@id", new { id = venta.ClienteId.Value }, tx);
                if (cliNota == null) throw new InvalidOperationException("El cliente ya no está disponible.");
                venta.ClienteNombre = cliNota.Nombre;
                venta.ClienteRfc = cliNota.Rfc;
                c.Execute("UPDATE ventas SET cliente_nombre_nota=@Nombre,cliente_rfc_nota=@Rfc WHERE id=@ventaId",
                    new { cliNota.Nombre, cliNota.Rfc, ventaId }, tx);
            }
            // For each line, the code inserts the detail, then for inventory products checks the
            // product, lowers existencia, logs a movement and deducts lots. Stock is read fresh
            // for each line, so a second line of the same product sees the first line's deduction.
            foreach (var d in venta.Detalles)
            {
                // Lines with ProductoId 0 or less are free-text concepts and store a NULL product.
                object? productoId = d.ProductoId > 0 ? d.ProductoId : null;
                c.Execute(
                    "INSERT INTO detalle_ventas (venta_id, producto_id, descripcion, cantidad, precio_unitario, descuento, subtotal, promocion_id, promocion_nombre, promocion_tipo, pares_promocion, ahorro_promocion) VALUES (@ventaId, @productoId, @Descripcion, @Cantidad, @PrecioUnitario, @Descuento, @Subtotal, @PromocionId, @PromocionNombre, @PromocionTipo, @ParesPromocion, @AhorroPromocion)",
                    new
                    {
                        ventaId,
                        productoId,
                        d.Descripcion,
                        d.Cantidad,
                        d.PrecioUnitario,
                        d.Descuento,
                        d.Subtotal,
                        d.PromocionId,
                        d.PromocionNombre,
                        d.PromocionTipo,
                        d.ParesPromocion,
                        d.AhorroPromocion
                    }, tx);
                // The new detail id is needed before lot deduction, because venta_lotes rows link
                // to it through detalle_venta_id.
                d.Id = c.ExecuteScalar<int>("SELECT last_insert_rowid()", transaction: tx);
                // Concept lines skip every stock step, and a lot selection on one is refused.
                if (d.ProductoId <= 0) { if (d.LotesSeleccionados != null) throw new InvalidOperationException("Un concepto sin inventario no puede tener lotes."); continue; }

                // Only active products qualify, so a product that is inactive or gone aborts the
                // sale.
                var prod = c.QueryFirstOrDefault(
                    "SELECT existencia AS existencia, unidad AS unidad, requiere_receta AS requiere_receta FROM productos WHERE id = @id AND activo = 1",
                    new { id = d.ProductoId }, tx);
                if (prod == null) throw new InvalidOperationException("Uno de los productos ya no existe.");
                // A product flagged as needing a prescription requires venta.Receta to be present.
                if (Convert.ToInt32(prod.requiere_receta) != 0 && venta.Receta == null)
                    throw new InvalidOperationException("Captura la receta requerida para '" + d.Descripcion + "' antes de cobrar.");
                decimal existencia = Convert.ToDecimal(prod.existencia, CultureInfo.InvariantCulture);
                // Products sold by granel skip the shortage check, so their existencia can drop
                // below zero. Other products need existencia of at least the line quantity.
                if (!string.Equals(Convert.ToString(prod.unidad), "granel", StringComparison.OrdinalIgnoreCase) && existencia < d.Cantidad)
                    throw new InvalidOperationException("Existencia insuficiente de '" + d.Descripcion + "' durante el registro de la venta.");

                var nueva = existencia - d.Cantidad;
                c.Execute("UPDATE productos SET existencia = @nueva, fecha_modificacion = @ahora WHERE id = @id",
                    new { nueva, ahora, id = d.ProductoId }, tx);
                // The movement stores the quantity as negative, along with the resulting
                // existencia and the folio as reference.
                c.Execute(
                    "INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha) VALUES (@id, 'venta', @cantidad, @nueva, 'Venta', @folio, @usuarioId, @ahora)",
                new
                {
                    id = d.ProductoId,
                    cantidad = -d.Cantidad,
                    nueva,
                    folio,
                    usuarioId = venta.UsuarioId,
                    ahora
                }, tx);

                // With no explicit selection, lots are deducted automatically in FEFO order.
                // Otherwise the cashier's chosen lots are checked and taken. Both paths receive
                // the existencia from before this line so they can measure stock that sits outside
                // lots.
                if (d.LotesSeleccionados == null) DescontarLotesFefo(c, tx, ventaId, d.ProductoId, d.Cantidad, existencia, d.Id);
                else DescontarSeleccion(c, tx, ventaId, d, existencia);
            }

            // Payments are stored as given, and their sum is not compared with Total here.
            foreach (var p in venta.Pagos)
                c.Execute("INSERT INTO pagos_venta (venta_id, metodo, monto) VALUES (@ventaId, @Metodo, @Monto)",
                    new { ventaId, p.Metodo, p.Monto }, tx);

            // One cash movement for the full Total of the sale, tagged with the folio.
            c.Execute(
                "INSERT INTO movimientos_caja (caja_sesion_id, tipo, monto, motivo, usuario_id, fecha) VALUES (@CajaSesionId, 'venta', @Total, @motivo, @UsuarioId, @ahora)",
                new { venta.CajaSesionId, venta.Total, motivo = "Venta " + folio, venta.UsuarioId, ahora }, tx);
            if (venta.CargoCredito > 0)
            {
                if (venta.ClienteId == null || venta.ClienteId.Value <= 0)
                    throw new InvalidOperationException("La venta a crédito requiere un cliente.");
                var cli = c.QueryFirstOrDefault("SELECT CAST(limite_credito AS REAL) AS limite FROM clientes WHERE id = @id AND activo = 1",
                    new { id = venta.ClienteId.Value }, tx);
                if (cli == null) throw new InvalidOperationException("El cliente no existe o está inactivo.");
                decimal limite = Convert.ToDecimal(cli.limite);
                // The balance is the sum of charges minus every other kind of row for the client.
                decimal saldo = c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(CASE WHEN tipo = 'cargo' THEN CAST(monto AS REAL) ELSE -CAST(monto AS REAL) END), 0) FROM cliente_creditos WHERE cliente_id = @id", new { id = venta.ClienteId.Value }, tx);
                // A limit of 0 means no limit. Otherwise the code allows half a centavo of
                // tolerance: limit 1000, balance 950 and charge 50.004 give 1000.004, which
                // passes.
                if (limite > 0 && saldo + venta.CargoCredito > limite + 0.005m) throw new InvalidOperationException("Se rebasa el límite de crédito del cliente.");
                int insertadoCargo = c.Execute("INSERT INTO cliente_creditos (cliente_id, venta_id, tipo, monto, fecha, usuario_id, nota) VALUES (@clienteId, @ventaId, 'cargo', @monto, @fecha, @usuarioId, NULL)",
                    new { clienteId = venta.ClienteId.Value, ventaId, monto = venta.CargoCredito, fecha = ahora.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), usuarioId = venta.UsuarioId }, tx);
                // Any insert count other than 1 aborts the whole sale.
                if (insertadoCargo != 1) throw new InvalidOperationException("No se pudo registrar el cargo a crédito del cliente.");
            }
            if (venta.Receta != null)
            {
                var recetaNueva = venta.Receta;
                // An unset (default) prescription date is replaced by the sale time.
                recetaId = c.ExecuteScalar<int>(
                    "INSERT INTO recetas (venta_id, medico, cedula, paciente, diagnostico, imagen_path, fecha) VALUES (@ventaId, @Medico, @Cedula, @Paciente, @Diagnostico, @ImagenPath, @fecha); SELECT last_insert_rowid();",
          new
          {
              ventaId,
              recetaNueva.Medico,
              recetaNueva.Cedula,
              recetaNueva.Paciente,
              recetaNueva.Diagnostico,
              recetaNueva.ImagenPath,
              fecha = recetaNueva.Fecha == default ? ahora : recetaNueva.Fecha
          }, tx);
            }

            // Attaches the lot rows written above to each detail's Lotes, reading them through the
            // open transaction before the commit.
            CargarLotesVendidos(c, tx, ventaId, venta.Detalles);
            tx.Commit();
            // These fields are set only after Commit succeeds, so a failed sale never gets an id
            // or a folio.
            if (venta.Receta != null)
            {
                venta.Receta.Id = recetaId;
                venta.Receta.VentaId = ventaId;
            }
            venta.Id = ventaId;
            venta.Folio = folio;
            venta.Fecha = ahora;
            venta.Estado = "completada";
            venta.LotesRegistrados = true;
            return venta;
        }

        /// <summary>
        /// Loads the header with the cashier name, the lines in insert order, the payments and the
        /// sold lots, or returns null for an unknown id. Client name and RFC come from the snapshot
        /// columns rather than the live client row. The inner join on usuarios also returns null
        /// for a sale whose user row is gone.
        /// </summary>
        public Venta? ObtenerPorId(int id)
        {
            using var c = Open();
            var venta = c.QueryFirstOrDefault<Venta>(
                "SELECT v.id, v.folio, v.fecha, v.usuario_id, v.caja_sesion_id, v.subtotal, v.descuento, v.impuesto, v.total, v.estado, v.motivo_cancelacion, v.usuario_cancela_id, v.cliente_id, v.lotes_registrados, v.cliente_nombre_nota AS ClienteNombre, v.cliente_rfc_nota AS ClienteRfc, v.puntos_canjeados, v.descuento_puntos, v.puntos_generados, u.nombre AS UsuarioNombre FROM ventas v JOIN usuarios u ON u.id = v.usuario_id WHERE v.id = @id",
                new { id });
            if (venta is null) return null;

            venta.Detalles = c.Query<DetalleVenta>(
                "SELECT id, venta_id, producto_id, descripcion, cantidad, precio_unitario, descuento, subtotal, promocion_id, promocion_nombre, promocion_tipo, pares_promocion, ahorro_promocion FROM detalle_ventas WHERE venta_id = @id ORDER BY id",
                new { id }).AsList();

            venta.Pagos = c.Query<PagoVenta>(
                "SELECT id, venta_id, metodo, monto FROM pagos_venta WHERE venta_id = @id",
                new { id }).AsList();
            // No transaction is passed here, so only committed data is read.
            CargarLotesVendidos(c, null, id, venta.Detalles);
            return venta;
        }
        /// <summary>
        /// Attaches sold lot records to detail lines. Rows tied to a detail id go straight to that
        /// line. Rows without one are queued per product in insert order and handed out, in detail
        /// order, to lines of that product that received no direct rows.
        /// </summary>
        private static void CargarLotesVendidos(System.Data.IDbConnection c, System.Data.IDbTransaction? tx, int ventaId, IList<DetalleVenta> detalles)
        {
            var porProducto = new Dictionary<int, System.Collections.Generic.Queue<VentaLote>>();
            // Rows with a detail id show the lot code and expiry frozen at sale time. Rows without
            // one take them from the current lots table and come back empty when that lot is gone.
            foreach (var lote in c.Query<VentaLote>("SELECT vl.detalle_venta_id AS DetalleVentaId, vl.producto_id AS ProductoId, vl.lote_id AS LoteId, CASE WHEN vl.detalle_venta_id IS NULL THEN l.codigo_lote ELSE vl.codigo_lote_venta END AS CodigoLote, CASE WHEN vl.detalle_venta_id IS NULL THEN l.fecha_caducidad ELSE vl.caducidad_venta END AS FechaCaducidad, vl.cantidad FROM venta_lotes vl LEFT JOIN lotes l ON l.id = vl.lote_id WHERE vl.venta_id = @ventaId ORDER BY vl.id", new { ventaId }, tx))
            {
                // Una venta antigua puede tener lotes seleccionados para una línea
                // y automáticos para otra línea del mismo producto; la columna en
                // el detalle identifica exactamente ese vínculo ya persistido.
                if (lote.DetalleVentaId != null)
                {
                    var linea = System.Linq.Enumerable.FirstOrDefault(detalles, x => x.Id == lote.DetalleVentaId.Value);
                    // A detail id that matches none of the given lines is dropped.
                    if (linea != null) linea.Lotes.Add(lote);
                    continue;
                }
                if (!porProducto.TryGetValue(lote.ProductoId, out var cola)) porProducto[lote.ProductoId] = cola = new System.Collections.Generic.Queue<VentaLote>();
                cola.Enqueue(lote);
            }
            // Compatibilidad: una venta antigua sin desglose por línea muestra su FEFO persistido.
            foreach (var d in detalles)
            {
                if (d.Lotes.Count > 0 || !porProducto.TryGetValue(d.ProductoId, out var cola)) continue;
                var falta = d.Cantidad;
                // Example: lines of 3 and 4 units of one product, with queued rows for lot A (5
                // units) and lot B (2 units). The first line takes 3 from A. The second takes A's
                // remaining 2 and 2 from B. A line can end up short when the queue runs out.
                while (falta > 0 && cola.Count > 0)
                {
                    var reg = cola.Peek();
                    var usar = Math.Min(falta, reg.Cantidad);
                    if (usar > 0) d.Lotes.Add(new VentaLote { ProductoId = reg.ProductoId, LoteId = reg.LoteId, CodigoLote = reg.CodigoLote, FechaCaducidad = reg.FechaCaducidad, Cantidad = usar });
                    // The queued record's quantity is reduced in place, so the next line picks up
                    // where this one stopped. A record that is fully used leaves the queue.
                    falta -= usar; reg.Cantidad -= usar;
                    if (reg.Cantidad <= 0) cola.Dequeue();
                }
            }
        }

        // Cancela una venta, la marca como cancelada y, si se elige, repone stock
        // (con movimientos de entrada en el inventario).
        public void Cancelar(int ventaId, int usuarioId, string motivo, bool reintegrarStock)
            => CancelarInterno(ventaId, usuarioId, motivo, reintegrarStock, false, null);

        /// <summary>
        /// Works like Cancelar, but also returns refunded amounts per payment method and ties any
        /// cash refund to an open cash session.
        /// </summary>
        public DevolucionResultado CancelarConDevolucion(int ventaId, int usuarioId, string motivo, bool reintegrarStock, int? cajaSesionActualId)
            => CancelarInterno(ventaId, usuarioId, motivo, reintegrarStock, true, cajaSesionActualId);

        /// <summary>
        /// The sale is marked cancelled first. Then the checks run, points are reverted, payments
        /// are summed, the cash refund is recorded, stock and lots are returned and credit rows are
        /// deleted, all before one Commit. Any exception leaves everything uncommitted, including
        /// the status change.
        /// </summary>
        private DevolucionResultado CancelarInterno(int ventaId, int usuarioId, string motivo, bool reintegrarStock, bool devolverPago, int? cajaSesionActualId)
        {
            if (string.IsNullOrWhiteSpace(motivo)) throw new ArgumentException("El motivo de cancelación es obligatorio.");
            using var c = Open();
            using var tx = c.BeginTransaction();
            var ahora = DateTime.Now;

            // Marca la venta en una sola operación atómica: dos cancelaciones concurrentes
            // no pueden reingresar inventario dos veces.
            int afectadas = c.Execute(
                "UPDATE ventas SET estado = 'cancelada', motivo_cancelacion = @motivo, usuario_cancela_id = @usuarioId WHERE id = @ventaId AND estado = 'completada'",
                new { motivo, usuarioId, ventaId }, tx);
            // Zero rows means the id is unknown or the sale is no longer in the completada state.
            if (afectadas == 0) { tx.Rollback(); throw new InvalidOperationException("La venta no existe o ya estaba cancelada."); }
            // Runs before points and credit rows are removed, so the balances it reads still
            // include this sale's entries.
            ValidarReversion(c, tx, ventaId);
            PuntosRepository.RevertirVentaEnTransaccion(c, tx, ventaId);
            var resultado = new DevolucionResultado();
            // Methods other than the four known names are ignored. The totals are computed even
            // for plain Cancelar, whose caller discards them.
            var pagos = c.Query<PagoVenta>("SELECT metodo, monto FROM pagos_venta WHERE venta_id = @ventaId", new { ventaId }, tx);
            foreach (var p in pagos)
            {
                switch (p.Metodo)
                {
                    case "efectivo": resultado.Efectivo += p.Monto; break;
                    case "tarjeta": resultado.Tarjeta += p.Monto; break;
                    case "transferencia": resultado.Transferencia += p.Monto; break;
                    case "credito": resultado.Credito += p.Monto; break;
                }
            }
            // A cash session is needed only when a refund was requested and part of the sale was
            // paid in cash.
            if (devolverPago && resultado.Efectivo > 0)
            {
                // Lanza si no hay caja abierta del cajero: no se cancela una
                // venta con efectivo sin dejar salida en una caja registrada.
                var caja = CajaRepository.ExigirAbierta(c, tx, cajaSesionActualId, usuarioId);
                // The refunding session is always stored on the sale. A salida movement is added,
                // and SalidaCajaRegistrada set, only when that session differs from the one that
                // took the sale.
                int cajaOriginalId = c.ExecuteScalar<int>("SELECT caja_sesion_id FROM ventas WHERE id = @ventaId",
                    new { ventaId }, tx);
                c.Execute("UPDATE ventas SET caja_devolucion_id = @Id WHERE id = @ventaId",
                    new { caja.Id, ventaId }, tx);
                if (cajaOriginalId != caja.Id)
                {
                    var folioVenta = c.ExecuteScalar<string>(
                        "SELECT folio FROM ventas WHERE id = @ventaId", new { ventaId }, tx);
                    CajaRepository.InsertarMovimiento(c, tx, new MovimientoCaja
                    {
                        CajaSesionId = caja.Id,
                        Tipo = "salida",
                        Monto = resultado.Efectivo,
                        Motivo = "Devolución " + folioVenta,
                        UsuarioId = usuarioId,
                        Fecha = ahora
                    });
                    resultado.SalidaCajaRegistrada = true;
                }
            }

            // Reingreso de mercancía: en una transacción, agrupando por producto (un mismo ID
            // puede aparecer en varias líneas de detalle) y registrando cada movimiento de inventario.
            if (reintegrarStock)
            {
                // Example: two lines of product 7 with 2 and 3 units become one entry of 5.
                // Existencia, the movement and the lot return are then handled once per product.
                var agrupado = new Dictionary<int, decimal>();
                var lineas = c.Query<DetalleVenta>("SELECT producto_id, cantidad FROM detalle_ventas WHERE venta_id = @ventaId", new { ventaId }, tx);
                foreach (var d in lineas)
                {
                    agrupado.TryGetValue(d.ProductoId, out var acc);
                    agrupado[d.ProductoId] = acc + d.Cantidad;
                }
                foreach (var par in agrupado)
                {
                    var d = new DetalleVenta { ProductoId = par.Key, Cantidad = par.Value };
                    // Concept lines come back with a product id of 0 or less and are skipped.
                    if (d.ProductoId <= 0) continue;
                    // Existencia is read fresh inside the transaction and increased by the grouped
                    // quantity.
                    var existencia = c.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id = @id", new { id = d.ProductoId }, tx);
                    var nueva = existencia + d.Cantidad;
                    c.Execute("UPDATE productos SET existencia = @nueva, fecha_modificacion = @ahora WHERE id = @id",
                        new { nueva, ahora, id = d.ProductoId }, tx);
                    // The movement reference uses the numeric sale id, not the folio.
                    c.Execute(
                        "INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha) VALUES (@id, 'entrada', @cantidad, @nueva, 'Cancelación de venta', @ref, @usuarioId, @ahora)",
                    new { id = d.ProductoId, cantidad = d.Cantidad, nueva, @ref = "Cancela venta " + ventaId, usuarioId, ahora }, tx);
                    // Called once per product and returns every venta_lotes row of that product
                    // for this sale.
                    ReingresarLotes(c, tx, ventaId, d.ProductoId);
                }
            }

            // Removes every credit row linked to the sale. ValidarReversion has already refused
            // the cancellation if the client had paid against it.
            c.Execute("DELETE FROM cliente_creditos WHERE venta_id = @ventaId", new { ventaId }, tx);
            tx.Commit();
            return resultado;
        }


        /// <summary>
        /// Reads a configuration value as an invariant-culture decimal. Returns defecto when the
        /// key is missing or the text is not a number.
        /// </summary>
        private static decimal ConfigDecimal(System.Data.IDbConnection c, System.Data.IDbTransaction tx, string clave, decimal defecto)
        {
            var raw = c.ExecuteScalar<string>(
                "SELECT valor FROM configuracion WHERE clave = @clave", new { clave }, tx);
            return decimal.TryParse(raw, NumberStyles.Number,
                CultureInfo.InvariantCulture, out var v) ? v : defecto;
        }

        /// <summary>
        /// Lists every state, cancelled sales included, newest id first. BETWEEN includes both
        /// ends.
        /// </summary>
        public List<VentaResumen> ListarTickets(DateTime desde, DateTime hasta)
        {
            using var c = Open();
            return c.Query<VentaResumen>(
                "SELECT v.id, v.folio, v.fecha, u.nombre AS UsuarioNombre, CAST(v.total AS REAL) AS Total, CAST(v.descuento AS REAL) AS Descuento, v.estado FROM ventas v JOIN usuarios u ON u.id = v.usuario_id WHERE v.fecha BETWEEN @desde AND @hasta ORDER BY v.id DESC",
                new { desde, hasta }).AsList();
        }

        /// <summary>
        /// The LEFT JOIN keeps a sale whose cashier row is missing, with a null UsuarioNombre.
        /// </summary>
        public List<VentaResumen> ListarPorCliente(int clienteId)
        {
            using var c = Open();
            return c.Query<VentaResumen>(
                "SELECT v.id, v.folio, v.fecha, u.nombre AS UsuarioNombre, CAST(v.total AS REAL) AS Total, CAST(v.descuento AS REAL) AS Descuento, v.estado FROM ventas v LEFT JOIN usuarios u ON u.id = v.usuario_id WHERE v.cliente_id = @clienteId ORDER BY v.id DESC",
                new { clienteId }).AsList();
        }

        /// <summary>
        /// For each product the client bought in completed sales, returns the last purchase date, a
        /// count and the summed quantity, most recent first. The inner join on productos leaves out
        /// free-text concepts. Veces counts detail lines, so two lines of one product in one sale
        /// count twice.
        /// </summary>
        public List<HistorialProducto> ProductosCliente(int clienteId)
        {
            var lista = new List<HistorialProducto>();
            using var c = Open();
            foreach (IDictionary<string, object> f in c.Query(
                "SELECT p.nombre AS Producto, MAX(v.fecha) AS UltimaCompra, COUNT(*) AS Veces, " +
                "SUM(CAST(dv.cantidad AS REAL)) AS CantidadTotal " +
                "FROM detalle_ventas dv JOIN ventas v ON v.id = dv.venta_id " +
                "JOIN productos p ON p.id = dv.producto_id " +
                "WHERE v.cliente_id = @clienteId AND v.estado = 'completada' " +
                "GROUP BY p.id, p.nombre ORDER BY MAX(v.fecha) DESC",
                new { clienteId }))
            {
                // Rows are read as dictionaries and converted by hand, and a null quantity sum
                // becomes 0.
                lista.Add(new HistorialProducto
                {
                    Producto = f["Producto"] as string,
                    UltimaCompra = ParseFecha(f["UltimaCompra"]),
                    Veces = Convert.ToInt32(f["Veces"]),
                    CantidadTotal = f["CantidadTotal"] == null ? 0 : Convert.ToDecimal(f["CantidadTotal"])
                });
            }
            return lista;
        }

        /// <summary>
        /// Null or unparseable values become DateTime.MinValue instead of throwing.
        /// </summary>
        private static DateTime ParseFecha(object? valor)
        {
            if (valor == null) return DateTime.MinValue;
            if (valor is DateTime dt) return dt;
            if (DateTime.TryParse(Convert.ToString(valor, CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var p)) return p;
            return DateTime.MinValue;
        }

        /// <summary>
        /// Converts a loosely typed column to decimal. Null or unparseable values give 0 and
        /// decimal values pass through. Anything else is formatted invariantly and parsed with
        /// NumberStyles.Any.
        /// </summary>
        private static decimal Dec(object? valor)
        {
            if (valor == null) return 0;
            if (valor is decimal d) return d;
            return decimal.TryParse(Convert.ToString(valor, CultureInfo.InvariantCulture),
                NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? p : 0;
        }

        /// <summary>
        /// Builds one invoicing record per completed sale in the range, in id order. Each record
        /// has its lines net of the sale-level discount and a comma-separated list of distinct
        /// payment methods. Three queries with the same filter are merged in memory by sale id over
        /// one connection.
        /// </summary>
        public List<VentaFacturacion> ListarParaFacturacion(DateTime desde, DateTime hasta)
        {
            var porId = new Dictionary<long, VentaFacturacion>();
            var orden = new List<VentaFacturacion>();

            using (var c = Open())
            {
                // 1) Encabezados: una fila por venta completada.
                foreach (IDictionary<string, object> f in c.Query(
                    "SELECT v.id, v.folio, v.fecha, c.nombre AS cliente_nombre, c.rfc AS cliente_rfc, " +
                    "v.subtotal, v.descuento, v.impuesto, v.total " +
                    "FROM ventas v LEFT JOIN clientes c ON c.id = v.cliente_id " +
                    "WHERE v.estado = 'completada' AND v.fecha BETWEEN @desde AND @hasta ORDER BY v.id",
                    new { desde, hasta }))
                {
                    var id = Convert.ToInt64(f["id"]);
                    var vf = new VentaFacturacion
                    {
                        Id = (int)id,
                        Folio = f["folio"] as string,
                        Fecha = ParseFecha(f["fecha"]),
                        ClienteNombre = f["cliente_nombre"] as string,
                        ClienteRfc = f["cliente_rfc"] as string,
                        Subtotal = Dec(f["subtotal"]),
                        Descuento = Dec(f["descuento"]),
                        Impuesto = Dec(f["impuesto"]),
                        Total = Dec(f["total"])
                    };
                    porId[id] = vf;
                    orden.Add(vf);
                }

                // 2) Detalles en memoria, agrupados por venta.
                var porVenta = new Dictionary<long, List<IDictionary<string, object>>>();
                foreach (IDictionary<string, object> d in c.Query(
                    "SELECT dv.venta_id, dv.descripcion, dv.cantidad, dv.precio_unitario, dv.descuento, dv.subtotal " +
                    "FROM detalle_ventas dv JOIN ventas v ON v.id = dv.venta_id " +
                    "WHERE v.estado = 'completada' AND v.fecha BETWEEN @desde AND @hasta " +
                    "ORDER BY dv.venta_id, dv.id",
                    new { desde, hasta }))
                {
                    var vid = Convert.ToInt64(d["venta_id"]);
                    // Only lines whose sale was loaded in step 1 are kept.
                    if (!porId.ContainsKey(vid)) continue;
                    if (!porVenta.TryGetValue(vid, out var lista))
                    {
                        lista = new List<IDictionary<string, object>>();
                        porVenta[vid] = lista;
                    }
                    lista.Add(d);
                }
                foreach (var par in porVenta)
                {
                    var venta = porId[par.Key];
                    // netoRestante adds up the positive subtotals. The amount to spread is the
                    // sale discount minus the line discounts, clamped between 0 and that net.
                    decimal netoRestante = 0, descuentoRestante = 0;
                    foreach (var d in par.Value)
                    {
                        netoRestante += Math.Max(0, Dec(d["subtotal"]));
                        descuentoRestante += Dec(d["descuento"]);
                    }
                    decimal distribucionRestante = Math.Min(
                        netoRestante, Math.Max(0, venta.Descuento - descuentoRestante));
                    foreach (var d in par.Value)
                    {
                        // Lines with a zero or negative subtotal get no share and report an
                        // importe of 0.
                        decimal linea = Math.Max(0, Dec(d["subtotal"]));
                        decimal asignado = 0;
                        if (linea > 0 && netoRestante > 0)
                        {
                            // Each line gets its share in proportion to its subtotal, rounded to
                            // cents. The line whose subtotal equals what remains takes the whole
                            // remainder, so the shares add up exactly. Example: subtotals 60 and
                            // 40, sale discount 30, line discounts 10 leave 20 to spread. The
                            // first line gets round(20*60/100) = 12 and the second the remaining
                            // 8, giving importes of 48 and 32.
                            asignado = netoRestante == linea ? distribucionRestante
                                : Math.Round(distribucionRestante * linea / netoRestante, 2,
                                    MidpointRounding.AwayFromZero);
                            // A share never exceeds its line, so an importe is never negative.
                            asignado = Math.Min(linea, asignado);
                            distribucionRestante -= asignado;
                            netoRestante -= linea;
                        }
                        venta.Conceptos.Add(new ConceptoFacturacion
                        {
                            Descripcion = d["descripcion"] as string,
                            Cantidad = Dec(d["cantidad"]),
                            PrecioUnitario = Dec(d["precio_unitario"]),
                            Importe = linea - asignado
                        });
                    }
                }

                // 3) Formas de pago (puede haber varias por venta) en memoria.
                var pagos = new Dictionary<long, List<string>>();
                foreach (IDictionary<string, object> p in c.Query(
                    "SELECT pv.venta_id, pv.metodo FROM pagos_venta pv JOIN ventas v ON v.id = pv.venta_id " +
                    "WHERE v.estado = 'completada' AND v.fecha BETWEEN @desde AND @hasta",
                    new { desde, hasta }))
                {
                    var pid = Convert.ToInt64(p["venta_id"]);
                    var met = p["metodo"] as string ?? "";
                    if (!pagos.TryGetValue(pid, out var li))
                    {
                        li = new List<string>();
                        pagos[pid] = li;
                    }
                    // Empty methods and repeats within a sale are dropped, and first-seen order is
                    // kept.
                    if (met.Length > 0 && !li.Contains(met)) li.Add(met);
                }
                // A sale with no payment rows gets an empty string.
                foreach (var kv in porId)
                    kv.Value.FormasPago = pagos.TryGetValue(kv.Key, out var m) ? string.Join(", ", m) : "";
            }

            return orden;
        }

        /// <summary>
        /// Builds a dashboard for the period: count, total and average ticket, estimated profit and
        /// margin, the top product by net amount, and totals per weekday with the best day. It also
        /// compares two months anchored on refMes, separate from desde and hasta.
        /// </summary>
        public ResumenNegocio GenerarResumenNegocio(DateTime desde, DateTime hasta, DateTime refMes)
        {
            using var c = Open();
            var r = new ResumenNegocio { Desde = desde, Hasta = hasta };

            // Totales y número de ventas (solo completadas)
            var fila = c.QueryFirstOrDefault(
                "SELECT COUNT(1) AS num, COALESCE(SUM(CAST(total AS REAL)),0) AS total " +
                "FROM ventas WHERE fecha BETWEEN @desde AND @hasta AND estado = 'completada'",
                new { desde, hasta });
            r.NumeroVentas = Convert.ToInt32(fila!.num);
            r.TotalVendido = Convert.ToDecimal(fila!.total);
            // The average ticket is 0 when there are no sales, which avoids dividing by zero.
            r.TicketPromedio = r.NumeroVentas > 0 ? r.TotalVendido / r.NumeroVentas : 0m;

            // Utilidad estimada y margen
            r.UtilidadEstimada = c.ExecuteScalar<decimal>(
                "SELECT COALESCE(SUM((CAST(dv.precio_unitario AS REAL) - CAST(p.costo AS REAL)) * CAST(dv.cantidad AS REAL) " +
                "- CAST(dv.descuento AS REAL) - " + DescuentoGeneralLineaSql + "),0) " +
                "FROM detalle_ventas dv JOIN ventas v ON v.id = dv.venta_id " +
                "JOIN productos p ON p.id = dv.producto_id " + AjusteVentaJoin +
                "WHERE v.fecha BETWEEN @desde AND @hasta AND v.estado = 'completada'",
                new { desde, hasta });
            // Profit per line is price minus the product's current cost, times quantity, less the
            // line discount and the line's share of the sale discount. Inner joins leave concept
            // lines out. The margin is a percentage of total sold: profit 250 on sales of 1000
            // gives 25.
            r.MargenPorcentaje = r.TotalVendido > 0 ? (r.UtilidadEstimada / r.TotalVendido) * 100m : 0m;

            // Producto estrella (por importe vendido)
            var estrella = c.QueryFirstOrDefault(
                "SELECT p.nombre AS nombre, SUM(CAST(dv.cantidad AS REAL)) AS cant, " +
                "SUM(CAST(dv.subtotal AS REAL) - " + DescuentoGeneralLineaSql + ") AS imp " +
                "FROM detalle_ventas dv JOIN ventas v ON v.id = dv.venta_id " +
                "JOIN productos p ON p.id = dv.producto_id " + AjusteVentaJoin +
                "WHERE v.fecha BETWEEN @desde AND @hasta AND v.estado = 'completada' " +
                "GROUP BY dv.producto_id, p.nombre ORDER BY imp DESC LIMIT 1",
                new { desde, hasta });
            // When no line matches, the product fields keep their defaults.
            if (estrella != null)
            {
                r.ProductoEstrella = (string)estrella!.nombre;
                r.ProductoEstrellaCantidad = Convert.ToDecimal(estrella!.cant);
                r.ProductoEstrellaImporte = Convert.ToDecimal(estrella!.imp);
            }

            // Ventas por día de la semana (7 filas fijas, Domingo=0 .. Sábado=6)
            for (int dow = 0; dow < 7; dow++)
                r.PorDiaSemana.Add(new VentaPorDiaSemana { DiaSemana = dow, Nombre = NombresDia[dow] });

            // Days without sales keep the zero entries seeded above, and each returned row fills
            // the entry at its weekday index.
            foreach (var porDia in c.Query(
                "SELECT CAST(strftime('%w', fecha) AS INTEGER) AS dia, COUNT(1) AS num, " +
                "COALESCE(SUM(CAST(total AS REAL)),0) AS total " +
                "FROM ventas WHERE fecha BETWEEN @desde AND @hasta AND estado = 'completada' GROUP BY dia",
                new { desde, hasta }))
            {
                int dia = Convert.ToInt32(porDia.dia);
                if (dia < 0 || dia > 6) continue;
                var entrada = r.PorDiaSemana[dia];
                entrada.NumeroVentas = Convert.ToInt32(porDia.num);
                entrada.Total = Convert.ToDecimal(porDia.total);
            }

            // Mejor día del periodo
            foreach (var d in r.PorDiaSemana)
            {
                // The strict comparison keeps the earliest day on ties, starting with Sunday. If
                // every total is 0, no best day is set.
                if (d.Total > r.MejorDiaTotal)
                {
                    r.MejorDiaTotal = d.Total;
                    r.MejorDiaNombre = d.Nombre;
                }
            }

            // Comparativo entre dos meses (independiente del periodo elegido)
            var inicioActual = new DateTime(refMes.Year, refMes.Month, 1);
            // Example: refMes 15 March gives 1 March 00:00 through 31 March 23:59:59 for the
            // current month, and 1 February through the last second of February for the previous
            // one.
            var finActual = inicioActual.AddMonths(1).AddSeconds(-1);
            var inicioAnterior = inicioActual.AddMonths(-1);
            var finAnterior = inicioActual.AddSeconds(-1); // un instante antes: sin solape

            r.MesActualNombre = NombreMes(inicioActual);
            r.MesAnteriorNombre = NombreMes(inicioAnterior);

            r.MesActualTotal = TotalRango(c, inicioActual, finActual);
            r.MesAnteriorTotal = TotalRango(c, inicioAnterior, finAnterior);
            // With no sales in the previous month, the variation is 100 when the current month has
            // sales and 0 otherwise.
            r.VariacionPorcentaje = r.MesAnteriorTotal > 0
                ? ((r.MesActualTotal - r.MesAnteriorTotal) / r.MesAnteriorTotal) * 100m
                : (r.MesActualTotal > 0 ? 100m : 0m);

            return r;
        }

        /// <summary>
        /// Sum of completed sale totals with both ends included, or 0 when there are none.
        /// </summary>
        private static decimal TotalRango(System.Data.IDbConnection c, DateTime desde, DateTime hasta)
        {
            return c.ExecuteScalar<decimal>(
                "SELECT COALESCE(SUM(CAST(total AS REAL)),0) FROM ventas WHERE fecha BETWEEN @desde AND @hasta AND estado = 'completada'",
                new { desde, hasta });
        }

        private static string NombreMes(DateTime d)
        {
            // InvariantCulture no da el nombre del mes en español: se usa el cultural de México.
            return d.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("es-MX"));
        }

        // Un crédito ya pagado debe ajustarse primero en el módulo de clientes:
        // cancelar no puede fabricar un saldo a favor o negativo.
        private static void ValidarReversion(System.Data.IDbConnection c, System.Data.IDbTransaction tx, int ventaId)
        {
            // Sales without a client skip both checks. Credit example: a charge of 100 with 60
            // already paid leaves a balance of 40, and 40 minus 100 is below zero, so it throws.
            var clienteId = c.ExecuteScalar<int?>(
                "SELECT cliente_id FROM ventas WHERE id = @ventaId", new { ventaId }, tx);
            if (clienteId == null) return;
            decimal saldo = c.ExecuteScalar<decimal>(
                "SELECT COALESCE(SUM(CASE WHEN tipo = 'cargo' THEN CAST(monto AS REAL) ELSE -CAST(monto AS REAL) END), 0) FROM cliente_creditos WHERE cliente_id = @clienteId",
                new { clienteId }, tx);
            decimal cargo = c.ExecuteScalar<decimal>(
                "SELECT COALESCE(SUM(CAST(monto AS REAL)), 0) FROM cliente_creditos WHERE venta_id = @ventaId AND tipo = 'cargo'",
                new { ventaId }, tx);
            // The half-centavo tolerance absorbs rounding from the REAL sums.
            if (cargo > 0 && saldo - cargo < -0.005m) throw new InvalidOperationException("El cliente ya abonó a esta cuenta; ajuste o reembolse el abono antes de cancelar.");
            decimal puntos = PuntosRepository.SaldoEnTransaccion(c, tx, clienteId.Value);
            // This sale's net points are earned minus redeemed. Removing them must not push the
            // client's balance below zero. Example: a balance of 5 after earning 20 here means 15
            // were spent, so it throws. A sale that only redeemed points gives a negative net and
            // passes.
            decimal netoPuntos = c.ExecuteScalar<decimal>(
                "SELECT COALESCE(SUM(CASE WHEN tipo = 'acumula' THEN CAST(puntos AS REAL) " +
                "WHEN tipo = 'canje' THEN -CAST(puntos AS REAL) ELSE 0 END),0) FROM cliente_puntos WHERE venta_id = @ventaId",
                new { ventaId }, tx);
            if (puntos - netoPuntos < -0.005m) throw new InvalidOperationException("El cliente ya canjeó puntos de esta venta; ajuste sus puntos antes de cancelar.");
        }

        // Descuenta el total vendido de los lotes activos, en orden FEFO (primero los
        // de caducidad no nula por fecha ASC y luego los de caducidad nula por id ASC);
        // los lotes inactivos no se consideran. Todo en la misma transacción de Registrar().
        private static void DescontarLotesFefo(System.Data.IDbConnection c, System.Data.IDbTransaction tx,
            int ventaId, int productoId, decimal cantidad, decimal existenciaAnterior, int detalleId)
        {
            // Reads every lot of the product regardless of quantity or state. The ORDER BY puts
            // dated lots first, earliest expiry first, then undated lots, with ties broken by id.
            var lotes = c.Query(
                "SELECT id, cantidad, activo, fecha_caducidad FROM lotes WHERE producto_id = @productoId " +
                "ORDER BY (fecha_caducidad IS NULL), fecha_caducidad ASC, id ASC",
                new { productoId }, tx).AsList();
            // A product with no lot rows at all is sold without lot tracking.
            if (lotes.Count == 0) return;

            // Captura el orden FEFO antes de mutar las cantidades. Solo los lotes activos se
            // tocan; así los inactivos no absorben ni reducen stock disponible.
            var asignaciones = new List<Tuple<long, decimal>>();
            decimal trazable = 0, enLotes = 0;
            var hoy = DateTime.Today;
            foreach (var l in lotes)
            {
                decimal loteCantidad = Convert.ToDecimal(l.cantidad, CultureInfo.InvariantCulture);
                // Empty or negative lots are left out of every sum.
                if (loteCantidad <= 0) continue;
                enLotes += loteCantidad;
                // Inactive lots count toward enLotes but are never taken.
                if (Convert.ToInt32(l.activo) != 1) continue;
                // No se vende caducado: el FEFO no debe tomar stock vencido.
                if (l.fecha_caducidad != null)
                {
                    DateTime caduca;
                    // Expiry must be stored as yyyy-MM-dd. Any other text stops the sale.
                    if (!DateTime.TryParseExact(Convert.ToString(l.fecha_caducidad, CultureInfo.InvariantCulture), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out caduca)) throw new InvalidOperationException("La fecha de caducidad de un lote no es válida. Revise y concilie los lotes antes de cobrar.");
                    // Expired lots are skipped but still count in the enLotes sum, so their units
                    // can't pass as untracked stock.
                    if (caduca.Date < hoy) continue;
                }
                asignaciones.Add(Tuple.Create((long)l.id, loteCantidad));
                trazable += loteCantidad;
            }
            // Stock that no lot with a positive quantity accounts for. The variable enLotes
            // adds up every positive lot before the active and expiry filters. Example: existence
            // 10 and lots totalling 7 (5 sellable, 2 expired) give 3 untracked units. Selling 6
            // then passes, takes 5 from the lot and leaves 1 with no lot record.
            decimal inconsistencia = Math.Max(0, existenciaAnterior - enLotes);
            // Sellable units are active, unexpired lot units plus untracked units. Needing 8 with
            // 5 sellable and 3 untracked passes, and needing 9 throws.
            if (trazable + inconsistencia < cantidad)
                throw new InvalidOperationException("No hay suficientes unidades vendibles del producto (ID " + productoId + "). Las unidades de lotes caducados o inactivos no están disponibles. Revise caducidades y concilie inventario y lotes antes de cobrar.");
            // Lots are drained in the captured order. Each update writes the lot's remaining
            // quantity and a venta_lotes record for the units taken.
            decimal pendiente = cantidad;
            foreach (var asignacion in asignaciones)
            {
                if (pendiente <= 0) return;
                decimal tomar = Math.Min(pendiente, asignacion.Item2);
                c.Execute("UPDATE lotes SET cantidad = @nueva WHERE id = @id", new { nueva = asignacion.Item2 - tomar, id = asignacion.Item1 }, tx);
                RegistrarLote(c, tx, ventaId, detalleId, productoId, (int)asignacion.Item1, tomar);
                pendiente -= tomar;
            }
        }

        /// <summary>
        /// Copies the lot's current code and expiry into venta_lotes with INSERT ... SELECT, which
        /// writes nothing when the lot id doesn't belong to the product. That case aborts.
        /// </summary>
        private static void RegistrarLote(System.Data.IDbConnection c, System.Data.IDbTransaction tx, int ventaId, int detalleId, int productoId, int loteId, decimal cantidad)
        {
            // El código y la caducidad del lote quedan congelados con la venta; luego podrán editarse o purgarse sin cambiar lo vendido.
            if (c.Execute("INSERT INTO venta_lotes(venta_id,producto_id,lote_id,cantidad,detalle_venta_id,codigo_lote_venta,caducidad_venta) SELECT @ventaId,@productoId,id,@cantidad,@detalleId,codigo_lote,fecha_caducidad FROM lotes WHERE id=@loteId AND producto_id=@productoId", new { ventaId, productoId, loteId, cantidad, detalleId }, tx) != 1) throw new InvalidOperationException("El lote ya no corresponde a este producto.");
        }

        /// <summary>
        /// Applies a cashier-chosen lot split to one line. LoteId 0 stands for units outside any
        /// lot, limited to existencia minus the sum of positive lots. Every other entry must be an
        /// active, unexpired lot of this product with enough quantity. Each real lot is decremented
        /// and recorded as it is checked, and the final sum check aborts the whole transaction if
        /// the entries don't add up to the line quantity.
        /// </summary>
        private static void DescontarSeleccion(System.Data.IDbConnection c, System.Data.IDbTransaction tx, int ventaId, DetalleVenta d, decimal existenciaAnterior)
        {
            var sel = d.LotesSeleccionados;
            // Called only with a non-null selection, which must hold between 1 and 1000 entries.
            if (sel.Count == 0 || sel.Count > 1000) throw new InvalidOperationException("Selecciona las cantidades de los lotes antes de cobrar.");
            decimal cantidad = 0; var ids = new HashSet<int>();
            // Todo lote con cantidad positiva cuenta como stock con lote, aunque esté caducado o inactivo.
            decimal enLotes = c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(CAST(cantidad AS REAL)),0) FROM lotes WHERE producto_id=@id AND CAST(cantidad AS REAL)>0", new { id = d.ProductoId }, tx);
            decimal inconsistencia = Math.Max(0, existenciaAnterior - enLotes);
            foreach (var l in sel)
            {
                // Each lot id may appear once. Negative ids and zero or negative quantities are
                // refused.
                if (l == null || l.Cantidad <= 0 || l.LoteId < 0 || !ids.Add(l.LoteId)) throw new InvalidOperationException("La selección contiene cantidades o lotes repetidos no válidos.");
                cantidad += l.Cantidad;
                // Example: existencia 10 with positive lots summing 8 leaves 2 untracked units, so
                // an entry of 3 for lot 0 fails. Lot-0 units count toward the total but get no
                // venta_lotes row.
                if (l.LoteId == 0) { if (l.Cantidad > inconsistencia) throw new InvalidOperationException("Cambió la existencia sin lote. Revisa la selección antes de cobrar."); continue; }
                var lote = c.QuerySingleOrDefault<Lote>("SELECT id,producto_id,cantidad,activo,fecha_caducidad FROM lotes WHERE id=@id", new { id = l.LoteId }, tx);
                if (lote == null || lote.ProductoId != d.ProductoId || !lote.Activo || lote.Cantidad < l.Cantidad || (lote.FechaCaducidad.HasValue && lote.FechaCaducidad.Value.Date < DateTime.Today)) throw new InvalidOperationException("El lote elegido ya no está disponible, está caducado o no tiene suficiente existencia. Revisa los lotes antes de cobrar.");
                c.Execute("UPDATE lotes SET cantidad=@cantidad WHERE id=@id", new { cantidad = lote.Cantidad - l.Cantidad, id = lote.Id }, tx);
                RegistrarLote(c, tx, ventaId, d.Id, d.ProductoId, lote.Id, l.Cantidad);
            }
            // Exact decimal equality: 2 + 3 for a line of 5 passes, and 2 + 2.9 does not.
            if (cantidad != d.Cantidad) throw new InvalidOperationException("La suma de los lotes elegidos debe coincidir con la cantidad del producto.");
        }


        // Devuelve al stock de lotes las unidades que la venta descontó, usando
        // los registros de venta_lotes. Todo ocurre dentro de la misma
        // transacción de Cancelar().
        private static void ReingresarLotes(System.Data.IDbConnection c, System.Data.IDbTransaction tx, int ventaId, int productoId)
        {
            // Una venta anterior a la trazabilidad no identifica sus lotes; sólo se
            // rechaza el reintegro cuando el producto sí tiene lotes registrados.
            var registrada = c.ExecuteScalar<int>("SELECT lotes_registrados FROM ventas WHERE id = @ventaId", new { ventaId }, tx) != 0;
            // A sale with lotes_registrados 0 can restock a product only if that product has no
            // lot rows. Otherwise the cancellation with restock is refused.
            if (!registrada)
            {
                if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM lotes WHERE producto_id = @productoId", new { productoId }, tx) > 0)
                    throw new InvalidOperationException("El ticket antiguo no identifica los lotes vendidos. Cancele sin reintegrar stock y concilie inventario y lotes manualmente.");
                return;
            }
            // Each venta_lotes row adds its quantity back to its lot, so a lot now at 2 with a
            // record of 3 returns to 5. This happens even if the lot is now inactive or expired.
            // The lot must still exist for this product, or the whole cancellation aborts.
            var registros = c.Query("SELECT lote_id, cantidad FROM venta_lotes WHERE venta_id = @ventaId AND producto_id = @productoId",
                new { ventaId, productoId }, tx);
            foreach (var r in registros)
            {
                var loteId = (long)r.lote_id;
                var original = c.ExecuteScalar<string>(
                    "SELECT cantidad FROM lotes WHERE id = @loteId AND producto_id = @productoId", new { loteId, productoId }, tx);
                if (original == null) throw new InvalidOperationException("No se encontró el lote original de la venta.");
                // The lot quantity is read as text and parsed invariantly, so a non-numeric value
                // throws FormatException.
                decimal cantidad = decimal.Parse(original, NumberStyles.Number, CultureInfo.InvariantCulture) + Convert.ToDecimal(r.cantidad, CultureInfo.InvariantCulture);
                if (c.Execute("UPDATE lotes SET cantidad = @nueva WHERE id = @loteId AND producto_id = @productoId",
                    new { nueva = cantidad, loteId, productoId }, tx) != 1)
                    throw new InvalidOperationException("No se encontró el lote original de la venta.");
            }
        }

        /// <summary>
        /// Builds the report for completed sales in the range: totals and discounts, totals per
        /// payment method, estimated profit, the sale list, totals per cashier, and the top
        /// topProductos items by quantity. It then passes the sale list and range to
        /// ConceptosVentaReporte.Cargar.
        /// </summary>
        public ReporteVentas GenerarReporte(DateTime desde, DateTime hasta, int topProductos)
        {
            using var c = Open();
            var r = new ReporteVentas { Desde = desde, Hasta = hasta };

            var fila = c.QueryFirstOrDefault(
                "SELECT COUNT(1) AS num, COALESCE(SUM(CAST(total AS REAL)),0) AS total, COALESCE(SUM(CAST(descuento AS REAL)),0) AS descuento FROM ventas WHERE fecha BETWEEN @desde AND @hasta AND estado = 'completada'",
                new { desde, hasta });
            r.NumeroVentas = Convert.ToInt32(fila!.num);
            r.TotalVendido = Convert.ToDecimal(fila!.total);
            r.TotalDescuentos = Convert.ToDecimal(fila!.descuento);

            foreach (var pago in c.Query(
                "SELECT pv.metodo AS metodo, COALESCE(SUM(CAST(pv.monto AS REAL)),0) AS monto FROM pagos_venta pv JOIN ventas v ON v.id = pv.venta_id WHERE v.fecha BETWEEN @desde AND @hasta AND v.estado = 'completada' GROUP BY pv.metodo",
                new { desde, hasta }))
            {
                var metodo = (string)pago.metodo;
                decimal monto = Convert.ToDecimal(pago.monto);
                // Only cash, card and transfer get their own field, so credit and other methods
                // are not broken out.
                if (metodo == "efectivo") r.TotalEfectivo = monto;
                else if (metodo == "tarjeta") r.TotalTarjeta = monto;
                else if (metodo == "transferencia") r.TotalTransferencia = monto;
            }

            // Uses the same profit formula as GenerarResumenNegocio, so concept lines are left
            // out.
            r.UtilidadEstimada = c.ExecuteScalar<decimal>(
                "SELECT COALESCE(SUM((CAST(dv.precio_unitario AS REAL) - CAST(p.costo AS REAL)) * CAST(dv.cantidad AS REAL) " +
                "- CAST(dv.descuento AS REAL) - " + DescuentoGeneralLineaSql + "),0) " +
                "FROM detalle_ventas dv JOIN ventas v ON v.id = dv.venta_id " +
                "JOIN productos p ON p.id = dv.producto_id " + AjusteVentaJoin +
                "WHERE v.fecha BETWEEN @desde AND @hasta AND v.estado = 'completada'",
                new { desde, hasta });

            r.Ventas = c.Query<VentaResumen>(
                "SELECT v.id, v.folio, v.fecha, u.nombre AS UsuarioNombre, CAST(v.total AS REAL) AS Total, CAST(v.descuento AS REAL) AS Descuento, v.estado FROM ventas v JOIN usuarios u ON u.id = v.usuario_id WHERE v.fecha BETWEEN @desde AND @hasta AND v.estado = 'completada' ORDER BY v.id DESC",
                new { desde, hasta }).AsList();

            // Grouped by user id and name, highest total first.
            r.PorUsuario = c.Query<VentaPorUsuario>(
                "SELECT u.nombre AS UsuarioNombre, COUNT(1) AS NumeroVentas, CAST(SUM(CAST(v.total AS REAL)) AS REAL) AS Total FROM ventas v JOIN usuarios u ON u.id = v.usuario_id WHERE v.fecha BETWEEN @desde AND @hasta AND v.estado = 'completada' GROUP BY v.usuario_id, u.nombre ORDER BY Total DESC",
                new { desde, hasta }).AsList();

            // Items are grouped by product id and display name, which is the line description,
            // else the product name, else a fixed label. Concepts with different text therefore
            // stay separate. Concept lines show product id 0 and an estimated profit of 0. Amounts
            // subtract each line's share of the sale discount, and LIMIT @top caps the rows.
            r.MasVendidos = c.Query<ProductoVendido>(
                "SELECT COALESCE(dv.producto_id,0) AS ProductoId, COALESCE(NULLIF(dv.descripcion,''),p.nombre,'Concepto sin descripción') AS Nombre, SUM(CAST(dv.cantidad AS REAL)) AS CantidadVendida, SUM(CAST(dv.subtotal AS REAL) - " + DescuentoGeneralLineaSql + ") AS ImporteTotal, SUM(CASE WHEN p.id IS NULL THEN 0.0 ELSE (CAST(dv.precio_unitario AS REAL) - CAST(p.costo AS REAL)) * CAST(dv.cantidad AS REAL) - CAST(dv.descuento AS REAL) - " + DescuentoGeneralLineaSql + " END) AS UtilidadEstimada FROM detalle_ventas dv JOIN ventas v ON v.id = dv.venta_id LEFT JOIN productos p ON p.id = dv.producto_id " + AjusteVentaJoin + "WHERE v.fecha BETWEEN @desde AND @hasta AND v.estado = 'completada' GROUP BY dv.producto_id, COALESCE(NULLIF(dv.descripcion,''),p.nombre,'Concepto sin descripción') ORDER BY CantidadVendida DESC LIMIT @top",
                new { desde, hasta, top = topProductos }).AsList();
            // Runs after r.Ventas is filled, on the same open connection and range.
            ConceptosVentaReporte.Cargar(c, desde, hasta, r.Ventas);
            return r;
        }
    }
}
