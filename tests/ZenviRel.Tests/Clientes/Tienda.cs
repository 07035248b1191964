/*
 * Builds one store over a temporary database. It creates each repository on the TempDb factory and
 * hands shared instances to the services that read the same data: the customer repository to
 * ClienteService and CreditoService, the sale repository to VentaService and ReporteService, and
 * the product and promotion repositories likewise. It then creates a cashier and opens a register,
 * so every helper sale has a user and a CajaId. The helpers make products, sale lines and whole
 * sales paid with one method, and Dispose removes the database.
 */
using System;
using System.Collections.Generic;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Enums;
using ZenviRel.Core.Models;
using ZenviRel.Data.Repositories;
using ZenviRel.Services;

namespace ZenviRel.Tests.Clientes
{
    /// <summary>The services the customer and report screens use, wired as AppServices wires them, over a TempDb.</summary>
    public sealed class Tienda : IDisposable
    {
        public readonly TempDb Db = new TempDb();
        public readonly ConfiguracionService Config;
        public readonly UsuarioService Usuarios;
        public readonly ProductoService Productos;
        public readonly ClienteService Clientes;
        public readonly CreditoService Credito;
        public readonly PuntosService Puntos;
        public readonly VentaService Ventas;
        public readonly PromocionService Promociones;
        public readonly ReporteService Reportes;
        public readonly RecetaService Recetas;
        public readonly ControladosService Controlados;
        public readonly AuditoriaService Auditoria;
        /// <summary>
        /// Both are set by the constructor: the cashier every helper sale is charged to, and the
        /// register session opened for that cashier.
        /// </summary>
        public readonly int CajeroId, CajaId;

        public Tienda()
        {
            var f = Db.Factory;
            var usuarios = new UsuarioRepository(f);
            var productos = new ProductoRepository(f);
            var clientes = new ClienteRepository(f);
            var promos = new PromocionRepository(f);
            var ventas = new VentaRepository(f);
            Config = new ConfiguracionService(new ConfiguracionRepository(f));
            Usuarios = new UsuarioService(usuarios);
            Productos = new ProductoService(productos, new CategoriaRepository(f), new InventarioRepository(f), Config);
            Clientes = new ClienteService(clientes);
            Credito = new CreditoService(new CreditoRepository(f), clientes);
            Puntos = new PuntosService(new PuntosRepository(f), Config);
            // The fourth argument is null here, while the ticket tests pass a ThermalTicketPrinter
            // in that place. Credit and points are passed in so that credit sales and redemptions
            // work through Vender.
            Ventas = new VentaService(ventas, productos, Config, null, new LoteRepository(f), Credito, Puntos, promos);
            Promociones = new PromocionService(promos);
            Reportes = new ReporteService(ventas, Config);
            Recetas = new RecetaService(new RecetaRepository(f));
            Controlados = new ControladosService(new ControladosRepository(f));
            Auditoria = new AuditoriaService(new AuditoriaRepository(f));
            // The cashier is a role 3 user created with an empty last argument, and its id becomes
            // CajeroId.
            CajeroId = Usuarios.Crear(new Usuario { Nombre = "Cajera Uno", NombreUsuario = "cajera", RolId = 3 }, "secreta", "");
            // The register is opened with 0 as the opening amount.
            CajaId = new CajaService(new CajaRepository(f)).AbrirCaja(CajeroId, 0m).Id;
        }

        public Producto Producto(string nombre, decimal precio, decimal costo = 0m, string grupo = "libre", bool receta = false)
        {
            // Every product starts with 50 in stock, sold by the piece, and its name doubles as
            // the active substance.
            var p = new Producto { Nombre = nombre, PrecioVenta = precio, Costo = costo, Existencia = 50m, Unidad = "pieza",
                GrupoControl = grupo, RequiereReceta = receta, SustanciaActiva = nombre };
            // The id from Crear is copied back so that Linea can refer to the product.
            p.Id = Productos.Crear(p);
            return p;
        }

        /// <summary>
        /// Builds a line at list price, with normal and unit price equal. The stock shown is the
        /// product object's value (50 at creation), not a fresh read.
        /// </summary>
        public static VentaLinea Linea(Producto p, decimal cantidad) => new VentaLinea
        {
            ProductoId = p.Id, Nombre = p.Nombre, Unidad = p.Unidad, Cantidad = cantidad,
            PrecioNormal = p.PrecioVenta, PrecioUnitario = p.PrecioVenta, ExistenciaDisponible = p.Existencia
        };

        /// <summary>
        /// A plain sale, with no points redeemed and no prescription.
        /// </summary>
        public Venta Vender(int? clienteId, MetodoPago metodo, params VentaLinea[] lineas) => Vender(clienteId, metodo, 0m, null, lineas);

        /// <summary>Pays the whole total with one method, after redeeming <paramref name="puntos"/>.</summary>
        public Venta Vender(int? clienteId, MetodoPago metodo, decimal puntos, Receta receta, params VentaLinea[] lineas)
        {
            var lista = new List<VentaLinea>(lineas);
            // The total is computed with the points' peso value taken off; for example, 8 points
            // at 0.5 give 4, so 95.50 becomes 91.50.
            decimal total = Ventas.CalcularTotales(lista, Puntos.ValorEnPesos(puntos)).Total;
            // Pays exactly that total with a single payment, and the out value is discarded.
            return Ventas.RegistrarVenta(lista, new List<PagoInput> { new PagoInput(metodo, total) }, 0m, CajeroId, CajaId,
                out _, clienteId, puntos, receta);
        }

        public void Dispose() => Db.Dispose();
    }
}
