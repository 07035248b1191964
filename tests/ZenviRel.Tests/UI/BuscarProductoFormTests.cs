/*
 * Checks that after the grid is sorted again, the search form's choose button returns the product
 * in the marked row rather than the product at that position in the original result list.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using ZenviRel.Tests.Clientes;
using ZenviRel.UI;
using ZenviRel.UI.Forms;

namespace ZenviRel.Tests.UI
{
    [Collection("Formularios")]
    public class BuscarProductoFormTests
    {
        [Fact]
        public void ConLaListaOrdenadaPorNombre_ElegirDevuelveElProductoDelRenglonMarcado()
        {
            using (var t = new Tienda())
            {
                t.Producto("Paracetamol 500 mg", 35m);
                t.Producto("Paracetamol gotas", 60m);
                var s = new AppServices();
                typeof(AppServices).GetProperty("Productos").SetValue(s, t.Productos);
                using (var form = new BuscarProductoForm(s, "Paracetamol"))
                {
                    form.Show();
                    var grid = form.Controls.OfType<DataGridView>().Single();
                    // A descending sort by name puts "Paracetamol gotas" in row 0, although it was
                    // created second.
                    grid.Sort(grid.Columns["Nombre"], ListSortDirection.Descending);
                    grid.CurrentCell = grid.Rows[0].Cells[0];
                    form.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single().PerformClick();
                    Assert.Equal("Paracetamol gotas", form.Seleccionado.Nombre);
                }
            }
        }
    }
}
