/*
 * Keeps a shared receipt for one supplier invoice that several registers can fill in before it
 * becomes a purchase. Abrir finds or creates the header by supplier and upper-cased folio. Agregar
 * and CambiarPartida add, change or remove lines, and Confirmar turns the lines into a Compra
 * through CompraRepository.Registrar and stores the purchase id on the header, which blocks
 * further line edits. Agregar, CambiarPartida and Confirmar each run in one transaction and first
 * ask OperacionesRedRepository.Buscar for an earlier result of the same operation, so a resent
 * request returns that result instead of applying twice. Line edits bump the header's revision,
 * which CambiarPartida and Confirmar require callers to send back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Data.Repositories;

public sealed class RecepcionCompartidaRepository(IDbConnectionFactory factory) : RepositoryBase(factory)
{
    /// <summary>
    /// Header query with no filter; callers concatenate their own WHERE clause directly after it.
    /// </summary>
    private const string Encabezado = """
            SELECT r.id, r.proveedor_id AS ProveedorId, p.nombre AS Proveedor,
            r.folio, r.revision, r.compra_id AS CompraId
            FROM recepciones_compartidas r JOIN proveedores p ON p.id=r.proveedor_id 
            """;

    private const string Partidas = """
            SELECT l.id, l.producto_id AS ProductoId, l.codigo_lote AS CodigoLote, l.fecha_caducidad AS Caducidad, p.nombre, p.unidad, p.activo,
            l.cantidad, l.costo_unitario AS CostoUnitario
            FROM recepciones_partidas l JOIN productos p ON p.id=l.producto_id WHERE l.recepcion_id=@id 
            """;

    /// <summary>
    /// Checked only when Agregar inserts a new line; growing an existing line's quantity is not
    /// limited by it.
    /// </summary>
    private const int MaxPartidas = 300;

    public List<RecepcionCompartida> Pendientes()
    {
        using var c = Open();
        // Open receptions only (no purchase yet), newest 60 first.
        return [.. c.Query<RecepcionCompartida>(Encabezado + "WHERE r.compra_id IS NULL ORDER BY r.id DESC LIMIT 60")];
    }

    /// <summary>
    /// Returns the reception for this supplier and folio, creating it if needed. The folio is
    /// matched upper-cased, so "a-12 " is trimmed to "a-12", stored with key "A-12", and a later
    /// "A-12" reopens the same row.
    /// </summary>
    public int Abrir(int proveedorId, string folio)
    {
        folio = folio?.Trim();
        if (proveedorId <= 0 || string.IsNullOrEmpty(folio) || folio.Length > 100 ||
            folio.Any(char.IsControl))
            throw new ArgumentException("Selecciona un proveedor e ingresa el folio de su factura (hasta 100 caracteres).");
        var datos = new { proveedorId, folio, normalizado = folio.ToUpperInvariant() };
        using var c = Open();
        using var tx = c.BeginTransaction();
        var existente = c.ExecuteScalar<int?>("""
            SELECT id FROM recepciones_compartidas WHERE proveedor_id=@proveedorId AND folio_normalizado=@normalizado
            """, datos, tx);
        // An existing reception is returned before the active-supplier check, so only creating a
        // new one needs an active supplier.
        if (existente is { } rapido) return rapido;
        if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM proveedores WHERE id=@proveedorId AND activo=1", datos, tx) != 1)
            throw new ArgumentException("Selecciona un proveedor activo.");
        var id = c.ExecuteScalar<int>("""
            INSERT INTO recepciones_compartidas (proveedor_id,folio,folio_normalizado)
                    VALUES (@proveedorId,@folio,@normalizado); SELECT last_insert_rowid();
            """, datos, tx);
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Header and lines are read inside one deferred transaction so both come from the same
    /// snapshot; the cast throws if the factory does not return a SqliteConnection.
    /// </summary>
    public RecepcionCompartida Obtener(int id)
    {
        using var c = (SqliteConnection)Open();
        using var tx = c.BeginTransaction(true);
        var recepcion = LeerEncabezado(c, tx, id);
        recepcion.Lineas = LeerPartidas(c, tx, id);
        return recepcion;
    }

    /// <summary>
    /// Adds incremento to the line with the same product, lot and expiry, or creates that line, and
    /// returns its id. Example: an existing line of 2.5 with incremento 1.5 becomes 4; a negative
    /// incremento that would take it below zero is rejected by ValidarCantidad.
    /// </summary>
    public int Agregar(int id, int productoId, decimal incremento, string codigoLote,
                       DateTime? caducidad, OperacionRed operacion)
    {
        codigoLote = (codigoLote ?? "").Trim();
        if (codigoLote.Length > 80 || codigoLote.Any(char.IsControl))
            throw new ArgumentException("Escribe un lote válido de hasta 80 caracteres.");
        // No expiry is stored as an empty string rather than NULL, because the lookup below
        // compares with = and a NULL would never match, creating duplicate lines.
        var fecha = caducidad?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
        using var c = Open();
        using var tx = c.BeginTransaction();
        // The replay check comes before every other check, so a resent operation gets its earlier
        // line id even if the reception was confirmed since.
        var operacionAnterior = OperacionesRedRepository.Buscar(c, tx, operacion);
        if (operacionAnterior is not null) return (int)operacionAnterior;
        ExigirAbierta(LeerEncabezado(c, tx, id));
        var producto = c.QuerySingleOrDefault<LineaRecepcion>(
            "SELECT unidad,costo AS CostoUnitario,activo FROM productos WHERE id=@productoId",
            new { productoId }, tx);
        // Also rejects an unknown product id, since a missing row leaves producto null.
        if (producto?.Activo != true) throw new ArgumentException("El producto ya no está activo.");
        var registro = c.QuerySingleOrDefault<LineaRecepcion>(Partidas +
            "AND l.producto_id=@productoId AND l.codigo_lote=@codigoLote AND l.fecha_caducidad=@fecha",
            new { id, productoId, codigoLote, fecha }, tx);
        var cantidad = (registro?.Cantidad ?? 0m) + incremento;
        // An existing line keeps its own cost; only a new line takes the product's current cost.
        ValidarCantidad(cantidad, registro?.CostoUnitario ?? producto.CostoUnitario, producto.Unidad);
        int partidaId;
        if (registro is null)
        {
            if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM recepciones_partidas WHERE recepcion_id=@id", new { id }, tx)
                >= MaxPartidas)
                throw new ArgumentException("La recepción admite hasta " + MaxPartidas + " partidas.");
            partidaId = c.ExecuteScalar<int>(
                """
                INSERT INTO recepciones_partidas
                        (recepcion_id,producto_id,codigo_lote,fecha_caducidad,cantidad,costo_unitario)
                        VALUES (@id,@productoId,@codigoLote,@fecha,@cantidad,@CostoUnitario); SELECT last_insert_rowid();
                """,
                new { id, productoId, codigoLote, fecha, cantidad, producto.CostoUnitario }, tx);
            AvanzarRevision(c, tx, id);
        }
        else
        {
            partidaId = registro.Id;
            // A zero increment on an existing line writes nothing and leaves the revision alone,
            // but the operation is still registered.
            if (incremento != 0m)
            {
                c.Execute("UPDATE recepciones_partidas SET cantidad=@cantidad WHERE id=@partidaId",
                    new { partidaId, cantidad }, tx);
                AvanzarRevision(c, tx, id);
            }
        }
        // Recording the line id against the operation is what lets Buscar answer a retry with the
        // same id.
        OperacionesRedRepository.Registrar(c, tx, operacion, partidaId,
            operacion.Accion, "recepciones_compartidas", id, partidaId.ToString());
        tx.Commit();
        return partidaId;
    }

    /// <summary>
    /// Overwrites a line's quantity and cost, or deletes it when quitar is set. The caller's
    /// revision must equal the stored one, so an edit based on a screen another register has since
    /// changed is refused; each success bumps the revision by one.
    /// </summary>
    public int CambiarPartida(int id, int revision, int partidaId, decimal cantidad,
                              decimal costoUnitario, bool quitar, OperacionRed operacion)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        var operacionAnterior = OperacionesRedRepository.Buscar(c, tx, operacion);
        if (operacionAnterior is not null) return (int)operacionAnterior;
        var recepcion = LeerEncabezado(c, tx, id);
        ExigirAbierta(recepcion);
        ExigirRevision(recepcion, revision);
        var partida = c.QuerySingleOrDefault<LineaRecepcion>(Partidas + "AND l.id=@partidaId",
            new { id, partidaId }, tx);
        // The line must belong to this reception, because Partidas filters by recepcion_id.
        if (partida is null) throw new ArgumentException("La partida ya no está en la recepción.");
        // Removal skips ValidarCantidad, so the quantity and cost arguments are ignored in that
        // case.
        if (quitar)
            c.Execute("DELETE FROM recepciones_partidas WHERE recepcion_id=@id AND id=@partidaId",
                new { id, partidaId }, tx);
        else
        {
            // Zero is accepted here; Confirmar is the step that rejects zero quantities.
            ValidarCantidad(cantidad, costoUnitario, partida.Unidad);
            c.Execute("""
                UPDATE recepciones_partidas SET cantidad=@cantidad,costo_unitario=@costoUnitario
                        WHERE recepcion_id=@id AND id=@partidaId
                """, new { id, partidaId, cantidad, costoUnitario }, tx);
        }
        AvanzarRevision(c, tx, id);
        OperacionesRedRepository.Registrar(c, tx, operacion, partidaId,
            operacion.Accion, "recepciones_compartidas", id, partidaId.ToString());
        tx.Commit();
        return partidaId;
    }

    /// <summary>
    /// Creates the purchase from the current lines and returns its id. A reception that already has
    /// a purchase returns that id before the revision check, so a late retry from another register
    /// still gets the same purchase.
    /// </summary>
    public int Confirmar(int id, int revision, bool actualizarCosto, OperacionRed operacion)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        var operacionAnterior = OperacionesRedRepository.Buscar(c, tx, operacion);
        if (operacionAnterior is not null) return (int)operacionAnterior;
        var recepcion = LeerEncabezado(c, tx, id);
        if (recepcion.CompraId is { } yaRegistrada) return yaRegistrada;
        ExigirRevision(recepcion, revision);
        var lineas = LeerPartidas(c, tx, id);
        // Every line needs a positive quantity and an active product; an empty reception cannot be
        // confirmed.
        if (lineas.Count == 0 || lineas.Any(l => l.Cantidad <= 0 || !l.Activo))
            throw new ArgumentException("Captura una cantidad positiva para cada producto activo o quita las partidas pendientes.");

        foreach (var linea in lineas) ValidarCantidad(linea.Cantidad, linea.CostoUnitario, linea.Unidad);
        // Stored expiry text "" becomes a null date; any other value is parsed back from the
        // yyyy-MM-dd form Agregar wrote.
        var compra = new Compra
        {
            ProveedorId = recepcion.ProveedorId,
            UsuarioId = operacion.UsuarioId,
            Nota = "Factura " + recepcion.Folio,
            Total = lineas.Sum(l => l.Subtotal),
            Detalles = [.. lineas.Select(l => new DetalleCompra
            {
                ProductoId = l.ProductoId,
                Cantidad = l.Cantidad,
                CostoUnitario = l.CostoUnitario,
                Subtotal = l.Subtotal,
                CodigoLote = l.CodigoLote,
                FechaCaducidad = string.IsNullOrEmpty(l.Caducidad)
                    ? null
                    : DateTime.ParseExact(l.Caducidad, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            })]
        };
        var compraId = CompraRepository.Registrar(c, tx, compra, actualizarCosto, DateTime.Now);
        OperacionesRedRepository.Registrar(c, tx, operacion, compraId,
            "compra", "compras", compraId, compra.Nota);
        // Setting compra_id makes ExigirAbierta fail for later edits and drops the row from
        // Pendientes; the revision bump invalidates screens still holding the old revision.
        c.Execute("UPDATE recepciones_compartidas SET compra_id=@compraId,revision=revision+1 WHERE id=@id",
            new { id, compraId }, tx);
        tx.Commit();
        return compraId;
    }

    /// <summary>
    /// Missing ids surface as ArgumentException rather than a null header.
    /// </summary>
    private static RecepcionCompartida LeerEncabezado(IDbConnection c, IDbTransaction tx, int id) =>
        c.QuerySingleOrDefault<RecepcionCompartida>(Encabezado + "WHERE r.id=@id", new { id }, tx)
        ?? throw new ArgumentException("No se encontró esa recepción.");

    private static List<LineaRecepcion> LeerPartidas(IDbConnection c, IDbTransaction tx, int id) =>
        [.. c.Query<LineaRecepcion>(Partidas + "ORDER BY l.id", new { id }, tx)];

    private static void ExigirAbierta(RecepcionCompartida recepcion)
    {
        if (recepcion.CompraId is not null)
            throw new InvalidOperationException("Esta factura ya se confirmó en otra caja.");
    }

    private static void ExigirRevision(RecepcionCompartida recepcion, int revision)
    {
        if (recepcion.Revision != revision)
            throw new InvalidOperationException(
                "Otra caja modificó la recepción. Revisa las cantidades actualizadas y vuelve a intentar.");
    }

    /// <summary>
    /// Upper bound shared by quantity and unit cost.
    /// </summary>
    private static readonly decimal MaxNumero = 999999999m;

    /// <summary>
    /// Both values must be between zero and MaxNumero; quantity allows three decimals and cost six.
    /// Example: 1.2341 fails because Decimal.Round(1.2341, 3) gives 1.234, which differs from the
    /// input.
    /// </summary>
    private static void ValidarCantidad(decimal cantidad, decimal costo, string? unidad)
    {
        if (cantidad < 0m || cantidad > MaxNumero || Decimal.Round(cantidad, 3) != cantidad)
            throw new ArgumentException("Revisa la cantidad. Admite hasta tres decimales.");
        if (costo < 0m || costo > MaxNumero || Decimal.Round(costo, 6) != costo)
            throw new ArgumentException("Revisa el costo unitario. Debe ser positivo o cero y admite hasta seis decimales.");
    }

    private static void AvanzarRevision(IDbConnection c, IDbTransaction tx, int id) =>
        c.Execute("UPDATE recepciones_compartidas SET revision=revision+1 WHERE id=@id", new { id }, tx);
}
