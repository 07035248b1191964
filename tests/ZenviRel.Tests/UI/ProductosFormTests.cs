/*
 * Opens the products form over a temporary store and checks that the grid ends at or above the top
 * of the account-and-cloud strip, so the strip does not cover the last rows.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;
using ZenviRel.Tests.Clientes;
using ZenviRel.UI;
using ZenviRel.UI.Forms;

namespace ZenviRel.Tests.UI
{
    [Collection("Formularios")]
    public class ProductosFormTests
    {
        [Fact]
        public void LaFranjaDeCuentaYNubeQuedaDebajoDeLaLista_SinTaparSusUltimosRenglones()
        {
            using (var t = new Tienda())
            {
                var s = new AppServices();
                // Sets only the Productos property, by reflection, on an otherwise empty
                // AppServices.
                typeof(AppServices).GetProperty("Productos").SetValue(s, t.Productos);
                using (var form = new ProductosForm(s))
                {
                    // Showing the form runs layout, so the controls' Top and Bottom are real.
                    form.Show();
                    var grid = form.Controls.OfType<DataGridView>().Single();
                    Assert.True(grid.Bottom <= form.Controls["InventarioInformesNube"].Top);
                }
            }
        }
    }
}
