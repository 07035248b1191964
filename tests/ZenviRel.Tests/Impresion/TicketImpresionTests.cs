/*
 * Checks the raw bytes of a printed ticket: the fixed ESC/POS start, the closing feed and cut with
 * the drawer pulse only for a cash payment, and the separator width for the chosen paper.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using ZenviRel.Core.Models;
using ZenviRel.Data.Repositories;
using ZenviRel.Printing;
using ZenviRel.Services;

namespace ZenviRel.Tests.Impresion
{
    public class TicketImpresionTests
    {
        // The sale ticket goes through VentaService.ConstruirTicket and ThermalTicketPrinter to the
        // spooler stand-in (stubs/Impresora), which writes the RAW document to ZENVIREL_IMPRESORA_DIR.
        [Theory]
        [InlineData(58, "efectivo", true)]
        [InlineData(80, "tarjeta", false)]
        public void ImprimirTicket_MandaElEscPosDelAnchoYElPulsoDelCajonSoloEnEfectivo(int ancho, string metodo, bool cajon)
        {
            using (var db = new TempDb())
            {
                string carpeta = Path.Combine(db.Folder, "impresora");
                // The output folder is set for the whole process before the printer runs.
                Environment.SetEnvironmentVariable("ZENVIREL_IMPRESORA_DIR", carpeta);
                var config = new ConfiguracionService(new ConfiguracionRepository(db.Factory));
                config.Guardar("ticket.ancho", ancho.ToString());
                config.Guardar("ticket.impresora", "Caja 1");
                config.Guardar("negocio.nombre", "Farmacia Prueba");
                var ventas = new VentaService(new VentaRepository(db.Factory), new ProductoRepository(db.Factory), config, new ThermalTicketPrinter());

                // The sale is built only in memory and never registered.
                var venta = new Venta { Folio = "A-0001", Fecha = new DateTime(2025, 3, 4, 10, 30, 0), Subtotal = 51m, Total = 51m };
                venta.Detalles.Add(new DetalleVenta { Descripcion = "Paracetamol 500 mg", Cantidad = 2, PrecioUnitario = 25.50m, Subtotal = 51m });
                venta.Pagos.Add(new PagoVenta { Metodo = metodo, Monto = 51m });
                ventas.ImprimirTicket(ventas.ConstruirTicket(venta, "Ana", 51m, 0m));

                // The file name ends with the printer name, with its space turned into an
                // underscore.
                byte[] bytes = File.ReadAllBytes(Directory.GetFiles(carpeta, "*-Caja_1.prn").Single());
                // The expected start is init, code page 858, then centred alignment.
                byte[] inicio = EscPos.Init().Concat(EscPos.CodePage858()).Concat(EscPos.Align(1)).ToArray();
                // The expected end is three line feeds and a cut, then the drawer pulse only when
                // cajon is true, which is the cash case.
                byte[] final = EscPos.Feed(3).Concat(EscPos.Cut()).Concat(cajon ? EscPos.AbrirCajon() : new byte[0]).ToArray();
                Assert.Equal(inicio, bytes.Take(inicio.Length));
                Assert.Equal(final, bytes.Skip(bytes.Length - final.Length));

                // The bytes are decoded with code page 858, the same page selected at the start.
                string texto = Encoding.GetEncoding(858).GetString(bytes);
                // The separator fills one line: 32 characters at 58 mm and 48 at 80 mm.
                Assert.Contains("\n" + new string('-', ancho == 58 ? 32 : 48) + "\n", texto);
                Assert.Contains("\nFolio: A-0001\n", texto);
                Assert.Contains("\nParacetamol 500 mg\n", texto);
            }
        }
    }
}
