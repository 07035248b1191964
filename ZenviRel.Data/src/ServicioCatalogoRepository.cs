/*
 * Reads and edits the service catalog with optimistic concurrency: each update matches both the id
 * and the revision the caller loaded, and bumps that revision. A stale edit therefore changes no
 * rows and ExigirCambio raises an error. Duplicate names show up as SQLite unique-constraint
 * failures and are rethrown as InvalidOperationException with a readable message.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Microsoft.Data.Sqlite;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Data.Repositories;

public sealed class ServicioCatalogoRepository(IDbConnectionFactory factory)
    : RepositoryBase(factory), IServicioCatalogoRepository
{
    private const string SelectBase = "SELECT id, nombre, precio_centavos, activo, revision FROM servicios_catalogo ";

    public List<ServicioCatalogo> Listar(bool incluirInactivos)
    {
        using var c = Open();
        var filtro = incluirInactivos ? "" : "WHERE activo = 1 ";
        // Active services come first, then by nombre_clave and id for a stable order.
        return [.. c.Query<ServicioCatalogo>(SelectBase + filtro + "ORDER BY activo DESC, nombre_clave, id")];
    }

    public ServicioCatalogo? Obtener(int id)
    {
        using var c = Open();
        return c.QuerySingleOrDefault<ServicioCatalogo>(SelectBase + "WHERE id = @id", new { id });
    }

    public int Crear(string nombre, string nombreClave, long precioCentavos)
    {
        using var c = Open();
        try
        {
            // 2067 is SQLite's extended code for a unique constraint violation; other SQLite
            // errors pass through unchanged.
            return c.ExecuteScalar<int>("INSERT INTO servicios_catalogo (nombre, nombre_clave, precio_centavos) VALUES (@nombre, @nombreClave, @precioCentavos); SELECT last_insert_rowid();",
                new { nombre, nombreClave, precioCentavos });
        }
        catch (SqliteException ex) when (ex.SqliteExtendedErrorCode == 2067)
        {
            throw new InvalidOperationException("Ya existe un servicio con ese nombre. Puedes editarlo o reactivarlo.", ex);
        }
    }

    /// <summary>
    /// Only servicio's Id and Revision are used; the object is not updated, so the caller must
    /// reload it before editing again.
    /// </summary>
    public void Actualizar(ServicioCatalogo servicio, string nombre, string nombreClave, long precioCentavos)
    {
        using var c = Open();
        try
        {
            ExigirCambio(c.Execute("UPDATE servicios_catalogo SET nombre = @nombre, nombre_clave = @nombreClave, " +
                "precio_centavos = @precioCentavos, revision = revision + 1 WHERE id = @Id AND revision = @Revision",
                new { servicio.Id, servicio.Revision, nombre, nombreClave, precioCentavos }));
        }
        catch (SqliteException ex) when (ex.SqliteExtendedErrorCode == 2067)
        {
            throw new InvalidOperationException("Ya existe un servicio con ese nombre.", ex);
        }
    }

    /// <summary>
    /// Uses the same revision check, so toggling a service that another station has just edited
    /// fails.
    /// </summary>
    public void CambiarActivo(ServicioCatalogo servicio, bool activo)
    {
        using var c = Open();
        ExigirCambio(c.Execute("UPDATE servicios_catalogo SET activo = @activo, revision = revision + 1 " +
            "WHERE id = @Id AND revision = @Revision", new { servicio.Id, servicio.Revision, activo }));
    }

    /// <summary>
    /// Zero rows means the revision moved on or the service no longer exists.
    /// </summary>
    private static void ExigirCambio(int filas)
    {
        if (filas != 1)
            throw new InvalidOperationException("Otro equipo cambió el servicio. Vuelve a abrirlo para editar la ficha actual.");
    }
}
