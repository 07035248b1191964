using System;
using System.Collections.Generic;
using ZenviRel.Core.Models;

namespace ZenviRel.Core.Dtos
{
    /// <summary>
    /// Línea del ticket en captura. Importe y ImporteBruto se calculan siempre de los valores
    /// actuales, así reflejan el precio y los descuentos que dejó la última promoción o mayoreo.
    /// </summary>
    public class VentaLinea
    {
        /// <summary>0 en líneas manuales o de servicios, sin producto del catálogo.</summary>
        public int ProductoId { get; set; }
        public string CodigoBarras { get; set; }
        public string Nombre { get; set; }
        public string Unidad { get; set; }
        public string ImagenPath { get; set; }
        public decimal Cantidad { get; set; }
        /// <summary>Precio aplicado: normal, de mayoreo o de promoción.</summary>
        public decimal PrecioUnitario { get; set; }
        /// <summary>Precio de lista del producto.</summary>
        public decimal PrecioNormal { get; set; }
        public decimal? PrecioMayoreo { get; set; }
        public bool Mayoreo { get; set; }
        /// <summary>Descuento manual de la línea, en dinero.</summary>
        public decimal Descuento { get; set; }
        /// <summary>Con valor, Descuento se recalcula como ese porcentaje del importe bruto.</summary>
        public decimal? DescuentoPorcentaje { get; set; }
        public decimal ExistenciaDisponible { get; set; }
        public decimal IvaTasa { get; set; }
        public bool RequiereReceta { get; set; }
        /// <summary>null: los lotes se descuentan por FEFO al cobrar.</summary>
        public List<VentaLote> LotesSeleccionados { get; set; }

        // Promoción vigente, la pone VentaService.ActualizarPromociones.
        public int? PromocionId { get; set; }
        public string PromocionNombre { get; set; }
        public string PromocionTipo { get; set; }
        public bool EsPromocion { get; set; }
        public int ParesPromocion { get; set; }
        public decimal DescuentoPromocion { get; set; }

        public bool TieneMayoreo => PrecioMayoreo.HasValue && PrecioMayoreo.Value > 0;

        /// <summary>Precio por cantidad, antes de descuentos.</summary>
        public decimal ImporteBruto => Math.Round(PrecioUnitario * Cantidad, 2);

        /// <summary>Importe neto: el bruto menos el descuento manual y el de la promoción.</summary>
        public decimal Importe => ImporteBruto - Descuento - DescuentoPromocion;

        /// <summary>
        /// Switches between the wholesale and the regular price. Wholesale is only taken when the
        /// line has a wholesale price, as in ActualizarPromociones.
        /// </summary>
        public void AplicarMayoreo(bool activar)
        {
            Mayoreo = activar && TieneMayoreo;
            PrecioUnitario = Mayoreo ? PrecioMayoreo.Value : PrecioNormal;
        }

        /// <summary>
        /// A percentage discount follows the current gross amount, e.g. 10% of 2 × 25.00 gives 5.00.
        /// The discount is then clamped to 0..gross, as the ticket does with its general discount.
        /// </summary>
        public void RecalcularDescuento()
        {
            if (DescuentoPorcentaje.HasValue) Descuento = Math.Round(ImporteBruto * DescuentoPorcentaje.Value / 100m, 2);
            if (Descuento < 0) Descuento = 0;
            if (Descuento > ImporteBruto) Descuento = ImporteBruto;
        }
    }
}
