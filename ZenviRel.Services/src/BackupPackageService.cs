/*
 * Builds a backup zip by copying the SQLite database into a staging folder, copying referenced
 * images and the logo beside it under hashed names, stripping CFDI credential settings, recording
 * each staged file's size and SHA-256 in the manifest, then zipping and validating the result.
 * Restore runs in two calls: PrepareRestore checks the archive's identifiers against the selected
 * cloud account and branch and validates the staged database, then InstallRestore makes asset
 * paths absolute, resets report and terminal state, and moves the staging folder into place. The
 * data field is both the source of zenvirel.db and the base for relative asset paths.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Dapper;
using Dalrarel.Access;
using Dalrarel.Access.Backups;
using Microsoft.Data.Sqlite;

namespace ZenviRel.Services;

/// <summary>Creates and restores complete ZenviRel backup packages.</summary>
public sealed class BackupPackageService
{
    /// <summary>
    /// Absolute data directory; relative image and logo paths stored in the database are resolved
    /// against it.
    /// </summary>
    readonly string data;
    public BackupPackageService(string directory) { data = Path.GetFullPath(directory); }
    static SqliteConnection Open(string path, bool readOnly = false)
    {
        // Pooling is off, so disposing a connection closes the file, which the later delete or
        // move of the staging directory depends on.
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString());
        c.Open(); return c;
    }
    /// <summary>Creates a complete verified package from the source database.</summary>
    public string Create(string destination, BackupPackageManifest m)
    {
        Directory.CreateDirectory(destination);
        // The zip name adds six GUID hex characters to the local timestamp, so two backups made in
        // the same second get distinct names.
        string stage = Path.Combine(destination, ".preparando-"+Guid.NewGuid().ToString("N")), zip = Path.Combine(destination, "zenvirel_completo_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+"_"+Guid.NewGuid().ToString("N").Substring(0,6)+".zip");
        Directory.CreateDirectory(stage);
        try
        {
            // SQLite online backup from a read-only source; every later edit touches only the
            // staged copy.
            using (var src = Open(Path.Combine(data,"zenvirel.db"),true)) using (var dst = Open(Path.Combine(stage,"zenvirel.db"))) src.BackupDatabase(dst);
            using (var c = Open(Path.Combine(stage,"zenvirel.db"))) {
                // The copy is validated before any change, and Schema is read from it so
                // PrepareRestore can compare it later.
                ValidateDatabase(c,m); m.Schema=c.ExecuteScalar<int>("PRAGMA user_version"); m.CreatedUtc=DateTimeOffset.UtcNow.ToString("o"); m.Files=new();
                m.Reconfigure=new(){"Activación del equipo","Informes por correo en la nueva principal","Sellos CSD y acceso al PAC"};
                // Table names come only from this fixed pair; each non-empty image path is
                // replaced by the package-relative path CopyAsset returns.
                foreach(var t in new[]{"productos","recetas"}) foreach(dynamic r in c.Query("SELECT id,imagen_path FROM "+t+" WHERE imagen_path IS NOT NULL AND imagen_path<>''"))
                {string rel=CopyAsset((string)r.imagen_path,t=="productos"?"imagenes":"recetas",stage);c.Execute("UPDATE "+t+" SET imagen_path=@path WHERE id=@id",new{path=rel,id=(long)r.id});}
                var logo=c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave='negocio.logo_path'");
                if(!string.IsNullOrWhiteSpace(logo)) c.Execute("UPDATE configuracion SET valor=@p WHERE clave='negocio.logo_path'",new{p=CopyAsset(logo,"logos",stage)});
                // secure_delete plus the VACUUM below keep the deleted credential rows from
                // lingering in free pages of the packaged file.
                c.Execute("PRAGMA secure_delete=ON");
                c.Execute("DELETE FROM configuracion WHERE clave IN ('cfdi.csd_cer_path','cfdi.csd_key_path','cfdi.csd_password','cfdi.pac_token','cfdi.pac_usuario')");
                // Invoicing is switched off because its certificate and PAC settings were just
                // removed.
                c.Execute("INSERT OR REPLACE INTO configuracion(clave,valor) VALUES('cfdi.activo','0')");
                // Truncating the WAL leaves the staged database as one file before the files are
                // listed and hashed.
                c.Execute("PRAGMA wal_checkpoint(TRUNCATE)"); c.Execute("VACUUM");}
            // Paths are relative to the stage with forward slashes; manifest.json is written
            // afterwards, so it is never listed.
            foreach(var f in Directory.EnumerateFiles(stage,"*",SearchOption.AllDirectories)) m.Files.Add(new(){Path=f.Substring(stage.Length+1).Replace('\\','/'),Bytes=new FileInfo(f).Length,Sha256=BackupArchive.Digest(f)});
            const long maxZip=512L*1024*1024;
            // The uncompressed total must stay under 508 MB, a 4 MB margin below the limit; for
            // example 510 MB of files throws.
            if(m.Files.Sum(f=>f.Bytes)>maxZip-4L*1024*1024) throw new InvalidDataException("El respaldo completo excede 512 MB. Tu respaldo local de la base se conserva.");
            File.WriteAllBytes(Path.Combine(stage,"manifest.json"),WireJson.Encode(m));
            ZipFile.CreateFromDirectory(stage,zip,CompressionLevel.Optimal,false);
            BackupArchive.Validate(zip,null); return zip;
        }
        catch{ if(File.Exists(zip)) File.Delete(zip); throw; }
        finally{ if(Directory.Exists(stage)) Directory.Delete(stage,true); }
    }
    string CopyAsset(string original,string folder,string stage)
    {
        // Relative paths stored with '/' are converted to the platform separator and joined to the
        // data directory.
        var src=Path.IsPathRooted(original)?original:Path.Combine(data,original.Replace('/',Path.DirectorySeparatorChar));
        src=Path.GetFullPath(src); var ext=Path.GetExtension(src).ToLowerInvariant();
        // The extension allow-list is checked before existence, so an unsupported missing file
        // reports the format error.
        if(!new[]{".png",".jpg",".jpeg",".gif",".bmp",".webp",".pdf"}.Contains(ext)) throw new InvalidDataException("Un archivo adjunto tiene un formato no admitido: "+Path.GetFileName(src));
        if(!File.Exists(src)) throw new FileNotFoundException("Falta una imagen o receta del respaldo: "+Path.GetFileName(src));
        // Symbolic links and other reparse points are rejected rather than followed.
        if((File.GetAttributes(src)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("No se pueden respaldar enlaces a otros archivos.");
        // Naming by content digest means identical files share one copy, for example
        // imagenes/<digest>.png, and File.Exists skips the second copy.
        var rel=folder+"/"+BackupArchive.Digest(src)+ext; var dst=Path.Combine(stage,rel.Replace('/',Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!); if(!File.Exists(dst)) File.Copy(src,dst); return rel;
    }
    public static void ValidateDatabase(SqliteConnection c,BackupPackageManifest m)
    {
        // user_version must fall within 1 to 11 and all six named tables must exist.
        if(c.ExecuteScalar<string>("PRAGMA integrity_check")!="ok" || c.ExecuteScalar<int>("PRAGMA user_version")<1 || c.ExecuteScalar<int>("PRAGMA user_version")>11 || c.ExecuteScalar<int>("SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN ('usuarios','productos','ventas','configuracion','lotes','recetas')")!=6)
            throw new InvalidDataException("La base no es un respaldo íntegro de ZenviRel o requiere actualizar el programa.");
        // LocalOnly selects which key prefix holds the four identifiers; each must equal its
        // manifest value exactly, and a missing key reads as null.
        var pref=m.LocalOnly?"respaldo.local.":"nube.";
        foreach(var p in new[]{new[]{pref+"base-id",m.DatabaseId},new[]{pref+"cuenta-id",m.AccountId},new[]{pref+"negocio-id",m.BusinessId},new[]{pref+"sucursal-id",m.BranchId}})
            if(c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave=@k",new{k=p[0]})!=p[1]) throw new InvalidDataException("El respaldo pertenece a otra cuenta o sucursal. No se pueden combinar.");
    }
    public static BackupPackageManifest PrepareRestore(string zip,string stage,CloudReply account,CloudBranch branch)
    {
        // Identifiers are compared after this first call without a stage; only when they match is
        // the archive validated again with the stage.
        var m=BackupArchive.Validate(zip,null);
        if(m.LocalOnly) throw new InvalidDataException("Esta es una copia local completa. No corresponde a una cuenta de nube ni puede combinarse con sus sucursales.");
        if(m.AccountId!=account.AccountId||m.BusinessId!=branch.BusinessId||m.BranchId!=branch.Id||m.DatabaseId!=branch.DatabaseId) throw new InvalidDataException("El respaldo no corresponde a la cuenta y sucursal seleccionadas.");
        BackupArchive.Validate(zip,stage);
        // Beyond the shared checks, the staged schema version must equal the one recorded at
        // creation.
        using(var c=Open(Path.Combine(stage,"zenvirel.db"))) { ValidateDatabase(c,m); if(c.ExecuteScalar<int>("PRAGMA user_version")!=m.Schema) throw new InvalidDataException("El esquema no coincide con el manifiesto."); }
        return m;
    }
    public static void InstallRestore(string stage,string destination)
    {
        // Restoring into a folder that already holds zenvirel.db is refused outright.
        if(File.Exists(Path.Combine(destination,"zenvirel.db"))) throw new InvalidOperationException("Esta instalación ya tiene una base de datos. Recupera en una instalación nueva para evitar mezclar negocios.");
        // The previous destination, if any, is renamed to a unique sibling and kept; moved records
        // whether that rename happened so the catch can undo it.
        var parent=Path.GetDirectoryName(destination)!; var backup=destination+".antes-"+Guid.NewGuid().ToString("N"); bool moved=false;
        using(var c=Open(Path.Combine(stage,"zenvirel.db")))
        {
            // Each stored path is checked with SafePath before it is joined to the destination,
            // because it becomes an absolute path.
            foreach(var t in new[]{"productos","recetas"}) foreach(dynamic r in c.Query("SELECT id,imagen_path FROM "+t+" WHERE imagen_path IS NOT NULL AND imagen_path<>''")) { string rel=r.imagen_path; if(!BackupArchive.SafePath(rel)) throw new InvalidDataException("Ruta de imagen inválida."); c.Execute("UPDATE "+t+" SET imagen_path=@p WHERE id=@id",new{p=Path.Combine(destination,rel.Replace('/',Path.DirectorySeparatorChar)),id=(long)r.id}); }
            var logo=c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave='negocio.logo_path'"); if(!string.IsNullOrEmpty(logo)){ if(!BackupArchive.SafePath(logo)) throw new InvalidDataException("Ruta de logo inválida."); c.Execute("UPDATE configuracion SET valor=@p WHERE clave='negocio.logo_path'",new{p=Path.Combine(destination,logo.Replace('/',Path.DirectorySeparatorChar))}); }
            // Pending or accepted report sends are cancelled and their content cleared.
            c.Execute("UPDATE informes_envios SET estado='cancelado',contenido='',error='Equipo recuperado: verifica el correo en la nueva principal' WHERE estado IN ('pendiente','aceptado')");
            c.Execute("DELETE FROM informes_config;DELETE FROM terminales;");
            c.Execute("INSERT OR REPLACE INTO configuracion(clave,valor) VALUES('respaldo.automatico','1')");
            // Backup folder and last-backup settings are cleared while automatic backup is forced
            // on.
            c.Execute("DELETE FROM configuracion WHERE clave IN ('respaldo.carpeta','respaldo.ultimo')");
        }
        // install only after every database update succeeded
        try { Directory.CreateDirectory(parent); if(Directory.Exists(destination)) { Directory.Move(destination,backup); moved=true; } Directory.Move(stage,destination); }
        catch{ if(moved&&!Directory.Exists(destination)) Directory.Move(backup,destination); throw; }
    }
}
