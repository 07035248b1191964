namespace ZenviRel.Core.Enums
{
    /// <summary>
    /// Forma de pago. Se guarda como texto en minúsculas: 'efectivo', 'tarjeta', 'transferencia',
    /// 'credito'.
    /// </summary>
    public enum MetodoPago
    {
        Efectivo,
        Tarjeta,
        Transferencia,
        Credito
    }
}
