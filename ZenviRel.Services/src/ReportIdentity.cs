/*
 * Keeps one 2048-bit RSA key per database, used to sign report requests. The key is stored in a
 * file under the user's local app data folder (or a given folder), protected with DPAPI for the
 * current Windows user. The file name is derived from AccessTokens.Hash of the upper-cased full
 * database path. Exists loads the key lazily and caches it. Create writes a new key. Signing and
 * the public identifiers all require Exists to be true.
 */
using Dalrarel.Access;using ZenviRel.Core;using Dalrarel.Access.Reports;using System;using System.IO;using System.Security.Cryptography;using System.Text;
namespace ZenviRel.Services{public sealed class ReportIdentity:IReportIdentity{private readonly string path;private RSACryptoServiceProvider key;
public ReportIdentity(string databasePath,string stateDirectory=null){string folder=stateDirectory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZenviRel","informes");path=Path.Combine(folder,AccessTokens.Hash(Path.GetFullPath(databasePath).ToUpperInvariant())+".bin");}
/// <summary>
/// If the file cannot be decrypted (for example, under another Windows user) or cannot be read, the
/// method reports false instead of throwing.
/// </summary>
public bool Exists{get{if(key!=null)return true;if(!File.Exists(path))return false;try{var keyParameters=ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser);var loaded=new RSACryptoServiceProvider(2048){PersistKeyInCsp=false};loaded.FromXmlString(Encoding.UTF8.GetString(keyParameters));key=loaded;return true;}catch(CryptographicException){return false;}catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}}}
/// <summary>
/// PersistKeyInCsp=false keeps the key out of the Windows key container, so the encrypted file is
/// its only copy. CreateNew makes the write fail if a file already exists at the path.
/// </summary>
public void Create(){if(Exists)return;var generated=new RSACryptoServiceProvider(2048){PersistKeyInCsp=false};var protectedKey=ProtectedData.Protect(Encoding.UTF8.GetBytes(generated.ToXmlString(true)),null,DataProtectionScope.CurrentUser);Directory.CreateDirectory(Path.GetDirectoryName(path));using(var file=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None))file.Write(protectedKey,0,protectedKey.Length);key=generated;}
/// <summary>
/// The key is removed both from memory and from disk.
/// </summary>
public void Retire(){if(key!=null){key.Dispose();key=null;}if(File.Exists(path))File.Delete(path);}
private RSAParameters Public{get{if(!Exists)throw new InvalidOperationException("Configura los informes desde la computadora principal.");return key.ExportParameters(false);}}
public string Modulus=>Convert.ToBase64String(Public.Modulus);
public string Exponent=>Convert.ToBase64String(Public.Exponent);
public string ClientId=>ReportSigning.ClientId(Modulus,Exponent);
/// <summary>
/// The installation id is the same value as the client id.
/// </summary>
public string InstallationId=>ClientId;
public SignedRequest Sign<T>(string operation,T payload){if(!Exists)throw new InvalidOperationException("Este equipo no es el emisor de informes.");return ReportSigning.Sign(ClientId,operation,payload,key);}}}
