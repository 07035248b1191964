/*
 * Stores prescriptions and reads them back with the folio of the sale they belong to, if any.
 * Crear uses the current local time when Fecha is unset and returns the new id.
 */
using System;
using System.Collections.Generic;
using Dapper;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Data.Repositories;

public class RecetaRepository : RepositoryBase, IRecetaRepository
{
    /// <summary>
    /// The LEFT JOIN keeps prescriptions with no matching sale; their Folio comes back null.
    /// </summary>
    private const string SelectBase = "SELECT r.id, r.venta_id, r.medico, r.cedula, r.paciente, r.diagnostico, r.imagen_path AS ImagenPath, r.fecha, v.folio AS Folio FROM recetas r LEFT JOIN ventas v ON v.id = r.venta_id ";

    public RecetaRepository(IDbConnectionFactory factory) : base(factory) { }

    public int Crear(Receta r)
    {
        using var c = Open();
        const string sql = "INSERT INTO recetas (venta_id, medico, cedula, paciente, diagnostico, imagen_path, fecha) " +
                           "VALUES (@VentaId, @Medico, @Cedula, @Paciente, @Diagnostico, @ImagenPath, @Fecha); SELECT last_insert_rowid();";
        return c.ExecuteScalar<int>(sql, new { r.VentaId, r.Medico, r.Cedula, r.Paciente, r.Diagnostico, r.ImagenPath,
            Fecha = r.Fecha == default ? DateTime.Now : r.Fecha });
    }

    public List<Receta> Listar(DateTime desde, DateTime hasta)
    {
        using var c = Open();
        // Both bounds are inclusive and are sent as formatted text, so they compare against the
        // stored fecha as text.
        return [.. c.Query<Receta>(SelectBase + "WHERE r.fecha >= @desde AND r.fecha <= @hasta ORDER BY r.fecha DESC", new
        {
            desde = desde.ToString("yyyy-MM-dd HH:mm:ss"),
            hasta = hasta.ToString("yyyy-MM-dd HH:mm:ss")
        })];
    }

    public Receta? ObtenerPorVenta(int ventaId)
    {
        using var c = Open();
        // Returns null when the sale has no prescription.
        return c.QueryFirstOrDefault<Receta>(SelectBase + "WHERE r.venta_id = @ventaId", new { ventaId });
    }
}
