/*
 * Decides whether cancelling a ticket may put its stock back automatically. The answer is yes,
 * with no prompt, when the sale recorded its lots or none of its products has lots. Otherwise the
 * user is asked: Yes allows cancelling without restocking, and No aborts the cancellation.
 */
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI
{
    internal static class DevolucionLotesHelper
    {
        public static bool Confirmar(Form owner, AppServices services, Venta venta, out bool reintegrarStock)
        {
            reintegrarStock = true;
            if (venta.LotesRegistrados || !venta.Detalles.Exists(d => d.ProductoId > 0 && services.Lotes.ListarPorProducto(d.ProductoId, false).Count > 0))
                return true;
            if (MessageBox.Show(owner, "Este ticket no identifica qué lotes se vendieron. ¿Cancelar sin reintegrar existencias automáticamente?\nDespués registre las cantidades devueltas en inventario y lotes.", "Devolución de ticket antiguo", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                return false;
            reintegrarStock = false;
            return true;
        }
    }
}
