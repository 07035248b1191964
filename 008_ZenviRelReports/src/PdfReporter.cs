using System;
using ZenviRel.Core.Dtos;

namespace ZenviRel.Reports
{
    /// <summary>Reporte de ventas en PDF.</summary>
    public static class PdfReporter
    {
        public static void GenerarReporteVentas(ReporteVentas rep, string negocio, string moneda, string rutaArchivo)
        {
            throw new NotImplementedException();
        }
    }
}
