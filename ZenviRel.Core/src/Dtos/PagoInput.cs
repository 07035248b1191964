using ZenviRel.Core.Enums;

namespace ZenviRel.Core.Dtos
{
    /// <summary>Pago capturado en el cobro, antes de registrar la venta.</summary>
    public class PagoInput
    {
        public MetodoPago Metodo { get; set; }
        public decimal Monto { get; set; }

        public PagoInput(MetodoPago metodo, decimal monto)
        {
            Metodo = metodo;
            Monto = monto;
        }
    }
}
