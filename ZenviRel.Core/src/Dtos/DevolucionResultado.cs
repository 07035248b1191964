namespace ZenviRel.Core.Dtos
{
    /// <summary>Lo que se devolvió al cliente, por forma de pago, al cancelar una venta.</summary>
    public class DevolucionResultado
    {
        public decimal Efectivo { get; set; }
        public decimal Tarjeta { get; set; }
        public decimal Transferencia { get; set; }
        public decimal Credito { get; set; }
        /// <summary>true si se registró una salida de efectivo en otra caja que la de la venta.</summary>
        public bool SalidaCajaRegistrada { get; set; }
    }
}
