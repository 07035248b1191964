/*
 * Wires the sales-counter services on one TempDb and creates its repositories once so they are
 * shared: VentaService gets the same product, lot and promotion repositories that ProductoService,
 * LoteService and PromocionService use, and CreditoService shares ClienteService's repository.
 * Helpers create products and lots, build ticket lines, open a register, register sales and read
 * or run SQL on the same database. Dispose removes the database.
 */
using System;
using System.Collections.Generic;
using Dapper;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Enums;
using ZenviRel.Core.Models;
using ZenviRel.Data.Repositories;
using ZenviRel.Services;

namespace ZenviRel.Tests.Ventas
{
    /// <summary>The sales services wired as AppServices.Crear wires them, on a fresh database, with an administrator.</summary>
    internal sealed class Mostrador : IDisposable
    {
        /// <summary>
        /// Owned by this instance and removed in Dispose.
        /// </summary>
        public readonly TempDb Db = new TempDb();
        public readonly ConfiguracionService Config;
        public readonly ProductoService Productos;
        public readonly LoteService Lotes;
        public readonly CajaService Caja;
        public readonly ClienteService Clientes;
        public readonly CreditoService Credito;
        public readonly PuntosService Puntos;
        public readonly PromocionService Promociones;
        public readonly PendienteService Pendientes;
        public readonly VentaService Ventas;
        public readonly int Usuario;

        public Mostrador()
        {
            var f = Db.Factory;
            var productos = new ProductoRepository(f);
            var clientes = new ClienteRepository(f);
            var lotes = new LoteRepository(f);
            var promos = new PromocionRepository(f);
            Config = new ConfiguracionService(new ConfiguracionRepository(f));
            Productos = new ProductoService(productos, new CategoriaRepository(f), new InventarioRepository(f), Config);
            Lotes = new LoteService(lotes, Config);
            Caja = new CajaService(new CajaRepository(f));
            Clientes = new ClienteService(clientes);
            Credito = new CreditoService(new CreditoRepository(f), clientes);
            Puntos = new PuntosService(new PuntosRepository(f), Config);
            Promociones = new PromocionService(promos);
            Pendientes = new PendienteService(new PendienteRepository(f));
            Ventas = new VentaService(new VentaRepository(f), productos, Config, null, lotes, Credito, Puntos, promos);
            // Every sale and cash helper acts as this administrator.
            Usuario = new AuthService(new UsuarioRepository(f)).AsegurarUsuarioAdmin().Id;
        }

        /// <summary>
        /// The key is also the name, and the barcode is "750" plus the key, so Producto("PARA",
        /// ...) scans as "750PARA"; the tests also scan bare keys such as "SHAMP".
        /// </summary>
        public int Producto(string clave, decimal precio, decimal existencia, decimal iva = 0m, bool receta = false, string sustancia = null,
            decimal? mayoreo = null)
            => Productos.Crear(new Producto { Clave = clave, CodigoBarras = "750" + clave, Nombre = clave, PrecioVenta = precio, PrecioMayoreo = mayoreo,
                Existencia = existencia, IvaTasa = iva, RequiereReceta = receta, SustanciaActiva = sustancia });

        /// <summary>
        /// Expiry is counted from today, so a negative diasCaducidad gives a lot that has already
        /// expired; for example, -3 expired three days ago.
        /// </summary>
        public int Lote(int producto, string codigo, int diasCaducidad, decimal cantidad)
            => Lotes.Guardar(new Lote { ProductoId = producto, CodigoLote = codigo, FechaCaducidad = DateTime.Today.AddDays(diasCaducidad), Cantidad = cantidad });

        /// <summary>A ticket line as the sales screen builds it from a scanned product.</summary>
        public VentaLinea Linea(string codigo, decimal cantidad = 1m)
        {
            // Fills the line from the product the scan finds. PrecioUnitario starts at the normal
            // price so that CalcularTotales can later put in a promotion or wholesale price, as
            // ReglasVentaTests checks.
            var p = Productos.InterpretarEscaneo(codigo).Producto;
            return new VentaLinea { ProductoId = p.Id, CodigoBarras = p.CodigoBarras, Nombre = p.Nombre, Unidad = p.Unidad,
                PrecioNormal = p.PrecioVenta, PrecioUnitario = p.PrecioVenta, PrecioMayoreo = p.PrecioMayoreo, Cantidad = cantidad,
                ExistenciaDisponible = p.Existencia, IvaTasa = p.IvaTasa, RequiereReceta = p.RequiereReceta };
        }

        /// <summary>
        /// A line with no ProductoId, such as a service, with a large available stock.
        /// </summary>
        public static VentaLinea Manual(string descripcion, decimal precio, decimal cantidad = 1m)
            => new VentaLinea { Nombre = descripcion, Unidad = "pieza", PrecioNormal = precio, PrecioUnitario = precio, Cantidad = cantidad, ExistenciaDisponible = 999999 };

        public int AbrirCaja(decimal fondo = 0m) => Caja.AbrirCaja(Usuario, fondo).Id;

        public Venta Vender(int caja, IList<VentaLinea> lineas, decimal efectivo, decimal tarjeta = 0m, decimal credito = 0m,
            int? cliente = null, decimal puntos = 0m, decimal descuentoGeneral = 0m, Receta receta = null)
        {
            // All three methods are always sent, including those with a zero amount.
            var pagos = new List<PagoInput> { new PagoInput(MetodoPago.Efectivo, efectivo), new PagoInput(MetodoPago.Tarjeta, tarjeta),
                new PagoInput(MetodoPago.Credito, credito) };
            return Ventas.RegistrarVenta(lineas, pagos, descuentoGeneral, Usuario, caja, out _, cliente, puntos, receta);
        }

        /// <summary>
        /// Each query opens and closes its own connection.
        /// </summary>
        public T Valor<T>(string sql, object p = null)
        {
            using (var c = Db.Factory.CreateOpenConnection()) return c.ExecuteScalar<T>(sql, p);
        }

        public void Ejecutar(string sql)
        {
            using (var c = Db.Factory.CreateOpenConnection()) c.Execute(sql);
        }

        public void Dispose() => Db.Dispose();
    }
}
