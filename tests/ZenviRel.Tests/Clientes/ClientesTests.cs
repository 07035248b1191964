/*
 * Exercises the customer side of the store, with a fresh Tienda in each test. It covers creating,
 * listing and giving a customer de baja, and credit sales held to a limit with partial payments.
 * It also covers loyalty points earned and redeemed, a patient's purchase history with the
 * prescription and controlled-drug books, and per-user permission overrides on top of a role.
 * Every test disposes its Tienda, so no data carries over from one test to the next.
 */
using System;
using System.Linq;
using Xunit;
using ZenviRel.Core.Enums;
using ZenviRel.Core.Models;
using ZenviRel.Services;

namespace ZenviRel.Tests.Clientes
{
    public class ClientesTests
    {
        [Fact]
        public void ClienteConDatosFiscales_SeListaActivo_YLaBajaLoOculta()
        {
            using (var t = new Tienda())
            {
                // The name is stored trimmed, as the next assert expects "Ana Torres"; the fiscal
                // fields and the credit limit come back as given.
                int id = t.Clientes.Crear(new Cliente { Nombre = "  Ana Torres ", Rfc = "TOEA800101AB1", Cp = "06600", RegimenFiscal = "608", UsoCfdi = "G03", LimiteCredito = 500m });
                // Listar(true) returns only active customers, so Single also proves that Crear
                // made exactly one.
                var c = t.Clientes.Listar(true).Single();
                Assert.Equal(new object[] { id, "Ana Torres", "TOEA800101AB1", "06600", "608", 500m }, new object[] { c.Id, c.Nombre, c.Rfc, c.Cp, c.RegimenFiscal, c.LimiteCredito });
                // A name of only spaces is refused with ArgumentException rather than stored.
                Assert.Throws<ArgumentException>(() => t.Clientes.Crear(new Cliente { Nombre = " " }));

                // Eliminar is a baja, not a delete: the customer drops out of the active list, yet
                // ObtenerPorId still reads the record.
                t.Clientes.Eliminar(id);
                Assert.Empty(t.Clientes.Listar(true));
                Assert.Equal("Ana Torres", t.Clientes.ObtenerPorId(id).Nombre);
            }
        }

        [Fact]
        public void VentaACredito_AbonoParcial_SaldoYMovimientos_ConLimiteYSinAbonarDeMas()
        {
            using (var t = new Tienda())
            {
                var p = t.Producto("Paracetamol", 35m);
                // The 200 limit leaves room for the first sale: 4 × 35 = 140 on credit.
                int cli = t.Clientes.Crear(new Cliente { Nombre = "Ana", LimiteCredito = 200m });
                var venta = t.Vender(cli, MetodoPago.Credito, Tienda.Linea(p, 4));
                Assert.Equal(140m, t.Credito.Saldo(cli));

                // 140 owed + 70 would pass the 200 limit.
                var ex = Assert.Throws<VentaException>(() => t.Vender(cli, MetodoPago.Credito, Tienda.Linea(p, 2)));
                Assert.Contains("límite de crédito", ex.Message);

                // A card payment with a null register still lowers the balance: RegistrarAbono
                // returns 140 − 50 = 90.
                Assert.Equal(90m, t.Credito.RegistrarAbono(cli, 50m, t.CajeroId, "Abono", MetodoPago.Tarjeta, null));
                // One cent over the 90 owed is refused, so a payment can't push the balance below
                // zero.
                Assert.Throws<InvalidOperationException>(() => t.Credito.RegistrarAbono(cli, 90.01m, t.CajeroId, "Abono", MetodoPago.Efectivo, t.CajaId));
                // Paying exactly the rest in cash against the open register leaves 0.
                Assert.Equal(0m, t.Credito.RegistrarAbono(cli, 90m, t.CajeroId, "Abono", MetodoPago.Efectivo, t.CajaId));

                // Movimientos lists newest first: the two payments, then the sale's charge, which
                // carries the sale's folio. movs[1] is therefore the earlier payment, made by
                // card.
                var movs = t.Credito.Movimientos(cli);
                Assert.Equal(new[] { "abono", "abono", "cargo" }, movs.Select(m => m.Tipo));
                Assert.Equal(venta.Folio, movs.Last().Folio);
                Assert.Equal("tarjeta", movs[1].MetodoPago);
                // Cartera comes back empty once the only balance is back to zero.
                Assert.Empty(t.Credito.Cartera());
            }
        }

        [Fact]
        public void PuntosSeGananPorCadaDiezPesos_YSeCanjeanAlValorDelPunto()
        {
            using (var t = new Tienda())
            {
                // Points are switched on at one point per 10 pesos, and each point is worth 0.50
                // pesos.
                t.Config.GuardarVarios(new System.Collections.Generic.Dictionary<string, string>
                    { ["puntos.activo"] = "1", ["puntos.acumula_por_peso"] = "10", ["puntos.valor_punto"] = "0.5" });
                var p = t.Producto("Vitamina C", 95.50m);
                int cli = t.Clientes.Crear(new Cliente { Nombre = "Ana" });
                // 95.50 / 10 = 9.55, and only the 9 whole points are earned.
                t.Vender(cli, MetodoPago.Efectivo, Tienda.Linea(p, 1));
                Assert.Equal(9m, t.Puntos.Saldo(cli));

                // Redeeming 8 points takes 8 × 0.5 = 4 pesos off, so the total is 95.50 − 4 =
                // 91.50.
                var canje = t.Vender(cli, MetodoPago.Efectivo, 8m, null, Tienda.Linea(p, 1));
                Assert.Equal(4m, canje.DescuentoPuntos);
                Assert.Equal(91.50m, canje.Total);
                // 9 − 8 leaves 1, and the 91.50 sale earns 9 more, so the balance is 10.
                Assert.Equal(1m + 9m, t.Puntos.Saldo(cli));
                // The movement types are sorted only to make the check independent of order.
                Assert.Equal(new[] { "acumula", "acumula", "canje" }, t.Puntos.Movimientos(cli).Select(m => m.Tipo).OrderBy(x => x));
            }
        }

        [Fact]
        public void HistorialDelPaciente_LibroDeRecetas_YLibroDeControlados()
        {
            using (var t = new Tienda())
            {
                // Group II with RequiereReceta makes a controlled drug, while Gasas keeps the
                // default "libre" group.
                var clona = t.Producto("Clonazepam 2mg", 110m, grupo: "II", receta: true);
                var libre = t.Producto("Gasas", 20m);
                int cli = t.Clientes.Crear(new Cliente { Nombre = "Ana" });
                var receta = new Receta { Medico = "Dr. López", Cedula = "1234567", Paciente = "Ana" };
                // A single controlled line is enough for RequiereReceta to return true.
                Assert.True(t.Ventas.RequiereReceta(new[] { Tienda.Linea(clona, 1) }));
                var venta = t.Vender(cli, MetodoPago.Efectivo, 0m, receta, Tienda.Linea(clona, 1), Tienda.Linea(libre, 3));

                Assert.Equal(venta.Folio, t.Ventas.VentasDeCliente(cli).Single().Folio);
                // Quantities are totalled per product for the customer (1 Clonazepam, 3 Gasas) and
                // sorted so the comparison is stable.
                Assert.Equal(new[] { 1m, 3m }, t.Ventas.ProductosDeCliente(cli).Select(h => h.CantidadTotal).OrderBy(x => x));

                // The prescription is filed under the sale's folio, with the doctor and licence
                // number that were given.
                var r = t.Recetas.Listar(DateTime.Today, DateTime.Today).Single();
                Assert.Equal(new[] { venta.Folio, "Dr. López", "1234567" }, new[] { r.Folio, r.Medico, r.Cedula });

                // Only the controlled product enters the libro; the 3 Gasas don't, which is why
                // Single holds.
                var libro = t.Controlados.Libro(DateTime.Today, DateTime.Today).Single();
                Assert.Equal(new object[] { "Clonazepam 2mg", "II", 1m, "Dr. López" }, new object[] { libro.Producto, libro.Grupo, libro.Cantidad, libro.Medico });
                // The balance counts the one unit sold as an outflow.
                var balance = t.Controlados.Balance(DateTime.Today, DateTime.Today).Single();
                Assert.Equal(1m, balance.Salidas);
            }
        }

        [Fact]
        public void CajeroConPin_ElAjusteQuitaUnPermisoDelRol_ConcedeOtro_YHeredarVuelveAlRol()
        {
            using (var t = new Tienda())
            {
                // Carlos gets role 3, the same role as the fixture's cashier.
                int id = t.Usuarios.Crear(new Usuario { Nombre = "Carlos", NombreUsuario = "carlos", RolId = 3 }, "caja123", "");
                t.Usuarios.EstablecerPin(id, "4321");
                Assert.True(t.Usuarios.ObtenerPorId(id).TienePin);

                var permisos = t.Usuarios.ListarPermisos();
                // Permission ids are looked up by key, because overrides are set by id.
                int stock = permisos.Single(p => p.Clave == Permisos.StockSucursalesVer).Id;
                int reportes = permisos.Single(p => p.Clave == Permisos.ReportesVer).Id;
                Assert.Contains(Permisos.StockSucursalesVer, t.Usuarios.PermisosDeRol(3));

                // false takes away a permission the role grants, and true adds one the role lacks.
                t.Usuarios.EstablecerOverride(id, stock, false);
                t.Usuarios.EstablecerOverride(id, reportes, true);
                var efectivos = t.Usuarios.PermisosEfectivos(id);
                Assert.DoesNotContain(Permisos.StockSucursalesVer, efectivos);
                Assert.Contains(Permisos.ReportesVer, efectivos);
                // ObtenerOverrides maps a permission id to its stored flag, so the revoke is kept
                // as false rather than as a missing entry.
                Assert.False(t.Usuarios.ObtenerOverrides(id)[stock]);

                // null clears the override, so the user inherits from the role again.
                t.Usuarios.EstablecerOverride(id, stock, null);
                t.Usuarios.EstablecerOverride(id, reportes, null);
                // Assert.Equal compares in order, so with no overrides left the effective
                // permissions must come back in the role's own order.
                Assert.Equal(t.Usuarios.PermisosDeRol(3), t.Usuarios.PermisosEfectivos(id));
                Assert.Empty(t.Usuarios.ObtenerOverrides(id));
            }
        }
    }
}
