/*
 * Stores and reads user accounts, roles and permissions in a SQL database through Dapper, opening
 * a new connection on each call through the inherited Open. An account counts as an administrator
 * when it is active and holds usuarios.administrar, either through its own allow override or
 * through its role without a deny override. Each write that can change that status runs in one
 * transaction: it counts administrators and PIN-holding administrators first, applies the change,
 * then calls the checks with the same connection and transaction. If a check throws, Commit is
 * never reached, so the change is not kept.
 */
using System;

using System.Collections.Generic;

using System.Data;

using System.Linq;

using Dapper;

using ZenviRel.Core.Interfaces;

using ZenviRel.Core.Models;



namespace ZenviRel.Data.Repositories

{

  public class UsuarioRepository : RepositoryBase, IUsuarioRepository

  {

        public UsuarioRepository(IDbConnectionFactory factory) : base(factory) { }


        /// <summary>
        /// Columns are aliased to match the Usuario properties (NombreUsuario, RolNombre), and the
        /// inner join drops users whose rol_id has no row in roles; the trailing space lets WHERE
        /// or ORDER BY be appended directly.
        /// </summary>
        private const string SelectBase =

            "SELECT u.id, u.nombre, u.usuario AS NombreUsuario, u.password_hash, u.salt, u.pin_hash, u.rol_id, u.activo, " +

            "u.fecha_creacion, r.nombre AS RolNombre " +

            "FROM usuarios u JOIN roles r ON r.id = u.rol_id ";


        private const string AdministradorSql =
            "FROM usuarios u JOIN permisos p ON p.clave = @permiso " +
            "WHERE u.activo = 1 AND (EXISTS (" +
            "SELECT 1 FROM usuario_permisos up WHERE up.usuario_id=u.id AND up.permiso_id=p.id AND up.permitido=1) " +
            "OR (EXISTS (SELECT 1 FROM rol_permisos rp WHERE rp.rol_id=u.rol_id AND rp.permiso_id=p.id) AND NOT EXISTS " +
            "(SELECT 1 FROM usuario_permisos up WHERE up.usuario_id=u.id AND up.permiso_id=p.id AND up.permitido=0)))";



    /// <summary>
    /// QueryFirstOrDefault gives null when no row matches the id.
    /// </summary>
    public Usuario ObtenerPorId(int id)

    {

      using (var c = Open())

        return c.QueryFirstOrDefault<Usuario>(SelectBase + "WHERE u.id = @id", new { id });

    }



    /// <summary>
    /// COLLATE NOCASE makes the lookup case-insensitive, so "Ana" finds a stored "ana".
    /// </summary>
    public Usuario ObtenerPorNombreUsuario(string nombreUsuario)

    {

      using (var c = Open())

        return c.QueryFirstOrDefault<Usuario>(

            SelectBase + "WHERE u.usuario = @nombreUsuario COLLATE NOCASE", new { nombreUsuario });

    }



    public List<Usuario> Listar(bool incluirInactivos)

    {

      using (var c = Open())

      {

        // With inactive users included the filter is empty and ORDER BY follows SelectBase
        // directly.
        string filtro = incluirInactivos ? "" : "WHERE u.activo = 1 ";

        return c.Query<Usuario>(SelectBase + filtro + "ORDER BY u.nombre").ToList();

      }

    }



    public int Crear(Usuario u)

    {

      using (var c = Open())

      using (var tx = c.BeginTransaction())

      {

        // The insert and last_insert_rowid run in one command, so the scalar result is the new row
        // id; an unset FechaCreacion becomes the local current time.
        int id = c.ExecuteScalar<int>(

            "INSERT INTO usuarios (nombre, usuario, password_hash, salt, pin_hash, rol_id, activo, fecha_creacion) " +

            "VALUES (@Nombre, @NombreUsuario, @PasswordHash, @Salt, @PinHash, @RolId, @Activo, @FechaCreacion); " +

            "SELECT last_insert_rowid();",

            new { u.Nombre, u.NombreUsuario, u.PasswordHash, u.Salt, u.PinHash, u.RolId,

                  Activo = u.Activo ? 1 : 0,

                  FechaCreacion = u.FechaCreacion == default(DateTime) ? DateTime.Now : u.FechaCreacion }, tx
                  
                  );

                // Runs before Commit, so an active new account that is an administrator without a
                // PIN is rejected and the insert is not kept.
                AsegurarPinAdministrativo(c, tx, id);
                tx.Commit();

                return id;
      }

    }



    public void Actualizar(Usuario u)

    {

      using (var c = Open())

      using (var tx = c.BeginTransaction())

      {

                // Both counts are taken before the update because AsegurarAdministradorRestante
                // compares them with the state after it.
                int administradoresAntes = ContarAdministradores(c, tx);
                int pinesAntes = ContarAdministradores(c, tx, true);

                // Read before the update, so the PIN check below runs only when the account was
                // not an administrator before. Example: a PIN-less account moved into a role with
                // usuarios.administrar makes the check throw.
                bool eraAdministrador = EsAdministrador(c, tx, u.Id);

        // Password, salt, PIN and creation date are not touched here; CambiarPassword and
        // CambiarPin change them.
        c.Execute(

            "UPDATE usuarios SET nombre = @Nombre, usuario = @NombreUsuario, rol_id = @RolId, activo = @Activo WHERE id = @Id",

                    new { u.Nombre, u.NombreUsuario, u.RolId, Activo = u.Activo ? 1 : 0, u.Id}, tx);

                if (!eraAdministrador)

                    AsegurarPinAdministrativo(c, tx, u.Id);

                // Example: the only active administrator is set inactive, before is 1 and after is
                // 0, so it throws and nothing is committed.
                AsegurarAdministradorRestante(c, tx, administradoresAntes, pinesAntes);



                tx.Commit();

            }

    }



    /// <summary>
    /// No transaction and no row-count check: an unknown id updates nothing and returns normally.
    /// </summary>
    public void CambiarPassword(int usuarioId, string passwordHash, string salt)

    {

      using (var c = Open())

        c.Execute("UPDATE usuarios SET password_hash = @passwordHash, salt = @salt WHERE id = @usuarioId",

                  new { usuarioId, passwordHash, salt });

    }



    public void CambiarPin(int usuarioId, string pinHash)

    {

      using (var c = Open())

      using (var tx = c.BeginTransaction())

      {

                // A null, empty or whitespace PIN is refused only for an active administrator;
                // other accounts may clear theirs.
                if (string.IsNullOrWhiteSpace(pinHash) && EsAdministrador(c, tx, usuarioId))

                    throw new InvalidOperationException(

                        "No se puede quitar el PIN de una cuenta administradora activa. Puedes cambiarlo por otro PIN.");

                // Execute returns the affected row count; anything other than 1 means the id was
                // not found, and the exception skips Commit.
                if (c.Execute("UPDATE usuarios SET pin_hash = @pinHash WHERE id = @usuarioId",

                    new { usuarioId, pinHash }, tx) != 1)

                    throw new ArgumentException("La cuenta ya no existe.");

                tx.Commit();

            }

    }



        public void CambiarActivo(int usuarioId, bool activo)

    {

            using (var c = Open())

            using (var tx = c.BeginTransaction())

            {

                // Counted before the change, for the same before/after comparison as in
                // Actualizar.
                int administradoresAntes = ContarAdministradores(c, tx);
                int pinesAntes = ContarAdministradores(c, tx, true);

                c.Execute("UPDATE usuarios SET activo = @activo WHERE id = @usuarioId",
                          new { usuarioId, activo = activo ? 1 : 0 }, tx);

                // Only activation can produce an active administrator without a PIN; deactivation
                // is caught by the remaining-administrator check instead.
                if (activo)

                    AsegurarPinAdministrativo(c, tx, usuarioId);

                AsegurarAdministradorRestante(c, tx, administradoresAntes, pinesAntes);

                tx.Commit();

            }

        }



    /// <summary>
    /// Role permissions minus those the user denies, united with permissions the user explicitly
    /// allows. UNION removes duplicate keys, and the set compares case-insensitively. Unlike
    /// AdministradorSql, this does not look at activo.
    /// </summary>
    public HashSet<string> ObtenerPermisos(int usuarioId)

    {

      using (var c = Open())

      {

        const string sql =

            "SELECT p.clave FROM permisos p " +

            "JOIN rol_permisos rp ON rp.permiso_id = p.id " +

            "JOIN usuarios u ON u.rol_id = rp.rol_id " +

                      "WHERE u.id = @usuarioId   AND NOT EXISTS (SELECT 1 FROM usuario_permisos up " +

                      "                   WHERE up.usuario_id = u.id AND up.permiso_id = p.id AND up.permitido = 0) " +

                      "UNION " +

                      "SELECT p.clave FROM permisos p " +

                      "JOIN usuario_permisos up ON up.permiso_id = p.id " +

                      "WHERE up.usuario_id = @usuarioId AND up.permitido = 1";

                return new HashSet<string>(c.Query<string>(sql, new { usuarioId }), StringComparer.OrdinalIgnoreCase);

      }

    }



    public List<Rol> ListarRoles()

    {

      using (var c = Open())

        return c.Query<Rol>("SELECT id, nombre, descripcion FROM roles ORDER BY id").ToList();

    }



    public List<Permiso> ListarPermisos()

    {

      using (var c = Open())

        return c.Query<Permiso>("SELECT id, clave, descripcion FROM permisos ORDER BY id").ToList();

    }



    /// <summary>
    /// Only the role's own grants; user overrides are not applied.
    /// </summary>
    public HashSet<string> ObtenerPermisosDeRol(int rolId)

    {

      using (var c = Open())

        return new HashSet<string>(

            c.Query<string>("SELECT p.clave FROM permisos p " +

                            "JOIN rol_permisos rp ON rp.permiso_id = p.id WHERE rp.rol_id = @rolId",

                            new { rolId }), StringComparer.OrdinalIgnoreCase);

    }



    /// <summary>
    /// Maps permiso_id to true when permitido is 1 and false otherwise; permissions with no
    /// override are absent from the map.
    /// </summary>
    public Dictionary<int, bool> ObtenerOverrides(int usuarioId)

    {

      var map = new Dictionary<int, bool>();

      using (var c = Open())

        foreach (var row in c.Query("SELECT permiso_id, permitido FROM usuario_permisos WHERE usuario_id = @usuarioId",

                                    new { usuarioId }))

          map[Convert.ToInt32(row.permiso_id)] = Convert.ToInt32(row.permitido) == 1;



      return map;

    }



    /// <summary>
    /// null deletes the override so the role decides again; true or false inserts or updates it,
    /// and ON CONFLICT needs a unique key on (usuario_id, permiso_id).
    /// </summary>
    public void EstablecerOverride(int usuarioId, int permisoId, bool? permitido)

    {

      using (var c = Open())

      using (var tx = c.BeginTransaction())

      {

                int administradoresAntes = ContarAdministradores(c, tx);
                int pinesAntes = ContarAdministradores(c, tx, true);

                bool eraAdministrador = EsAdministrador(c, tx, usuarioId);

        if (permitido == null)

          c.Execute("DELETE FROM usuario_permisos WHERE usuario_id = @usuarioId AND permiso_id = @permisoId",

                    new { usuarioId, permisoId }, tx);

        else

          c.Execute("INSERT INTO usuario_permisos (usuario_id, permiso_id, permitido) " +

                    "VALUES (@usuarioId, @permisoId, @valor) " +

                    "ON CONFLICT(usuario_id, permiso_id) DO UPDATE SET permitido = excluded.permitido",

                    new { usuarioId, permisoId, valor = permitido.Value ? 1 : 0 }, tx);

                // Example: allowing usuarios.administrar for a PIN-less account makes it an
                // administrator, so this throws.
                if (!eraAdministrador)

                    AsegurarPinAdministrativo(c, tx, usuarioId);

                // Example: denying usuarios.administrar to the last administrator leaves zero, so
                // this throws.
                AsegurarAdministradorRestante(c, tx, administradoresAntes, pinesAntes);
                tx.Commit();

            }

    }

        // Las consultas que cuentan administradores reciben c/tx desde el
        // llamador. La guardia corre DENTRO de la misma transaccion en la que
        // se hace el cambio.
        //
        // conPin=false -> cuenta activa con permiso usuarios.administrar.
        // conPin=true  -> cuenta que ademas tiene PIN: es la que realmente puede
        //                 autorizar operaciones sensibles en caja.
        private static int ContarAdministradores(IDbConnection c, IDbTransaction tx,
                                                 bool conPin = false)
        {
            // The conPin condition treats null, empty and whitespace-only pin_hash as no PIN, and
            // it is added after the closing parenthesis of the permission test.
            string sql = "SELECT COUNT(*) " + AdministradorSql +
                         (conPin ? " AND COALESCE(TRIM(u.pin_hash), '') <> ''" : "");
            return c.ExecuteScalar<int>(sql, new { permiso = "usuarios.administrar" }, tx);
        }

        /// <summary>
        /// Same rule as the count, narrowed to one id; an inactive account gives false.
        /// </summary>
        private static bool EsAdministrador(IDbConnection c, IDbTransaction tx, int usuarioId)
        {
            return c.ExecuteScalar<int>("SELECT COUNT(*) " + AdministradorSql + " AND u.id=@usuarioId",
                                        new { permiso = "usuarios.administrar", usuarioId }, tx) > 0;
        }

        /// <summary>
        /// Throws only when the account is an active administrator with a blank PIN;
        /// non-administrators and inactive accounts pass.
        /// </summary>
        private static void AsegurarPinAdministrativo(IDbConnection c, IDbTransaction tx, int usuarioId)
        {
            if (c.ExecuteScalar<int>(
                    "SELECT COUNT(*) " + AdministradorSql + " AND u.id=@usuarioId AND COALESCE(TRIM(u.pin_hash), '') = ''",
                    new { permiso = "usuarios.administrar", usuarioId }, tx) > 0)
                throw new InvalidOperationException(
                    "Asigna un PIN a esta cuenta antes de darle acceso administrativo o activarla.");
        }

        // Hay dos umbrales independientes porque no es lo mismo:
        //  - que ninguna cuenta pueda administrar usuarios (sin permiso)
        //  - que ninguna cuenta pueda autorizar en caja (sin PIN)
        //
        // Se evaluan sobre el estado ANTERIOR al cambio: si antes no habia
        // ninguna cuenta de ese tipo, no se culpa a la operacion actual.
        private static void AsegurarAdministradorRestante(IDbConnection c, IDbTransaction tx,
                                                          int administradoresAntes, int pinesAntes)
        {
            // Example: 2 before and 1 after passes; 0 before and 0 after also passes because of
            // the first condition.
            if (administradoresAntes > 0 && ContarAdministradores(c, tx) == 0)
                throw new InvalidOperationException(
                    "Debe quedar al menos una cuenta activa con permiso para administrar usuarios.");
            if (pinesAntes > 0 && ContarAdministradores(c, tx, true) == 0)
                throw new InvalidOperationException(
                    "Debe quedar al menos una cuenta administradora activa con PIN para autorizar acciones.");
        }
    }

}
