/*
 * Flattens sales into one row per concept, each carrying the receiver's fiscal data. It then
 * either hands the rows to CsvExporter.ExportarTabla or builds two sheets for
 * XlsxExporter.Escribir. Both outputs use the Encabezados column order, and both put the
 * sale-level totals only on the first row of each sale, so summing a column gives each sale once.
 * A sale with no concepts still gets one row holding its totals. The CSV path formats numbers
 * itself with the invariant culture, while the Excel path passes raw values and nulls to the
 * sheet.
 */
using System.Collections.Generic;
using System.Globalization;
using ZenviRel.Core.Dtos;

namespace ZenviRel.Reports
{
    /// <summary>
    /// Exporta las ventas del rango con el detalle que un contador / portal de timbrado necesita:
    /// una fila por concepto (producto) y los datos fiscales del receptor. NO es un CFDI: es la
    /// materia prima para que se facture por el canal oficial.
    /// </summary>
    public static class FacturacionExporter
    {
        /// <summary>
        /// Thirteen columns. Fila and the det.Fila calls must supply their values in exactly this
        /// order.
        /// </summary>
        private static readonly string[] Encabezados =
        {
            "Folio", "Fecha", "RFC receptor", "Cliente", "Concepto", "Cantidad",
            "Precio unitario", "Importe", "Subtotal venta", "Descuento venta", "IVA venta",
            "Total venta", "Formas de pago"
        };

        public static void ExportarCsv(IList<VentaFacturacion> ventas, string rfcEmisor, string negocio,
                                       System.DateTime desde, System.DateTime hasta, string ruta)
        {
            var filas = new List<IList<string>>();
            foreach (var v in ventas)
            {
                // A null concept list is handled the same as an empty one.
                int n = v.Conceptos != null ? v.Conceptos.Count : 0;
                if (n == 0)
                {
                    // Venta sin desglose de conceptos: una fila de cabecera.
                    filas.Add(Fila(v, true, "", "", "", ""));
                    continue;
                }
                for (int i = 0; i < n; i++)
                {
                    // Quantity keeps between two and six decimals with a dot separator: 2 becomes
                    // "2.00" and 0.125 becomes "0.125".
                    var c = v.Conceptos[i];
                    // Los totales de la venta sólo se repiten en la PRIMERA fila de cada ticket:
                    // así sumar la columna no duplica la venta.
                    filas.Add(Fila(v, i == 0,
                        c.Descripcion ?? "", c.Cantidad.ToString("0.00####", CultureInfo.InvariantCulture),
                        Num(c.PrecioUnitario), Num(c.Importe)));
                }
            }

            // The title goes into a single cell. Campo quotes it if the business name or RFC
            // contains a comma.
            var titulo = "Exportacion para facturar  -  " + negocio + " (RFC emisor " + rfcEmisor + ")  -  " +
                         desde.ToString("dd/MM/yyyy") + " a " + hasta.ToString("dd/MM/yyyy") +
                         "   |   NOTA: este archivo NO es un CFDI; entregalo a tu contador o portal para timbrar.";

            CsvExporter.ExportarTabla(titulo, Encabezados, filas, ruta);
        }

        /// <summary>
        /// Null folio, RFC or client name become empty strings. The five sale-level columns are
        /// filled only when primera is true and left empty on later rows of the same sale.
        /// </summary>
        private static IList<string> Fila(VentaFacturacion v, bool primera,
                                          string concepto, string cant, string precio, string importe)
        {
            return new List<string>
            {
                v.Folio ?? "",
                v.Fecha.ToString("dd/MM/yyyy HH:mm"),
                v.ClienteRfc ?? "",
                v.ClienteNombre ?? "",
                concepto,
                cant,
                precio,
                importe,
                primera ? Num(v.Subtotal) : "",
                primera ? Num(v.Descuento) : "",
                primera ? Num(v.Impuesto) : "",
                primera ? Num(v.Total) : "",
                primera ? (v.FormasPago ?? "") : ""
            };
        }

        /// <summary>Los mismos conceptos que el CSV en un .xlsx, con una hoja de resumen.</summary>
        public static void ExportarExcel(IList<VentaFacturacion> ventas, string rfcEmisor, string negocio,
                                         System.DateTime desde, System.DateTime hasta, string ruta)
        {
            // Sheets appear in the order they are added: Resumen first, then Conceptos.
            var hojas = new List<XlsxExporter.Hoja>();

            // Summed over every sale, including sales with no concepts. The results match the sums
            // of the sale-level columns on the Conceptos sheet, since each sale contributes its
            // totals once there.
            decimal subtotal = 0, descuento = 0, impuesto = 0, total = 0;
            foreach (var v in ventas)
            {
                subtotal += v.Subtotal;
                descuento += v.Descuento;
                impuesto += v.Impuesto;
                total += v.Total;
            }

            var resumen = new XlsxExporter.Hoja("Resumen");
            resumen.Fila("Exportacion para facturar (CFDI)");
            resumen.Fila("Negocio (emisor)", negocio);
            resumen.Fila("RFC emisor", rfcEmisor);
            resumen.Fila("Desde", desde.ToString("dd/MM/yyyy"));
            resumen.Fila("Hasta", hasta.ToString("dd/MM/yyyy"));
            resumen.Fila();
            // The count and amounts are passed as values rather than formatted strings.
            resumen.Fila("Numero de ventas", ventas.Count);
            resumen.Fila("Subtotal", subtotal);
            resumen.Fila("Descuentos", descuento);
            resumen.Fila("IVA", impuesto);
            resumen.Fila("Total", total);
            resumen.Fila();
            resumen.Fila("NOTA: este archivo NO es un CFDI. Entregalo a tu contador o portal para timbrar.");
            hojas.Add(resumen);

            var det = new XlsxExporter.Hoja("Conceptos");
            det.Fila(Encabezados);
            foreach (var v in ventas)
            {
                int n = v.Conceptos != null ? v.Conceptos.Count : 0;
                if (n == 0)
                {
                    // A sale without concepts leaves quantity, price and amount null and carries
                    // its totals on this single row.
                    det.Fila(v.Folio, v.Fecha.ToString("dd/MM/yyyy HH:mm"), v.ClienteRfc, v.ClienteNombre,
                             "", null, null, null, v.Subtotal, v.Descuento, v.Impuesto, v.Total, v.FormasPago);
                    continue;
                }
                for (int i = 0; i < n; i++)
                {
                    var c = v.Conceptos[i];
                    bool primera = i == 0;
                    // Concept values go in unformatted. Sale totals are boxed to object so the
                    // conditional can yield null on the second and later rows.
                    det.Fila(v.Folio, v.Fecha.ToString("dd/MM/yyyy HH:mm"), v.ClienteRfc, v.ClienteNombre,
                             c.Descripcion, c.Cantidad, c.PrecioUnitario, c.Importe,
                             primera ? (object)v.Subtotal : null, primera ? (object)v.Descuento : null,
                             primera ? (object)v.Impuesto : null, primera ? (object)v.Total : null,
                             primera ? v.FormasPago : null);
                }
            }
            hojas.Add(det);

            XlsxExporter.Escribir(ruta, hojas);
        }

        /// <summary>
        /// Two decimals with a dot separator whatever the current culture, so 1234.5 becomes
        /// "1234.50".
        /// </summary>
        private static string Num(decimal d)
        {
            return d.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
