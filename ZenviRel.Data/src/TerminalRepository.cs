/*
 * Tracks workstations on the network. Latido upserts one row per equipo with the current local
 * time, version and user. Listar reads the rows back, turning the stored timestamp text into a
 * DateTime, and Eliminar removes one station.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Dapper;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Data.Repositories;

public class TerminalRepository : RepositoryBase, ITerminalRepository
{
    public TerminalRepository(IDbConnectionFactory factory) : base(factory) { }

    public void Latido(string equipo, string version, string usuario)
    {
        using var c = Open();
        // ON CONFLICT(equipo) needs a unique key on equipo in SQLite; the excluded values
        // overwrite the older heartbeat.
        const string sql = "INSERT INTO terminales (equipo, ultima_actividad, version, usuario) " +
            "VALUES (@equipo, @fecha, @version, @usuario) ON CONFLICT(equipo) DO UPDATE SET " +
            "ultima_actividad = excluded.ultima_actividad, version = excluded.version, usuario = excluded.usuario";
        c.Execute(sql, new
        {
            equipo,
            fecha = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            version,
            usuario
        });
    }

    public List<TerminalRed> Listar()
    {
        var res = new List<TerminalRed>();
        using var c = Open();
        // Rows come back as Dapper dynamic rows, read here through their dictionary interface.
        foreach (IDictionary<string, object?> f in c.Query("SELECT equipo, ultima_actividad, version, usuario FROM terminales ORDER BY equipo"))
        {
            // Tries the exact format Latido writes first and then a general parse; if both fail,
            // avisto is left as DateTime.MinValue.
            if (!DateTime.TryParseExact(Convert.ToString(f["ultima_actividad"]),
                    "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var avisto))
                DateTime.TryParse(Convert.ToString(f["ultima_actividad"]), out avisto);
            res.Add(new TerminalRed
            {
                Equipo = Convert.ToString(f["equipo"])!,
                UltimaActividad = avisto,
                Version = Convert.ToString(f["version"])!,
                Usuario = Convert.ToString(f["usuario"])!
            });
        }
        return res;
    }

    public void Eliminar(string equipo)
    {
        using var c = Open();
        c.Execute("DELETE FROM terminales WHERE equipo = @equipo", new { equipo });
    }
}
