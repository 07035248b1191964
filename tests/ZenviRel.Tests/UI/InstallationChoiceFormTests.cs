using System.Windows.Forms;
using Xunit;
using ZenviRel.UI.Forms;

namespace ZenviRel.Tests.UI
{
    public class InstallationChoiceFormTests
    {
        [Fact]
        public void AgregarSucursalTerminaConOkYMarcaLaSucursalNueva()
        {
            using (var f = new InstallationChoiceForm())
            {
                f.Show();
                ((Button)f.Controls.Find("AgregarSucursalInicial", true)[0]).PerformClick();
                Assert.Equal(DialogResult.OK, f.DialogResult);
                Assert.True(f.AddBranch);
                Assert.False(f.Recover);
            }
        }
    }
}
