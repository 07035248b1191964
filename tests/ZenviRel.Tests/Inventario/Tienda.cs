/*
 * Builds one register's repositories and services over a SQLite file so tests can call them
 * directly, then signs in the administrator and hands that session to the shared receiving
 * service. Passing an existing Tienda reuses its TempDb, which gives a second register on the same
 * file with its own connection factory and services. Only the instance that created the TempDb
 * deletes it on Dispose.
 */
using System;
using ZenviRel.Core.Models;
using ZenviRel.Data.Database;
using ZenviRel.Data.Repositories;
using ZenviRel.Services;

namespace ZenviRel.Tests.Inventario
{
    /// <summary>
    /// The inventory and purchase services wired as AppServices.Crear wires them, over a TempDb,
    /// with the administrator signed in. A second Tienda on the same folder is another register.
    /// </summary>
    sealed class Tienda : IDisposable
    {
        public readonly TempDb Db;
        public readonly SqliteConnectionFactory Factory;
        public readonly ConfiguracionService Config;
        public readonly ProductoService Productos;
        public readonly LoteService Lotes;
        public readonly MermaService Mermas;
        public readonly CompraService Compras;
        public readonly ProveedorService Proveedores;
        public readonly ReporteService Reportes;
        public readonly RecepcionCompartidaService Recepciones;
        public readonly Usuario Admin;
        /// <summary>
        /// True when this instance created Db; a sharing instance must not dispose a database the
        /// other instance still uses.
        /// </summary>
        private readonly bool _propia;

        public Tienda(Tienda compartida = null)
        {
            _propia = compartida == null;
            Db = compartida?.Db ?? new TempDb();
            Factory = new SqliteConnectionFactory(Db.Path, true);
            var productos = new ProductoRepository(Factory);
            var lotes = new LoteRepository(Factory);
            var inventario = new InventarioRepository(Factory);
            var usuarios = new UsuarioRepository(Factory);
            Config = new ConfiguracionService(new ConfiguracionRepository(Factory));
            Productos = new ProductoService(productos, new CategoriaRepository(Factory), inventario, Config);
            Lotes = new LoteService(lotes, Config);
            Mermas = new MermaService(new MermaRepository(Factory), lotes, inventario);
            Compras = new CompraService(new CompraRepository(Factory), lotes);
            Proveedores = new ProveedorService(new ProveedorRepository(Factory));
            Reportes = new ReporteService(new VentaRepository(Factory), Config);
            var auth = new AuthService(usuarios);
            auth.AsegurarUsuarioAdmin();
            // The admin account is ensured first so that Login can find it; Admin is the user that
            // Login returns.
            Admin = auth.Login("admin", "admin123");
            var sesion = new AppSession();
            // The session carries the admin's permissions, and RecepcionCompartidaService receives
            // it together with auth and the user service.
            sesion.Iniciar(Admin, auth.ObtenerPermisos(Admin.Id));
            Recepciones = new RecepcionCompartidaService(Factory, sesion, auth, new UsuarioService(usuarios), Productos);
        }

        public Producto Producto(string codigo, decimal existencia, decimal costo = 10m, string unidad = "pieza")
        {
            var p = new Producto { CodigoBarras = codigo, Nombre = "Producto " + codigo, PrecioVenta = 25m, Costo = costo, Existencia = existencia, Unidad = unidad };
            p.Id = Productos.Crear(p);
            // Returns the product re-read by id, so callers see the stored values and not the
            // object built here.
            return Productos.ObtenerPorId(p.Id);
        }

        public Lote Lote(int productoId, string codigo, decimal cantidad, int diasParaCaducar)
        {
            // Expiry is counted from today, so a negative diasParaCaducar gives a lot that has
            // already expired.
            var l = new Lote { ProductoId = productoId, CodigoLote = codigo, Cantidad = cantidad, FechaCaducidad = DateTime.Today.AddDays(diasParaCaducar) };
            return Lotes.ObtenerPorId(Lotes.Guardar(l));
        }

        public void Dispose() { if (_propia) Db.Dispose(); }
    }
}
