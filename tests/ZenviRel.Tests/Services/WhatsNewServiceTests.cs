using System;
using System.IO;
using Xunit;
using ZenviRel.Services;

namespace ZenviRel.Tests.Services
{
    public class WhatsNewServiceTests
    {
        [Fact]
        public void LasNovedadesSeMuestranUnaVezPorVersion()
        {
            // A TempDb without initialisation is used only for its temporary folder.
            using (var db = new TempDb(false))
            {
                var vistas = new WhatsNewService(Path.Combine(db.Folder, "estado"));
                Assert.True(vistas.ShouldShow(new Version(1, 0, 0)));
                vistas.MarkSeen(new Version(1, 0, 0, 7));
                Assert.False(vistas.ShouldShow(new Version(1, 0)));
                Assert.True(vistas.ShouldShow(new Version(1, 0, 1)));
            }
        }
    }
}
