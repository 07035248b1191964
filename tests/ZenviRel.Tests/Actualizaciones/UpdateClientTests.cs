/*
 * Tests UpdateClient's check-and-download flow against an in-memory HTTP handler. A signed notice
 * naming a newer installer is verified, and the installer is fetched, checked and kept for later
 * runs. A partial download is resumed, and notices that fail any check leave nothing ready. Each
 * notice is a JSON UpdateManifest signed with an RSA key whose public half is given to the client.
 * Installers are real executables compiled on the fly, so their version resource can be read.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CSharp;
using Xunit;
using ZenviRel.Updates;

namespace ZenviRel.Tests.Actualizaciones
{
    /// <summary>
    /// xUnit makes one instance per test, so each test gets its own temporary folder and signing
    /// key.
    /// </summary>
    public class UpdateClientTests : IDisposable
    {
        /// <summary>
        /// The version the client compares against; a notice below it is refused.
        /// </summary>
        static readonly Version Instalada = new Version(1, 0, 0);
        readonly string _carpeta = Path.Combine(Path.GetTempPath(), "zenvirel-upd-" + Guid.NewGuid().ToString("N"));
        readonly RSA _llave = RSA.Create();
        /// <summary>
        /// Only the public half of the key, in RSA XML form, is given to the client.
        /// </summary>
        string PublicKey => _llave.ToXmlString(false);

        public void Dispose()
        {
            _llave.Dispose();
            // An IOException while deleting the folder is ignored, so cleanup never fails a test.
            try { Directory.Delete(_carpeta, true); } catch (IOException) { }
        }

        /// <summary>A real PE file carrying the version resource UpdateTrust.VerifyFile reads.</summary>
        static byte[] Instalador(string version)
        {
            // Compiles to a uniquely named temporary exe, reads its bytes and deletes it; the file
            // version gets a fourth part, so 1.2.0 becomes 1.2.0.0.
            string salida = Path.Combine(Path.GetTempPath(), "zenvirel-setup-" + Guid.NewGuid().ToString("N") + ".exe");
            var opciones = new CompilerParameters { GenerateExecutable = true, OutputAssembly = salida };
            var r = new CSharpCodeProvider().CompileAssemblyFromSource(opciones,
                "using System.Reflection; [assembly: AssemblyProduct(\"ZenviRel POS\")] [assembly: AssemblyTitle(\"Instalador oficial de ZenviRel POS\")] " +
                "[assembly: AssemblyFileVersion(\"" + version + ".0\")] class Setup { static void Main() { } }");
            Assert.False(r.Errors.HasErrors);
            var bytes = File.ReadAllBytes(salida);
            File.Delete(salida);
            return bytes;
        }

        /// <summary>
        /// Builds a signed notice. By default the manifest carries the installer's real SHA-256 as
        /// lowercase hex, its real size and a URL under the product's download path. Each optional
        /// argument replaces one of these, or the signing key, to make a bad notice.
        /// </summary>
        byte[] Aviso(string version, byte[] instalador, string url = null, string sha = null, RSA firma = null)
        {
            string sha256;
            using (var h = SHA256.Create()) sha256 = BitConverter.ToString(h.ComputeHash(instalador)).Replace("-", "").ToLowerInvariant();
            var m = new UpdateManifest
            {
                Product = "zenvirel-pos/windows", Version = version, MinimumVersion = "1.0.0",
                Url = url ?? "https://updates.example/descargas/zenvirel-pos/" + version + "/ZenviRel-Setup-" + version + ".exe",
                Sha256 = sha ?? sha256, Bytes = instalador.Length, Notes = "Mejoras de la versión " + version
            };
            byte[] payload = Json(m);
            // The signature covers the exact payload bytes (PKCS#1 over SHA-256), and both payload
            // and signature travel base64-encoded inside the outer JSON.
            var firmado = new SignedUpdate { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String((firma ?? _llave).SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
            return Json(firmado);
        }

        static byte[] Json<T>(T valor)
        {
            using (var ms = new MemoryStream()) { new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T)).WriteObject(ms, valor); return ms.ToArray(); }
        }

        /// <summary>Serves the feed and the installer; honours Range requests.</summary>
        sealed class Servidor : HttpMessageHandler
        {
            public byte[] Aviso, Instalador;
            public readonly List<HttpRequestMessage> Pedidos = new List<HttpRequestMessage>();
            /// <summary>
            /// Every request is recorded. The feed URL gets the notice, and any other URL gets the
            /// installer: whole, or with a Range header, from the first range's start to the end
            /// with status 206.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Pedidos.Add(request);
                if (request.RequestUri.ToString() == UpdateTrust.Feed)
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Aviso) });
                var rango = request.Headers.Range;
                if (rango == null)
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Instalador) });
                // For a 5000-byte installer and a start of 1000, the body is bytes 1000 to 4999
                // with Content-Range 1000-4999/5000.
                long desde = FirstFrom(rango);
                var parcial = new ByteArrayContent(Instalador, (int)desde, Instalador.Length - (int)desde);
                parcial.Headers.ContentRange = new ContentRangeHeaderValue(desde, Instalador.Length - 1, Instalador.Length);
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = parcial });
            }
        }

        /// <summary>
        /// Every client uses the test's folder, so a later client sees what an earlier one left
        /// there.
        /// </summary>
        UpdateClient Cliente(Servidor s) => new UpdateClient(_carpeta, s, PublicKey);

        [Fact]
        public async Task UnaVersionNuevaFirmadaSeDescargaYQuedaLista()
        {
            var instalador = Instalador("1.2.0");
            var s = new Servidor { Aviso = Aviso("1.2.0", instalador), Instalador = instalador };
            using (var c = Cliente(s))
            {
                await c.CheckAsync(Instalada, CancellationToken.None);
                Assert.Equal("1.2.0", c.Ready?.Version);
                // The kept installer matches byte for byte, and the signed notice is stored at
                // EnvelopePath.
                Assert.Equal(instalador, File.ReadAllBytes(c.InstallerPath(c.Ready)));
                Assert.True(File.Exists(c.EnvelopePath));
            }
            // A fresh client finds the verified download again without the network.
            using (var c = new UpdateClient(_carpeta, new Servidor(), PublicKey))
            {
                // This handler holds no notice and no installer; LoadCached restores Ready from
                // what the first client stored.
                c.LoadCached(Instalada);
                Assert.Equal("1.2.0", c.Ready?.Version);
            }
        }

        [Fact]
        public async Task UnaDescargaInterrumpidaSeReanudaDesdeLoQueYaHabia()
        {
            var instalador = Instalador("1.3.0");
            var s = new Servidor { Aviso = Aviso("1.3.0", instalador), Instalador = instalador };
            using (var c = Cliente(s))
            {
                // Verify yields the manifest, whose URL and hash name the files the client uses.
                var m = UpdateTrust.Verify(s.Aviso, PublicKey);
                Directory.CreateDirectory(_carpeta);
                // A partial download is named after the installer path plus its SHA-256 and .part;
                // here it holds the first 1000 bytes.
                File.WriteAllBytes(c.InstallerPath(m) + "." + m.Sha256 + ".part", SubArreglo(instalador, 1000));
                await c.CheckAsync(Instalada, CancellationToken.None);
                Assert.Equal("1.3.0", c.Ready?.Version);
                var descarga = s.Pedidos.Find(p => p.RequestUri.ToString() == m.Url);
                // The download asked only for the rest, from byte 1000, and the finished file
                // equals the whole installer.
                Assert.Equal(1000L, FirstFrom(descarga.Headers.Range));
                Assert.Equal(instalador, File.ReadAllBytes(c.InstallerPath(m)));
            }
        }

        /// <summary>
        /// Start of the first range, or -1 when that range has no start or the header holds no
        /// range.
        /// </summary>
        static long FirstFrom(RangeHeaderValue r) { foreach (var x in r.Ranges) return x.From ?? -1; return -1; }
        static byte[] SubArreglo(byte[] b, int n) { var r = new byte[n]; Array.Copy(b, r, n); return r; }

        [Fact]
        public async Task SeRechazanFirmaAjenaDireccionFueraDeLaRutaHashDistintoYVersionAnterior()
        {
            var instalador = Instalador("1.4.0");
            using (var otra = RSA.Create())
            {
                // One notice per check: a signature by another key, a URL outside the product's
                // download path, a hash that does not match the installer, and a version older
                // than the installed 1.0.0.
                var casos = new[]
                {
                    Aviso("1.4.0", instalador, firma: otra),
                    Aviso("1.4.0", instalador, url: "https://updates.example/descargas/otro/ZenviRel-Setup-1.4.0.exe"),
                    Aviso("1.4.0", instalador, sha: new string('0', 64)),
                    Aviso("0.9.0", instalador),
                };
                foreach (var aviso in casos)
                {
                    var s = new Servidor { Aviso = aviso, Instalador = instalador };
                    using (var c = Cliente(s))
                    {
                        // Each bad notice is refused without an exception: CheckAsync returns,
                        // nothing is ready and no notice is stored.
                        await c.CheckAsync(Instalada, CancellationToken.None);
                        Assert.Null(c.Ready);
                        Assert.False(File.Exists(c.EnvelopePath));
                    }
                }
            }
        }
    }
}
