/*
 * Checks LicenseService on what looks like a new computer, by running it in a separate AppDomain
 * against empty data locations. A fresh trial must show 15 days, and a made-up key must be
 * rejected without using up any days. The test also checks where each trial mark is written.
 * Process-wide state such as the environment variable and the registry value is saved before the
 * run and restored afterwards.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;
using ZenviRel.Data;
using ZenviRel.Services;

namespace ZenviRel.Tests.Services
{
    /// <summary>
    /// Parallel runs are disabled because the test changes an environment variable and a registry
    /// value that the whole process shares.
    /// </summary>
    [CollectionDefinition("Licencia", DisableParallelization = true)]
    public class LicenciaCollection { }

    /// <summary>
    /// LicenseService keeps its trial marks in the data folder (AppPaths, resolved once per
    /// process), in LocalApplicationData and in HKCU\Software\ZenviRel. The check runs in its own
    /// AppDomain, whose base folder holds a copy of the assemblies and portable.flag, with
    /// XDG_DATA_HOME (Mono's LocalApplicationData) in an empty folder. Mono's registry follows the
    /// process's home folder, which cannot be moved, so the registry mark is set aside and put back.
    /// </summary>
    [Collection("Licencia")]
    public class LicenseServiceTests
    {
        /// <summary>
        /// Deriving from MarshalByRefObject keeps the instance in the other domain, so only the
        /// returned string array crosses back.
        /// </summary>
        public sealed class EnEquipoNuevo : MarshalByRefObject
        {
            public string[] Revisar(string llave)
            {
                var licencia = new LicenseService();
                var estado = licencia.Estado();
                bool activada = licencia.Activar(llave, out var error);
                // Result order: in trial, days left, can use, activated, error text, data folder,
                // and days left after the activation attempt.
                return new[] { estado.EnPrueba + "", estado.DiasPruebaRestantes + "", estado.PuedeUsar + "", activada + "", error ?? "", AppPaths.DataDirectory, licencia.Estado().DiasPruebaRestantes + "" };
            }
        }

        [Fact]
        public void EnUnEquipoNuevoCorrenQuinceDiasDePruebaYUnaLlaveInventadaSeRechaza()
        {
            using (var tmp = new TempDb(false))
            {
                string bin = AppDomain.CurrentDomain.BaseDirectory, app = Path.Combine(tmp.Folder, "app");
                Directory.CreateDirectory(app);
                foreach (var dll in Directory.GetFiles(bin, "ZenviRel.*.dll")) File.Copy(dll, Path.Combine(app, Path.GetFileName(dll)));
                File.WriteAllText(Path.Combine(app, "portable.flag"), "");
                string datosAntes = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                object marcaAntes;
                // Saves and removes the "td" value, so the check sees no registry mark from
                // earlier runs.
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\ZenviRel")) { marcaAntes = k.GetValue("td"); k.DeleteValue("td", false); }
                var dominio = AppDomain.CreateDomain("licencia", null, new AppDomainSetup { ApplicationBase = app });
                try
                {
                    // Environment variables belong to the process, so the other domain sees this
                    // folder when LicenseService runs.
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(tmp.Folder, "usuario"));
                    var r = ((EnEquipoNuevo)dominio.CreateInstanceAndUnwrap(typeof(EnEquipoNuevo).Assembly.FullName, typeof(EnEquipoNuevo).FullName))
                        .Revisar("ZR-ABCD-1234-EFGH-5678");

                    Assert.Equal(new[] { "True", "15", "True", "False" }, new[] { r[0], r[1], r[2], r[3] });
                    Assert.Contains("no se activó", r[4]);
                    // With portable.flag in the base folder, the data folder is "datos" next to
                    // the copied assemblies.
                    Assert.Equal(Path.Combine(app, "datos"), r[5]);
                    // The rejected activation leaves the trial at 15 days.
                    Assert.Equal("15", r[6]);
                    // A trial mark must exist in each of the three places, and no licencia.key is
                    // written for the rejected key.
                    Assert.True(File.Exists(Path.Combine(app, "datos", ".activacion")));
                    Assert.False(File.Exists(Path.Combine(app, "datos", "licencia.key")));
                    Assert.True(File.Exists(Path.Combine(tmp.Folder, "usuario", "ZenviRel", "estado.dat")));
                    using (var k = Registry.CurrentUser.OpenSubKey(@"Software\ZenviRel")) Assert.NotNull(k.GetValue("td"));
                }
                finally
                {
                    // Unloads the domain first, then restores the environment variable and the
                    // registry value, deleting "td" if there was none before.
                    AppDomain.Unload(dominio);
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", datosAntes);
                    using (var k = Registry.CurrentUser.CreateSubKey(@"Software\ZenviRel"))
                        if (marcaAntes != null) k.SetValue("td", marcaAntes); else k.DeleteValue("td", false);
                }
            }
        }
    }
}
