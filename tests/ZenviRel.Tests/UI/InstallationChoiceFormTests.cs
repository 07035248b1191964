using System.Windows.Forms;
using Xunit;
using ZenviRel.UI.Forms;

namespace ZenviRel.Tests.UI
{
    /// <summary>libgdiplus' text path is not safe from two threads at once: the test classes that build forms run alone.</summary>
    [CollectionDefinition("Formularios", DisableParallelization = true)]
    public class FormulariosCollection { }

    [Collection("Formularios")]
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
