using System;
using System.Collections.Generic;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;
using ZenviRel.Data.Repositories;
using ZenviRel.Reports;

namespace ZenviRel.Services
{
    /// <summary>
    /// Concentra consultas de reportes y exportaciones.
    /// </summary>
    public class ReporteService
    {
        /// <summary>
        /// All date ranges sent to the repository end at the last whole second of the final day.
        /// </summary>
        private readonly IVentaRepository _ventas;
        private readonly ConfiguracionService _config;

        public ReporteService(IVentaRepository ventas, ConfiguracionService config)
        {
            _ventas = ventas;
            _config = config;
        }

        /// <summary>Resumen de ventas del día indicado (00:00 a 23:59).</summary>
        public ReporteVentas VentasDelDia(DateTime dia, int topProductos = 20)
        {
            var desde = dia.Date;
            // The upper bound is 23:59:59, one second before the next midnight.
            var hasta = dia.Date.AddDays(1).AddSeconds(-1);
            return _ventas.GenerarReporte(desde, hasta, topProductos);
        }

        /// <summary>Resumen de ventas en un rango (inclusivo).</summary>
        public ReporteVentas VentasRango(DateTime desde, DateTime hasta, int topProductos = 20)
        {
            // Time parts of both arguments are ignored. Only the calendar days count.
            return _ventas.GenerarReporte(desde.Date, hasta.Date.AddDays(1).AddSeconds(-1), topProductos);
        }

        /// <summary>
        /// KPIs de negocio de un rango: margen bruto, desglose por método
        /// de pago y ventas por día con su margen diario. Mismo criterio
        /// del margen que el resto de la app (sobre venta por mayoreo).
        /// </summary>
        public ResumenNegocio ResumenNegocio(DateTime desde, DateTime hasta)
        {
            // The last day is passed separately as a date without time, next to the full-day upper
            // bound.
            return _ventas.GenerarResumenNegocio(desde.Date,
                hasta.Date.AddDays(1).AddSeconds(-1), hasta.Date);
        }

        /// <summary>
        /// The business name and currency are read from configuration at export time, not stored in
        /// the report.
        /// </summary>
        public void ExportarPdf(ReporteVentas rep, string rutaArchivo)
        {
            PdfReporter.GenerarReporteVentas(
                rep,
                negocio: _config.NegocioNombre,
                moneda: _config.MonedaSimbolo,
                rutaArchivo: rutaArchivo
            );
        }

        public void ExportarCsv(ReporteVentas rep, string rutaArchivo)
        {
            // CSV output receives no business name or currency symbol.
            CsvExporter.ExportarReporteVentas(rep, rutaArchivo);
        }

        public void ExportarExcel(ReporteVentas rep, string rutaArchivo)
        {
            XlsxExporter.ExportarReporteVentas(rep, _config.MonedaSimbolo, rutaArchivo);
        }

        public void ExportarInventario(ReporteInventario reporte, bool pdf, string rutaArchivo)
        {
            if (pdf)
                InventarioExporter.ExportarPdf(
                    reporte, _config.NegocioNombre, _config.MonedaSimbolo, rutaArchivo);
            else
                InventarioExporter.ExportarExcel(
                    reporte, _config.NegocioNombre, _config.MonedaSimbolo, rutaArchivo);
        }

        // ---- Reporte para facturación electrónica (SAT) ----

        /// <summary>Ventas del rango con la información que el sistema de facturación necesita.</summary>
        public List<VentaFacturacion> Facturacion(DateTime desde, DateTime hasta) =>
            _ventas.ListarParaFacturacion(desde.Date, hasta.Date.AddDays(1).AddSeconds(-1));

        public void ExportarFacturacionCsv(IList<VentaFacturacion> ventas,
                                           DateTime desde, DateTime hasta, string rutaArchivo)
        {
            // With no RFC configured, the exporter receives an empty string.
            FacturacionExporter.ExportarCsv(ventas, _config.Get("negocio.rfc", ""),
                                            _config.NegocioNombre, desde.Date, hasta.Date, rutaArchivo);
        }

        public void ExportarFacturacionExcel(IList<VentaFacturacion> ventas,
                                             DateTime desde, DateTime hasta, string rutaArchivo)
        {
            FacturacionExporter.ExportarExcel(ventas, _config.Get("negocio.rfc", ""),
                                              _config.NegocioNombre, desde.Date, hasta.Date, rutaArchivo);
        }
    }
}
