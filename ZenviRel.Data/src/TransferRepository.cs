/*
 * Keeps one branch's local record of transfers between branches, and moves inventory when
 * transfers are dispatched or received. A single transfer_state row (id 1) binds the local
 * database to an account, business, branch and database. It also holds an epoch, a local stock
 * sequence, a server acknowledgement sequence, a sync cursor and an optional blocked reason.
 * Outgoing stock flows SaveDraft, then Dispatch, which decrements lots and products, advances the
 * sequence and queues the payload in transfer_outbox; incoming stock flows CachePage or
 * CacheDocument, PrepareReceipt, ConfirmReserved, then ApplyReceipt, which adds to lots.
 * Acknowledge closes outbox entries, and returns are outgoing drafts tied to an earlier received
 * transfer through transfer_return_links. Stored payloads are JSON text kept beside a SHA-256 hex
 * digest, and Decode checks that digest before parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Dalrarel.Access.Transfers;
using ZenviRel.Core.Models;

namespace ZenviRel.Data.Repositories;
/// <summary>
/// Each public method opens its own connection from the factory. The static helpers that take a
/// connection and a transaction run inside the caller's transaction, so their checks and writes
/// commit or roll back together with it.
/// </summary>
public sealed class TransferRepository
{
 readonly Core.Interfaces.IDbConnectionFactory factory;
 /// <summary>
 /// Supplies the local date for expiry checks. It defaults to DateTime.Today and can be injected to
 /// control which lots count as expired.
 /// </summary>
 private readonly Func<DateTime> localToday;
 /// <summary>
 /// The state table holds a single row with id 1, and every read of the state in this class uses
 /// this query.
 /// </summary>
 const string StateSql="SELECT * FROM transfer_state WHERE id=1";
 /// <summary>
 /// Thrown whenever stored payloads or server replies disagree with local history, for example a
 /// digest mismatch, an epoch change or an unknown local operation. Block also puts it in front of
 /// every stored blocked reason.
 /// </summary>
 const string RestoreMessage="Los traspasos requieren revisar el respaldo y su sincronización. No se repetirán movimientos de inventario. Las ventas locales pueden continuar.";
 /// <summary>
 /// Private row type for productos queries. Product normalizes its Unidad after loading.
 /// </summary>
 sealed class ProductRow:Producto{}
 /// <summary>
 /// Mirrors the lotes columns. The expiry is kept as text and is checked and normalized through
 /// Expiry whenever it is used.
 /// </summary>
 sealed class LotRow{public int Id{get;set;} public int ProductoId{get;set;} public string CodigoLote{get;set;} public string FechaCaducidad{get;set;} public decimal Cantidad{get;set;} public decimal Costo{get;set;} public bool Activo{get;set;}}
 /// <summary>
 /// A null localToday falls back to the machine's current date, while a null factory fails at
 /// construction.
 /// </summary>
 public TransferRepository(Core.Interfaces.IDbConnectionFactory factory,Func<DateTime> localToday=null){this.factory=factory??throw new ArgumentNullException(nameof(factory));this.localToday=localToday??(()=>DateTime.Today);}
 /// <summary>
 /// Returns null until Bind has inserted the state row.
 /// </summary>
 public TransferLocalState State(){using var c=factory.CreateOpenConnection();return c.QuerySingleOrDefault<TransferLocalState>(StateSql);}
 /// <summary>
 /// Serializes through TransfersJson to UTF-8 bytes and back to a string. Digest hashes exactly
 /// this text, so the stored hashes stay tied to this encoding.
 /// </summary>
 public static string Encode<T>(T value)=>Encoding.UTF8.GetString(TransfersJson.Encode(value));
 /// <summary>
 /// Produces 64 lowercase hex characters. BitConverter gives pairs such as "AB-CD", so the dashes
 /// are removed and the text is lowercased to match stored hashes.
 /// </summary>
 public static string Digest(string text){using var sha=SHA256.Create();return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Rejects a null payload, one longer than 1048576 characters, or one whose digest differs from
 /// the stored hash, all with RestoreMessage. Altered or truncated stored data therefore surfaces
 /// as the restore message rather than as a parse error.
 /// </summary>
 public static T Decode<T>(string payload,string hash)
 {if(payload==null||payload.Length>1048576||Digest(payload)!=hash)throw new InvalidOperationException(RestoreMessage);return TransfersJson.Decode<T>(Encoding.UTF8.GetBytes(payload),8388608);}
 /// <summary>
 /// Produces UTC timestamps in round-trip "o" form with invariant culture. They have a fixed
 /// layout, which List relies on when it orders by updated_utc.
 /// </summary>
 private static string Now()=>DateTime.UtcNow.ToString("o",System.Globalization.CultureInfo.InvariantCulture);
 /// <summary>
 /// Accepts only the 32-hex-digit "N" form of a non-empty GUID that equals its own canonical
 /// rendering. An uppercase id parses, but it fails the value!=id.ToString("N") comparison and is
 /// rejected.
 /// </summary>
 static void GuidId(string value){if(!Guid.TryParseExact(value,"N",out var id)||id==Guid.Empty||value!=id.ToString("N"))throw new ArgumentException("El identificador de traspaso no es válido.");}
 /// <summary>
 /// Null becomes "". Length is measured on the untrimmed value, while the required and
 /// control-character checks run on the trimmed text. Carriage return, line feed and tab are
 /// allowed only when multiline is true. The trimmed text is returned.
 /// </summary>
 static string Label(string value,int maximum,bool required=false,bool multiline=false)
 {var clean=(value??"").Trim();if(value?.Length>maximum||(required&&clean.Length==0)||clean.Any(ch=>char.IsControl(ch)&&(!multiline||(ch!='\r'&&ch!='\n'&&ch!='\t'))))throw new ArgumentException("Revisa la longitud y el contenido de nombres, códigos, usuario o nota antes de confirmar el traspaso. El catálogo original no se modificó.");return clean;}
 /// <summary>
 /// Counts UTF-8 bytes rather than characters, so accented letters use more than one byte each
 /// toward the 262144 limit.
 /// </summary>
 static void PayloadLimit(string payload){if(Encoding.UTF8.GetByteCount(payload)>262144)throw new ArgumentException("El documento supera el tamaño permitido; reduce el número de líneas antes de despachar.");}
 /// <summary>
 /// The first call creates the state row with a freshly generated epoch. Later calls only confirm
 /// that the account, business, branch and database match. Device id and generation are neither
 /// compared nor updated here; AcceptContext writes them.
 /// </summary>
 public void Bind(Dalrarel.Access.Transfers.TransferContext context)
 {
  // All five identifiers must be canonical GUIDs before the database is touched.
  foreach(var id in new[]{context.AccountId,context.BusinessId,context.BranchId,context.DatabaseId,context.DeviceId})GuidId(id);
  // The state read and the possible insert share one transaction, so the existence check and the
  // insert commit together.
  using var c=factory.CreateOpenConnection();using var tx=c.BeginTransaction();var state=c.QuerySingleOrDefault<TransferLocalState>(StateSql,transaction:tx);
  // The enabled flag is not set here. AcceptContext later copies it from the server context, and
  // Writable refuses to proceed until it is true.
  if(state==null)c.Execute("INSERT INTO transfer_state(id,account_id,business_id,branch_id,database_id,device_id,generation,epoch) VALUES(1,@AccountId,@BusinessId,@BranchId,@DatabaseId,@DeviceId,@Generation,@Epoch)",new{context.AccountId,context.BusinessId,context.BranchId,context.DatabaseId,context.DeviceId,context.Generation,Epoch=Guid.NewGuid().ToString("N")},tx);
  else if(state.AccountId!=context.AccountId||state.BusinessId!=context.BusinessId||state.BranchId!=context.BranchId||state.DatabaseId!=context.DatabaseId)throw new InvalidOperationException("La configuración de traspasos pertenece a otra cuenta, negocio, sucursal o base. No se permite reiniciar ni mezclar su historial.");
  // Commits even when the row already existed and nothing was written.
  tx.Commit();
 }
 /// <summary>
 /// Throws when the user lacks the permission. The actor name that Actor returns is discarded.
 /// </summary>
 public void RequirePermission(int userId,string permission){using var c=factory.CreateOpenConnection();Actor(c,null,userId,permission);}
 /// <summary>
 /// Returns the user's name, checked to at most 150 characters, so it can be recorded as the actor
 /// on documents and requests.
 /// </summary>
 static string Actor(System.Data.IDbConnection c,System.Data.IDbTransaction tx,int userId,string permission)
 {
  // The user must be active. A per-user row in usuario_permisos decides when present, because
  // COALESCE takes its permitido value first; otherwise the role grant in rol_permisos decides.
  // For example, a role grant combined with a user row set to 0 means denied. An unknown
  // permission key yields no row and therefore a denial.
  var name=c.QuerySingleOrDefault<string>("SELECT u.nombre FROM usuarios u WHERE u.id=@userId AND u.activo=1 AND EXISTS(\n SELECT 1 FROM permisos p LEFT JOIN usuario_permisos up ON up.usuario_id=u.id AND up.permiso_id=p.id\n WHERE p.clave=@permission AND COALESCE(up.permitido,CASE WHEN EXISTS(SELECT 1 FROM rol_permisos rp WHERE rp.rol_id=u.rol_id AND rp.permiso_id=p.id) THEN 1 ELSE 0 END)=1)",new{userId,permission},tx);
  if(name==null)throw new InvalidOperationException("La cuenta actual no tiene autorización vigente para esta acción de traspasos.");
  return Label(name,150,true);
 }
 /// <summary>
 /// Every inventory-changing path calls this first. The branch must be enabled, and any non-empty
 /// blocked reason is rethrown as the exception message.
 /// </summary>
 static TransferLocalState Writable(System.Data.IDbConnection c,System.Data.IDbTransaction tx){var state=c.QuerySingleOrDefault<TransferLocalState>(StateSql,transaction:tx);if(state==null||!state.Enabled)throw new InvalidOperationException("El dueño debe habilitar los traspasos en esta sucursal.");if(!string.IsNullOrEmpty(state.BlockedReason))throw new InvalidOperationException(state.BlockedReason);return state;}
 /// <summary>
 /// Stores RestoreMessage, a newline and the given reason. Writable then refuses work for as long
 /// as blocked_reason stays non-empty, and this class never clears it.
 /// </summary>
 public void Block(string reason){using var c=factory.CreateOpenConnection();c.Execute("UPDATE transfer_state SET blocked_reason=@reason WHERE id=1",new{reason=RestoreMessage+"\n"+reason});}
 /// <summary>
 /// Builds the handshake sent to the server. QuerySingle throws if Bind has not created the state
 /// row yet.
 /// </summary>
 public Dalrarel.Access.Transfers.TransferContextRequest ContextRequest()
 {
  using var c=factory.CreateOpenConnection();var state=c.QuerySingle<TransferLocalState>(StateSql);
  // Lists every operation still in flight: unacknowledged outbox entries, receipts neither acked
  // nor rejected, and return links in draft or reserved phase. UNION removes duplicate ids and
  // ORDER BY 1 sorts them.
  return new Dalrarel.Access.Transfers.TransferContextRequest {ClientProtocol=2,Epoch=state.Epoch,LocalSequence=state.LocalStockSequence,AfterSequence=state.SyncCursor,PendingOperationIds=c.Query<string>("SELECT operation_id FROM transfer_outbox WHERE acknowledged=0 UNION SELECT id FROM transfer_receipts WHERE phase NOT IN ('acked','rejected') UNION SELECT document_id FROM transfer_return_links WHERE phase IN ('draft','reserved') ORDER BY 1").ToList()};
 }
 /// <summary>
 /// Checks the server's view of this branch against local history before adopting its settings. Any
 /// disagreement blocks the branch permanently through Block.
 /// </summary>
 public void AcceptContext(Dalrarel.Access.Transfers.TransferReply reply)
 {
  var state=State();var context=reply?.Context;
  if(state==null||context==null)throw new InvalidOperationException("La respuesta no contiene el contexto de esta sucursal.");
  // A mismatch means the identity or epoch differs, the server demands reconciliation, or the
  // server checkpoint lies outside the acknowledged-to-local range. With a local sequence of 10
  // and an acknowledged sequence of 7, checkpoints 8 to 10 pass, while 6 or 12 block the branch.
  var mismatch=context.AccountId!=state.AccountId||context.BusinessId!=state.BusinessId||context.BranchId!=state.BranchId||context.DatabaseId!=state.DatabaseId||context.Epoch!=state.Epoch||context.ReconciliationRequired||context.ServerCheckpoint>state.LocalStockSequence||context.ServerCheckpoint<state.ServerAckSequence;
  // Operations are checked only when the identity already matches, and on a separate read
  // connection.
  if(!mismatch)using(var verify=factory.CreateOpenConnection())
   foreach(var item in reply.Operations??new())
   {
    // A receipt the server holds as reserved must exist exactly once in transfer_receipts.
    if(item.Kind=="receipt"&&item.State=="reserved"&&verify.ExecuteScalar<int>("SELECT count(*) FROM transfer_receipts WHERE id=@Id",item)!=1)mismatch=true;
    // A dispatch the server awaits acknowledgement for must exist exactly once in the outbox as a
    // dispatch.
    if(item.Kind=="dispatch"&&item.State=="pending_ack"&&verify.ExecuteScalar<int>("SELECT count(*) FROM transfer_outbox WHERE operation_id=@Id AND operation_type='dispatch'",item)!=1)mismatch=true;
   }
  // The block is written before throwing, so later Writable calls keep failing after this
  // exception.
  if(mismatch){Block("La nube y el historial local no coinciden; puede haberse restaurado una copia anterior.");throw new InvalidOperationException(RestoreMessage);}
  // Adopts enabled, the server checkpoint, device id and generation from the server context. The
  // acknowledged sequence is assigned directly here, whereas Acknowledge only ever raises it.
  using var c=factory.CreateOpenConnection();c.Execute("UPDATE transfer_state SET enabled=@Enabled,server_ack_sequence=@ServerCheckpoint,device_id=@DeviceId,generation=@Generation WHERE id=1",context);
 }
 /// <summary>
 /// Newest documents come first. A single row with a bad digest makes the whole call throw.
 /// </summary>
 public List<Dalrarel.Access.Transfers.TransferDocument> List()
 {
  using var c=factory.CreateOpenConnection();
  return c.Query("SELECT payload,payload_hash FROM transfer_documents ORDER BY updated_utc DESC,id").Select(r=>Decode<Dalrarel.Access.Transfers.TransferDocument>((string)r.payload,(string)r.payload_hash)).ToList();
 }
 /// <summary>
 /// Validates the id format and returns null when no such document is cached.
 /// </summary>
 public Dalrarel.Access.Transfers.TransferDocument Detail(string id)
 {GuidId(id);using var c=factory.CreateOpenConnection();return Detail(c,null,id);}
 /// <summary>
 /// Transaction-aware overload used inside write paths. It returns null for an absent row and
 /// decodes with a digest check otherwise.
 /// </summary>
 static Dalrarel.Access.Transfers.TransferDocument Detail(System.Data.IDbConnection c,System.Data.IDbTransaction tx,string id)
 {var row=c.QuerySingleOrDefault("SELECT payload,payload_hash FROM transfer_documents WHERE id=@id",new{id},tx);return row==null?null:Decode<Dalrarel.Access.Transfers.TransferDocument>((string)row.payload,(string)row.payload_hash);}
 /// <summary>
 /// Unit must be exactly "pieza" or "granel". Quantities run from above 0 up to 1000000, with at
 /// most three decimals. For example, 2.5 pieza fails unless fractionable, 2.5 granel passes, and
 /// 1.2345 fails in any unit.
 /// </summary>
 public static void ValidateQuantity(decimal quantity,string unit,bool fractionable=false)
 {
  if(quantity<=0||quantity>1000000m||(unit!="pieza"&&unit!="granel")||(unit=="pieza"&&!fractionable&&(quantity!=decimal.Truncate(quantity)))||decimal.Round(quantity,3)!=quantity)
   throw new ArgumentException("La cantidad debe ser positiva, con hasta tres decimales; piezas enteras salvo producto fraccionable, máximo un millón.");
 }
 /// <summary>
 /// Trims and lowercases, so " Pieza " becomes "pieza" and then matches ValidateQuantity.
 /// </summary>
 static string Unit(string value)=>(value??"").Trim().ToLowerInvariant();
 /// <summary>
 /// Loads only active products and normalizes the unit. Calling Medication discards its result, but
 /// it throws when the catalog's medication data is invalid, so invalid products stop here.
 /// </summary>
 static ProductRow Product(System.Data.IDbConnection c,System.Data.IDbTransaction tx,int id)
 {var p=c.QuerySingleOrDefault<ProductRow>("SELECT * FROM productos WHERE id=@id",new{id},tx);if(p==null||!p.Activo)throw new InvalidOperationException("Selecciona un producto local activo; no se crean equivalencias por nombre.");p.Unidad=Unit(p.Unidad);Medication(p);return p;}
 /// <summary>
 /// Copies the catalog's medication fields into a TransferMedication and normalizes them in one
 /// step.
 /// </summary>
 static TransferMedication Medication(ProductRow product)=>NormalizeMedication(new TransferMedication
 {Substance=product.SustanciaActiva,Laboratory=product.Laboratorio,Presentation=product.Presentacion,Concentration=product.Concentracion,SanitaryRegistration=product.RegistroSanitario,RequiresPrescription=product.RequiereReceta,ControlGroup=product.GrupoControl,Fractionable=product.Fraccionable,PiecesPerBox=product.PiezasPorCaja});
 /// <summary>
 /// Returns a new, trimmed copy and leaves the input untouched. PiecesPerBox must lie in (0,
 /// 1000000], and the control group must be one of the listed values, compared ignoring case but
 /// kept in its given casing.
 /// </summary>
 static TransferMedication NormalizeMedication(TransferMedication m)
 {
  if(m==null||m.PiecesPerBox<=0||m.PiecesPerBox>1000000m)throw new ArgumentException("Revisa la presentación y piezas por caja del producto.");
  var group=Label(m.ControlGroup,32,true);
  if(!new[]{"libre","antibiotico","I","II","III","IV","V","VI"}.Contains(group,StringComparer.OrdinalIgnoreCase))throw new ArgumentException("Revisa la clasificación del producto en su catálogo.");
  return new TransferMedication{Substance=Label(m.Substance,200),Laboratory=Label(m.Laboratory,200),Presentation=Label(m.Presentation,200),Concentration=Label(m.Concentration,200),SanitaryRegistration=Label(m.SanitaryRegistration,128),RequiresPrescription=m.RequiresPrescription,ControlGroup=group,Fractionable=m.Fractionable,PiecesPerBox=m.PiecesPerBox};
 }
 /// <summary>
 /// Both sides are normalized first, so an invalid side throws instead of comparing false. The two
 /// flags and PiecesPerBox must be equal, and the six text fields match ignoring case after
 /// trimming, so "Paracetamol " equals "paracetamol".
 /// </summary>
 static bool SameMedication(TransferMedication a,TransferMedication b)
 {a=NormalizeMedication(a);b=NormalizeMedication(b);return a.RequiresPrescription==b.RequiresPrescription&&a.Fractionable==b.Fractionable&&a.PiecesPerBox==b.PiecesPerBox&&new[]{a.Substance,a.Laboratory,a.Presentation,a.Concentration,a.SanitaryRegistration,a.ControlGroup}.Zip(new[]{b.Substance,b.Laboratory,b.Presentation,b.Concentration,b.SanitaryRegistration,b.ControlGroup},(x,y)=>string.Equals(x,y,StringComparison.OrdinalIgnoreCase)).All(x=>x);}
 /// <summary>
 /// Null means the lot has no expiry and passes through. Any other value, the empty string
 /// included, must parse as yyyy-MM-dd and is returned re-formatted in that same pattern, so
 /// comparisons use one fixed form.
 /// </summary>
 static string Expiry(string value)
 {
  if(value==null)return null;
  if(!DateTime.TryParseExact(value,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var date))throw new InvalidOperationException("La caducidad del lote no es válida; revisa el lote sin modificar su historial.");
  return date.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture);
 }
 /// <summary>
 /// Ordinal comparison works because yyyy-MM-dd text sorts chronologically. A lot expiring today is
 /// not expired; one dated the day before is. A lot without an expiry never expires.
 /// </summary>
 bool Expired(string expiry){return expiry!=null&&string.CompareOrdinal(Expiry(expiry),localToday().Date.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture))<0;}
 /// <summary>
 /// Null lot codes stay null, and others are trimmed and limited to 128 characters.
 /// </summary>
 static string LotCode(string value)=>value==null?null:Label(value,128);
 /// <summary>
 /// The lot must exist, be active and belong to productId. Its expiry format, code and cost (0 to
 /// 1000000000) are validated. Expired lots are refused only when dispatch is true.
 /// </summary>
 LotRow Lot(System.Data.IDbConnection c,System.Data.IDbTransaction tx,int id,int productId,bool dispatch)
 {
  var lot=c.QuerySingleOrDefault<LotRow>("SELECT * FROM lotes WHERE id=@id AND producto_id=@productId",new{id,productId},tx);if(lot==null||!lot.Activo)throw new InvalidOperationException("El lote seleccionado no existe, está inactivo o pertenece a otro producto.");
  Expiry(lot.FechaCaducidad);LotCode(lot.CodigoLote);if(lot.Costo<0||lot.Costo>1000000000m)throw new InvalidOperationException("Revisa el costo del lote antes de continuar.");
  if(dispatch&&Expired(lot.FechaCaducidad))throw new InvalidOperationException("No se despachan lotes caducados. Revisa caducidades y mercancía física.");
  return lot;
 }
 /// <summary>
 /// Product also enforces that the product is active. (fecha_caducidad IS NULL) sorts false first,
 /// so dated lots come earliest-expiry-first, undated lots come last, and id breaks ties. Empty and
 /// expired lots are then filtered out in memory.
 /// </summary>
 public List<Lote> AvailableLots(int productId)
 {
  using var c=factory.CreateOpenConnection();var product=Product(c,null,productId);
  return c.Query<LotRow>("SELECT * FROM lotes WHERE producto_id=@productId AND activo=1 ORDER BY (fecha_caducidad IS NULL),fecha_caducidad,id",new{productId})
   .Where(l=>l.Cantidad>0&&!Expired(l.FechaCaducidad))
   .Select(l=>new Lote{Id=l.Id,ProductoId=l.ProductoId,CodigoLote=l.CodigoLote,FechaCaducidad=l.FechaCaducidad==null?null:(DateTime?)DateTime.ParseExact(Expiry(l.FechaCaducidad),"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),Cantidad=l.Cantidad,Costo=l.Costo,Activo=l.Activo,ProductoNombre=product.Nombre}).ToList();
 }
 /// <summary>
 /// The quantity is checked with the source line's fractionable flag. The destination product's
 /// unit and medication must match the sender's snapshot. Expired stock is accepted only when the
 /// receiver explicitly opts in.
 /// </summary>
 void MatchDestination(TransferLine source,ProductRow target,bool acceptExpired)
 {
  ValidateQuantity(source.Quantity,source.Unit,source.Medication?.Fractionable==true);
  if(source.Unit!=target.Unidad||!SameMedication(source.Medication,Medication(target)))throw new InvalidOperationException("La unidad, presentación, fraccionamiento o clasificación del producto destino no coincide. Revisa Productos; el catálogo no se modificó.");
  if(Expired(source.ExpiryDate)&&!acceptExpired)throw new InvalidOperationException("El lote caducó; confirma explícitamente su recepción física como no vendible, conservando su caducidad.");
 }
 /// <summary>
 /// Fingerprints a draft request. Items are sorted by product and then lot, so the same selection
 /// in another order hashes alike; e.g. "dest|5|note|3:10:2;3:11:1.5" for two lots of product 3
 /// drafted by user 5.
 /// </summary>
 static string RequestHash(string destination,IList<TransferSendItem> items,string note,int actor)=>Digest(destination+"|"+actor+"|"+note+"|"+string.Join(";",items.OrderBy(x=>x.ProductId).ThenBy(x=>x.LotId).Select(x=>x.ProductId+":"+x.LotId+":"+x.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture))));
 /// <summary>
 /// Idempotent by operationId: a retry with the same request returns the stored draft, while a
 /// different request under the same id throws. No stock moves here; Dispatch performs them.
 /// </summary>
 public Dalrarel.Access.Transfers.TransferDocument SaveDraft(string operationId,string destination,IList<TransferSendItem> items,string note,int userId,Dalrarel.Access.Transfers.TransferReturnRequest returnRequest=null)
 {
  // Allows 1 to 100 items, none null, and each lot at most once.
  GuidId(operationId);GuidId(destination);if(items==null||items.Count<1||items.Count>100||items.Any(x=>x==null)||items.Select(x=>x.LotId).Distinct().Count()!=items.Count)throw new ArgumentException("Selecciona de 1 a 100 lotes sin repetir.");
  // The note is normalized before hashing, so a retry that differs only by surrounding whitespace
  // produces the same hash.
  note=Label(note,1000,false,true);var requestHash=RequestHash(destination,items,note,userId);
  // For returns, the hash also covers the original transfer and each return line ordered by its
  // original line number, so a plain draft and a return draft with the same items do not collide.
  if(returnRequest!=null)requestHash=Digest(requestHash+"|return:"+returnRequest.OriginalTransferId+"|"+string.Join(";",returnRequest.Lines.OrderBy(x=>x.OriginalLineNumber).Select(x=>x.ProductId+":"+x.LotId+":"+x.OriginalLineNumber)));
  // The state check, the permission check and every write below share this transaction.
  using var c=factory.CreateOpenConnection();using var tx=c.BeginTransaction();var state=Writable(c,tx);var actor=Actor(c,tx,userId,"traspasos.enviar");
  if(destination==state.BranchId)throw new ArgumentException("Elige una sucursal de destino diferente.");
  var existing=c.QuerySingleOrDefault("SELECT direction,local_request_hash FROM transfer_documents WHERE id=@operationId",new{operationId},tx);
  // A matching earlier draft is returned without any writes. The open transaction simply ends
  // without a commit.
  if(existing!=null){if(existing.direction!="outgoing"||existing.local_request_hash!=requestHash)throw new InvalidOperationException("No se puede reutilizar la operación con productos o cantidades diferentes.");return Detail(c,tx,operationId);}
  if(returnRequest!=null)
  {
   // Returns need the return permission on top of the send permission.
   Actor(c,tx,userId,"traspasos.devolver");
   // The two lists must pair exactly: same count, and each return line matched by product, lot and
   // quantity.
   if(returnRequest.Lines==null||returnRequest.Lines.Count!=items.Count||returnRequest.Lines.Any(line=>!items.Any(item=>item.ProductId==line.ProductId&&item.LotId==line.LotId&&item.Quantity==line.Quantity)))throw new ArgumentException("Las líneas no coinciden con los lotes de la devolución.");
   // The return request is stamped with the epoch, the current sequence, the actor and the reason
   // before validation. Passing null as ignore counts every reserved or dispatched return against
   // the received totals.
   returnRequest.ReturnId=operationId;returnRequest.Epoch=state.Epoch;returnRequest.CurrentLocalSequence=state.LocalStockSequence;returnRequest.Actor=actor;returnRequest.Reason=note;ValidateLocalReturn(c,tx,state,returnRequest,destination,null);
  }
  var document=new Dalrarel.Access.Transfers.TransferDocument {ReturnOfTransferId=returnRequest?.OriginalTransferId,Id=operationId,BusinessId=state.BusinessId,FromBranchId=state.BranchId,ToBranchId=destination,Status="draft",Actor=actor,Note=note,CreatedUtc=Now(),UpdatedUtc=Now()};
  var lineNumber=0;
  // Lines are numbered from 1 in product-then-lot order, so numbering does not depend on the
  // caller's order.
  foreach(var item in items.OrderBy(x=>x.ProductId).ThenBy(x=>x.LotId))
  {
   // Plain sends refuse expired lots, but returns pass dispatch=false and may send expired stock
   // back.
   var product=Product(c,tx,item.ProductId);ValidateQuantity(item.Quantity,product.Unidad,product.Fraccionable);var lot=Lot(c,tx,item.LotId,item.ProductId,returnRequest==null);
   // Each local product gets one stable GUID, created on first use and reused after, so receivers
   // can recognise the same product across shipments.
   var productKey=c.QuerySingleOrDefault<string>("SELECT product_guid FROM transfer_products WHERE local_product_id=@ProductId",item,tx);if(productKey==null){productKey=Guid.NewGuid().ToString("N");c.Execute("INSERT INTO transfer_products(local_product_id,product_guid) VALUES(@ProductId,@key)",new{item.ProductId,key=productKey},tx);}
   // Likewise each local lot gets one stable GUID. ValidateDocument later rejects documents that
   // repeat a lot key.
   var lotKey=c.QuerySingleOrDefault<string>("SELECT lot_guid FROM transfer_lots WHERE local_lot_id=@LotId",item,tx);if(lotKey==null){lotKey=Guid.NewGuid().ToString("N");c.Execute("INSERT INTO transfer_lots(local_lot_id,lot_guid) VALUES(@LotId,@lotKey)",new{item.LotId,lotKey},tx);}
   // Snapshots catalog and lot data, including the current lot cost, into the line. Dispatch
   // compares this snapshot with the catalog again before moving stock.
   document.Lines.Add(new TransferLine{LineNumber=++lineNumber,ProductKey=productKey,SourceProductId=product.Id,SourceLotKey=lotKey,SourceLotId=lot.Id,LotCode=LotCode(lot.CodigoLote),ExpiryDate=Expiry(lot.FechaCaducidad),Medication=Medication(product),Name=Label(product.Nombre,200,true),Barcode=Label(product.CodigoBarras,128),Unit=product.Unidad,Quantity=item.Quantity,UnitCost=lot.Costo});
  }
  // Builds a dispatch-shaped payload only to enforce the size limit at draft time. The checked
  // addition throws on sequence overflow.
  PayloadLimit(Encode(new TransferDispatchRequest{TransferId=document.Id,OperationId=document.Id,BusinessId=state.BusinessId,FromBranchId=state.BranchId,ToBranchId=destination,DatabaseId=state.DatabaseId,Epoch=state.Epoch,LocalSequence=checked(state.LocalStockSequence+1),Actor=actor,OccurredUtc=Now(),Note=note,Lines=document.Lines}));
  // Single throws unless exactly one return line matches each document line, which keeps the
  // return line numbers consistent with the document.
  if(returnRequest!=null)foreach(var line in document.Lines)returnRequest.Lines.Single(x=>x.LotId==line.SourceLotId&&x.ProductId==line.SourceProductId).ReturnLineNumber=line.LineNumber;
  SaveDocument(c,tx,document,"outgoing",userId,requestHash);
  // The return link starts in phase 'draft' with its own digest. MarkReturnReservation must move
  // it to 'reserved' before Dispatch accepts it.
  if(returnRequest!=null){var requestBody=Encode(returnRequest);c.Execute("INSERT INTO transfer_return_links(document_id,original_id,request_json,request_hash,phase) VALUES(@id,@parent,@body,@hash,'draft')",new{id=operationId,parent=returnRequest.OriginalTransferId,body=requestBody,hash=Digest(requestBody)},tx);}
  tx.Commit();return document;
 }
 /// <summary>
 /// Turns a draft into an outgoing shipment in one transaction: it decrements lots and products,
 /// logs movements, advances the local sequence and queues the payload for sending.
 /// </summary>
 public TransferDispatchRequest Dispatch(string id,int userId)
 {
  GuidId(id);using var c=factory.CreateOpenConnection();using var tx=c.BeginTransaction();var state=Writable(c,tx);var actor=Actor(c,tx,userId,"traspasos.enviar");
  var outbox=c.QuerySingleOrDefault<TransferOutboxEntry>("SELECT * FROM transfer_outbox WHERE operation_id=@id",new{id},tx);
  // A retry returns the already-queued payload with its original sequence instead of moving stock
  // twice. An id used by a receipt is rejected.
  if(outbox!=null){if(outbox.OperationType!="dispatch")throw new InvalidOperationException("El identificador ya pertenece a otra operación.");return Decode<TransferDispatchRequest>(outbox.Payload,outbox.PayloadHash);}
  // Refuses to dispatch while any receipt is in prepared or reserved phase.
  if(c.ExecuteScalar<int>("SELECT count(*) FROM transfer_receipts WHERE phase IN ('prepared','reserved')",transaction:tx)>0)throw new InvalidOperationException("Sincroniza la recepción pendiente antes de despachar otro envío.");
  var document=Detail(c,tx,id)??throw new InvalidOperationException("No se encontró el borrador del envío.");
  // Only drafts that belong to this branch can be dispatched, so a cancelled or already sent draft
  // is refused.
  if(document.Status!="draft"||document.FromBranchId!=state.BranchId)throw new InvalidOperationException("Este documento ya no es un borrador de la sucursal.");
  var returnRequest=ReturnRequest(c,tx,id);
  // A return needs the return permission and a link already in 'reserved' phase. It is revalidated
  // while excluding its own reservation from the returned totals.
  if(returnRequest!=null){Actor(c,tx,userId,"traspasos.devolver");if(c.QuerySingle<string>("SELECT phase FROM transfer_return_links WHERE document_id=@id",new{id},tx)!="reserved")throw new InvalidOperationException("Confirma las cantidades en la nube antes de descontar el lote.");ValidateLocalReturn(c,tx,state,returnRequest,document.ToBranchId,id);}
  // products caches rows per product for the totals check and for Move. locked holds each lot to
  // be decremented, keyed by lot id.
  var products=new Dictionary<int,ProductRow>();var locked=new Dictionary<int,LotRow>();
  foreach(var line in document.Lines)
  {
   var product=Product(c,tx,line.SourceProductId);ValidateQuantity(line.Quantity,product.Unidad,product.Fraccionable);var lot=Lot(c,tx,line.SourceLotId,product.Id,returnRequest==null);
   // The draft snapshot must still match the current catalog and lot data; otherwise the user must
   // prepare a new draft.
   if(line.Unit!=product.Unidad||!SameMedication(line.Medication,Medication(product))||line.LotCode!=LotCode(lot.CodigoLote)||line.ExpiryDate!=Expiry(lot.FechaCaducidad))throw new InvalidOperationException("Los datos del producto o lote cambiaron desde el borrador. Revisa y prepara otro envío.");
   // Each lot may appear once and must cover its line quantity.
   if(locked.ContainsKey(lot.Id)||lot.Cantidad<line.Quantity)throw new InvalidOperationException("La existencia del lote cambió o el lote está repetido.");
   // The line cost is refreshed to the lot's current cost before the line is validated.
   line.UnitCost=lot.Costo;ValidateLine(line);
   products[product.Id]=product;locked.Add(lot.Id,lot);
  }
  // Product stock must also cover the sum of its lines. For example, lots holding 5 and 3 for a
  // product whose Existencia is 6 fail, because 8 is greater than 6.
  foreach(var grouped in document.Lines.GroupBy(x=>x.SourceProductId))if(products[grouped.Key].Existencia<grouped.Sum(x=>x.Quantity))throw new InvalidOperationException("La existencia total del producto no alcanza para todos los lotes seleccionados.");
  // Computed now and compared after NextSequence, so a concurrent change to the counter is
  // detected.
  var sequence=checked(state.LocalStockSequence+1);
  document.Actor=actor;
  var request=new TransferDispatchRequest{TransferId=id,OperationId=id,BusinessId=state.BusinessId,FromBranchId=state.BranchId,ToBranchId=document.ToBranchId,DatabaseId=state.DatabaseId,Epoch=state.Epoch,LocalSequence=sequence,Actor=document.Actor,OccurredUtc=Now(),Note=document.Note,Lines=document.Lines};
  // Validates the final request fields and the payload size before any stock is written.
  var payload=Encode(request);var hash=Digest(payload);Label(request.Actor,150,true);Label(request.Note,1000,false,true);GuidId(request.ToBranchId);GuidId(request.Epoch);PayloadLimit(payload);
  // Sets each lot to its read quantity minus the line, as invariant text. The WHERE clause must
  // still match exactly one active lot of the same product, or the whole transaction is abandoned.
  foreach(var line in document.Lines){var lot=locked[line.SourceLotId];if(c.Execute("UPDATE lotes SET cantidad=@remaining WHERE id=@Id AND producto_id=@ProductoId AND activo=1",new{remaining=(lot.Cantidad-line.Quantity).ToString(System.Globalization.CultureInfo.InvariantCulture),lot.Id,ProductoId=lot.ProductoId},tx)!=1)throw new InvalidOperationException("El lote cambió antes de confirmar el envío.");}
  // One negative movement per product, covering the total of its lines and tagged with the
  // transfer id.
  foreach(var grouped in document.Lines.GroupBy(x=>x.SourceProductId))Move(c,tx,products[grouped.Key],-grouped.Sum(x=>x.Quantity),userId,"traspaso_salida",id);
  // Throwing here happens before Commit, so none of the stock writes above are kept.
  if(NextSequence(c,tx)!=sequence)throw new InvalidOperationException("El contador local cambió inesperadamente; no se confirmó el envío.");
  if(returnRequest!=null)c.Execute("UPDATE transfer_return_links SET phase='dispatched' WHERE document_id=@id",new{id},tx);
  document.Status="pending_send";document.UpdatedUtc=request.OccurredUtc;
  // Passing a null request hash lets SaveDocument's COALESCE keep the hash stored with the draft.
  SaveDocument(c,tx,document,"outgoing",userId,null);
  var requestHash=c.QuerySingle<string>("SELECT local_request_hash FROM transfer_documents WHERE id=@id",new{id},tx);
  // The transfer id serves as both operation id and document id. The outbox row carries the
  // sequence that Acknowledge later checks.
  c.Execute("INSERT INTO transfer_outbox(operation_id,operation_type,document_id,payload,payload_hash,request_hash,local_sequence,created_utc) VALUES(@id,'dispatch',@id,@payload,@hash,@requestHash,@seq,@now)",new{id,payload,hash,requestHash,seq=sequence,now=Now()},tx);
  tx.Commit();return request;
 }
 /// <summary>
 /// Marks a draft cancelled without deleting it. No stock is restored because a draft never moved
 /// any.
 /// </summary>
 public void CancelDraft(string id,int userId)
 {
  using var c=factory.CreateOpenConnection();using var tx=c.BeginTransaction();Writable(c,tx);Actor(c,tx,userId,"traspasos.enviar");
  var document=Detail(c,tx,id)??throw new InvalidOperationException("No se encontró el borrador.");
  if(document.Status!="draft")throw new InvalidOperationException("Un envío que ya descontó inventario no se cancela borrando sus filas.");
  // A return draft can be cancelled only after its link reached 'cancelled' through
  // MarkReturnReservation.
  if(ReturnRequest(c,tx,id)!=null&&c.QuerySingle<string>("SELECT phase FROM transfer_return_links WHERE document_id=@id",new{id},tx)!="cancelled")throw new InvalidOperationException("Cancela primero la autorización de la devolución en la nube; no se liberaron cantidades.");
  document.Status="draft_cancelled";document.UpdatedUtc=Now();SaveDocument(c,tx,document,"outgoing",userId,null);tx.Commit();
 }
 /// <summary>
 /// Increments inside the caller's transaction and reads the new value back. For example, 10
 /// becomes 11 and 11 is returned.
 /// </summary>
 static long NextSequence(System.Data.IDbConnection c,System.Data.IDbTransaction tx){c.Execute("UPDATE transfer_state SET local_stock_sequence=local_stock_sequence+1 WHERE id=1",null,tx,null,null);return c.ExecuteScalar<long>("SELECT local_stock_sequence FROM transfer_state WHERE id=1",null,tx,null,null);}
 /// <summary>
 /// Writes the product's new stock as the loaded Existencia plus delta, and logs the movement. For
 /// example, Existencia 10 and delta -3 store 7 both in productos and in existencia_resultante.
 /// </summary>
 static void Move(System.Data.IDbConnection c,System.Data.IDbTransaction tx,ProductRow product,decimal delta,int userId,string kind,string reference)
 {
  var result=product.Existencia+delta;c.Execute("UPDATE productos SET existencia=@result,fecha_modificacion=@now WHERE id=@Id",new{result=result.ToString(System.Globalization.CultureInfo.InvariantCulture),now=DateTime.Now,product.Id},tx);
  c.Execute("INSERT INTO inventario_movimientos(producto_id,tipo,cantidad,existencia_resultante,motivo,referencia,usuario_id,fecha)\n VALUES(@Id,@kind,@delta,@result,'Traspaso entre sucursales',@reference,@userId,@now)",new{product.Id,kind,delta=delta.ToString(System.Globalization.CultureInfo.InvariantCulture),result=result.ToString(System.Globalization.CultureInfo.InvariantCulture),reference,userId,now=DateTime.Now},tx);
 }
 /// <summary>
 /// Upserts the document and its lines. On conflict, the document keeps its id, branches,
 /// direction, created time and user, while the line upsert changes only received quantity and
 /// cost. Local product and lot ids are stored only for outgoing documents.
 /// </summary>
 static void SaveDocument(System.Data.IDbConnection c,System.Data.IDbTransaction tx,Dalrarel.Access.Transfers.TransferDocument document,string direction,int? userId,string requestHash)
 {
  var payload=Encode(document);var hash=Digest(payload);
  // COALESCE keeps the existing local_request_hash when the caller passes null.
  c.Execute("INSERT INTO transfer_documents(id,source_branch_id,destination_branch_id,direction,state,payload,payload_hash,local_request_hash,created_utc,updated_utc,user_id)\n VALUES(@Id,@FromBranchId,@ToBranchId,@direction,@Status,@payload,@hash,@requestHash,@CreatedUtc,@UpdatedUtc,@userId)\n ON CONFLICT(id) DO UPDATE SET state=excluded.state,payload=excluded.payload,payload_hash=excluded.payload_hash,updated_utc=excluded.updated_utc,local_request_hash=COALESCE(excluded.local_request_hash,transfer_documents.local_request_hash)",new{document.Id,document.FromBranchId,document.ToBranchId,direction,document.Status,payload,hash,requestHash,document.CreatedUtc,document.UpdatedUtc,userId},tx);
  foreach(var line in document.Lines)c.Execute("INSERT INTO transfer_lines(document_id,line_id,source_product_guid,local_product_id,product_name,barcode,unit,source_lot_guid,local_source_lot_id,lot_code,expiry_date,medication_json,quantity,source_unit_cost,received_quantity)\n VALUES(@Id,@LineNumber,@ProductKey,@local,@Name,@Barcode,@Unit,@SourceLotKey,@lot,@LotCode,@ExpiryDate,@medication,@qty,@cost,@received)\n ON CONFLICT(document_id,line_id) DO UPDATE SET received_quantity=excluded.received_quantity,source_unit_cost=excluded.source_unit_cost",new{document.Id,line.LineNumber,line.ProductKey,local=direction=="outgoing"?(int?)line.SourceProductId:null,line.Name,line.Barcode,line.Unit,line.SourceLotKey,lot=direction=="outgoing"?(int?)line.SourceLotId:null,line.LotCode,line.ExpiryDate,medication=Encode(line.Medication),qty=line.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture),cost=line.UnitCost.ToString(System.Globalization.CultureInfo.InvariantCulture),received=line.ReceivedQuantity.ToString(System.Globalization.CultureInfo.InvariantCulture)},tx);
 }
 /// <summary>
 /// Checks a line's identity, catalog text, expiry, medication and quantities before it is trusted.
 /// </summary>
 static void ValidateLine(TransferLine line)
 {
  if(line==null||line.LineNumber<1||line.LineNumber>100||line.SourceProductId<1||line.SourceLotId<1)throw new InvalidOperationException("La línea no identifica el producto y lote originales.");
  GuidId(line.ProductKey);GuidId(line.SourceLotKey);Label(line.Name,200,true);Label(line.Barcode,128);LotCode(line.LotCode);Expiry(line.ExpiryDate);var medication=NormalizeMedication(line.Medication);
  ValidateQuantity(line.Quantity,line.Unit,medication.Fractionable);
  // Received and reserved quantities must be non-negative, have three decimals at most, be whole
  // for non-fractionable pieces, and together not exceed the line quantity. For example, quantity
  // 10 with 6 received and 5 reserved fails.
  if(line.ReceivedQuantity<0||line.ReservedQuantity<0||line.ReceivedQuantity+line.ReservedQuantity>line.Quantity||line.UnitCost<0||line.UnitCost>1000000000m||decimal.Round(line.ReceivedQuantity,3)!=line.ReceivedQuantity||decimal.Round(line.ReservedQuantity,3)!=line.ReservedQuantity||(line.Unit=="pieza"&&!medication.Fractionable&&(line.ReceivedQuantity!=decimal.Truncate(line.ReceivedQuantity)||line.ReservedQuantity!=decimal.Truncate(line.ReservedQuantity))))
   throw new InvalidOperationException("El documento contiene cantidades o costos inválidos.");
 }
 /// <summary>
 /// Stores one server document after validation. Direction is 'outgoing' when this branch is the
 /// sender and 'incoming' otherwise.
 /// </summary>
 public void CacheDocument(Dalrarel.Access.Transfers.TransferDocument document)
 {
  if(document==null)return;var state=State();ValidateDocument(document,state);using var c=factory.CreateOpenConnection();using var tx=c.BeginTransaction();SaveDocument(c,tx,document,document.FromBranchId==state.BranchId?"outgoing":"incoming",null,null);tx.Commit();
 }
 /// <summary>
 /// Rejects server documents with invalid ids, texts or lines, documents with the same branch on
 /// both ends, negative sequences, documents of another business or branch, or repeated lines or
 /// lots.
 /// </summary>
 static void ValidateDocument(Dalrarel.Access.Transfers.TransferDocument document,TransferLocalState state)
 {
  if(document==null)throw new InvalidOperationException("El documento recibido no es válido.");GuidId(document.Id);GuidId(document.BusinessId);GuidId(document.FromBranchId);GuidId(document.ToBranchId);Label(document.Actor,150,true);Label(document.Note,1000,false,true);Label(document.Status,64,true);
  if(document.FromBranchId==document.ToBranchId||document.Sequence<0)throw new InvalidOperationException("El documento no identifica sucursales diferentes o contiene una secuencia inválida.");
  if(document.BusinessId!=state.BusinessId||(document.FromBranchId!=state.BranchId&&document.ToBranchId!=state.BranchId))throw new InvalidOperationException("El documento no pertenece a esta sucursal.");
  if(document.Lines==null||document.Lines.Count<1||document.Lines.Count>100||document.Lines.Select(x=>x.LineNumber).Distinct().Count()!=document.Lines.Count)throw new InvalidOperationException("El servidor respondió con un documento inválido.");
  // Null lines map to a null key here, and ValidateLine rejects them in the loop below.
  if(document.Lines.Select(x=>x?.SourceLotKey).Distinct().Count()!=document.Lines.Count)throw new InvalidOperationException("El documento repite lotes originales.");
  foreach(var line in document.Lines)ValidateLine(line);
 }
 /// <summary>
 /// Stores one page of synced documents and advances the cursor. When a page promises more, its
 /// cursor must strictly advance: with cursor 40, NextSequence 40 is rejected if HasMore is true
 /// and accepted if HasMore is false.
 /// </summary>
 public void CachePage(Dalrarel.Access.Transfers.TransferReply page)
 {
  var state=State();if(page.NextSequence<state.SyncCursor||(page.HasMore&&page.NextSequence<=state.SyncCursor))throw new InvalidOperationException("El cursor de sincronización no avanzó correctamente.");
  // Validating every document before writing means one bad document leaves the whole page unsaved.
  var transfers=page.Transfers??new List<Dalrarel.Access.Transfers.TransferDocument>();foreach(var document in transfers)ValidateDocument(document,state);
  using var c=factory.CreateOpenConnection();using var tx=c.BeginTransaction();
  foreach(var document in transfers)SaveDocument(c,tx,document,document.FromBranchId==state.BranchId?"outgoing":"incoming",null,null);
  // MAX keeps the cursor from moving backwards.
  c.Execute("UPDATE transfer_state SET sync_cursor=MAX(sync_cursor,@cursor) WHERE id=1",new{cursor=page.NextSequence},tx);tx.Commit();
 }
 /// <summary>
 /// Records what was physically received and which local products receive it, without changing
 /// stock. The server must reserve it before ApplyReceipt adds inventory.
 /// </summary>
 public TransferLocalReceipt PrepareReceipt(string operationId,string documentId,IList<TransferReceiveItem> lines,string note,int userId)
 {
  // Each document line may appear at most once, with 1 to 100 lines in total.
  GuidId(operationId);GuidId(documentId);if(lines==null||lines.Count<1||lines.Count>100||lines.Any(x=>x==null)||lines.Select(x=>x.LineNumber).Distinct().Count()!=lines.Count)throw new ArgumentException("Confirma cada línea de lote una sola vez y elige el producto local correspondiente.");
  note=Label(note,1000,false,true);
  using var c=factory.CreateOpenConnection();using var tx=c.BeginTransaction();var state=Writable(c,tx);var actor=Actor(c,tx,userId,"traspasos.recibir");
  var existing=c.QuerySingleOrDefault<TransferLocalReceipt>("SELECT * FROM transfer_receipts WHERE id=@operationId",new{operationId},tx);
  if(existing!=null)
  {
   if(existing.Phase=="rejected")throw new InvalidOperationException("Esta recepción fue rechazada sin modificar inventario. Prepara otra recepción con cantidades actualizadas.");
   // A retry must repeat the same document, user, note and lines; only then is the stored receipt
   // returned unchanged.
   var previous=existing.Request;if(existing.DocumentId!=documentId||existing.UserId!=userId||previous.Note!=(note??"")||previous.Lines.Count!=lines.Count||previous.Lines.Any(x=>!lines.Any(y=>y.LineNumber==x.LineNumber&&y.ProductId==x.DestinationProductId&&y.Quantity==x.Quantity&&y.AcceptExpired==x.AcceptExpired)))throw new InvalidOperationException("La operación de recepción ya existe con otros datos.");
   return existing;
  }
  // Only one receipt may be in prepared or reserved phase at a time.
  if(c.ExecuteScalar<int>("SELECT count(*) FROM transfer_receipts WHERE phase IN ('prepared','reserved')",transaction:tx)>0)throw new InvalidOperationException("Completa o sincroniza la recepción física ya preparada antes de iniciar otra.");
  var document=Detail(c,tx,documentId)??throw new InvalidOperationException("Sincroniza el documento antes de confirmar su recepción.");
  // Only incoming documents from another branch that are past the draft and pending_send states
  // can be received.
  if(document.ToBranchId!=state.BranchId||document.FromBranchId==state.BranchId||document.Status=="draft"||document.Status=="pending_send")throw new InvalidOperationException("Este envío todavía no está disponible para recibir en la sucursal.");
  var request=new TransferReceiptRequest {OperationId=operationId,TransferId=documentId,Epoch=state.Epoch,Actor=actor,Note=note??"",OccurredUtc=Now(),CurrentLocalSequence=state.LocalStockSequence};
  foreach(var item in lines.OrderBy(x=>x.LineNumber))
  {
   var source=document.Lines.SingleOrDefault(x=>x.LineNumber==item.LineNumber)??throw new InvalidOperationException("La línea no corresponde al documento.");
   // MatchDestination checks the target product against the snapshot, and LinkedLot refuses a
   // partial receipt into a product other than the earlier one.
   var product=Product(c,tx,item.ProductId);ValidateQuantity(item.Quantity,product.Unidad,product.Fraccionable);MatchDestination(source,product,item.AcceptExpired);LinkedLot(c,tx,document,source,item.ProductId);
   // The pending amount is quantity minus received minus reserved. For example, 10 - 4 - 3 allows
   // at most 3.
   if(source.Unit!=product.Unidad||item.Quantity>source.Quantity-source.ReceivedQuantity-source.ReservedQuantity)throw new InvalidOperationException("La unidad no coincide o la cantidad supera lo pendiente. Actualiza y revisa la recepción física.");
   request.Lines.Add(new TransferReceiptLine{LineNumber=item.LineNumber,DestinationProductId=item.ProductId,DestinationProductName=Label(product.Nombre,200,true),AcceptExpired=item.AcceptExpired,Quantity=item.Quantity,Unit=product.Unidad});
   // Remembers the chosen local product per source branch and product key, and replaces any
   // earlier choice.
   c.Execute("INSERT INTO transfer_mappings(source_branch_id,source_product_guid,local_product_id,confirmed_user_id,confirmed_utc) VALUES(@branch,@key,@ProductId,@userId,@now)\n ON CONFLICT(source_branch_id,source_product_guid) DO UPDATE SET local_product_id=excluded.local_product_id,confirmed_user_id=excluded.confirmed_user_id,confirmed_utc=excluded.confirmed_utc",new{branch=document.FromBranchId,key=source.ProductKey,item.ProductId,userId,now=Now()},tx);
  }
  // ConfirmReserved later compares this hash with the server's copy of the receipt.
  var payload=Encode(request);var hash=Digest(payload);PayloadLimit(payload);
  c.Execute("INSERT INTO transfer_receipts(id,document_id,payload,payload_hash,phase,user_id,created_utc) VALUES(@operationId,@documentId,@payload,@hash,'prepared',@userId,@now)",new{operationId,documentId,payload,hash,userId,now=Now()},tx);
  foreach(var item in lines)c.Execute("INSERT INTO transfer_receipt_lines(receipt_id,line_id,local_product_id,quantity,accept_expired) VALUES(@operationId,@LineNumber,@ProductId,@qty,@AcceptExpired)",new{operationId,item.LineNumber,item.ProductId,item.AcceptExpired,qty=item.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture)},tx);
  // Reads back on a new connection after the commit.
  tx.Commit();return Receipt(operationId);
 }
 public TransferLocalReceipt Receipt(string id){using var c=factory.CreateOpenConnection();return c.QuerySingleOrDefault<TransferLocalReceipt>("SELECT * FROM transfer_receipts WHERE id=@id",new{id});}
 public List<TransferLocalReceipt> PendingReceipts(){using var c=factory.CreateOpenConnection();return c.Query<TransferLocalReceipt>("SELECT * FROM transfer_receipts WHERE phase IN ('prepared','reserved') ORDER BY created_utc,id").ToList();}
 /// <summary>
 /// Only a receipt still in 'prepared' can be rejected; a reserved one stays as it is.
 /// </summary>
 public void RejectUnreservedReceipt(string id){using var c=factory.CreateOpenConnection();c.Execute("UPDATE transfer_receipts SET phase='rejected' WHERE id=@id AND phase='prepared'",new{id});}
 /// <summary>
 /// Moves a prepared receipt to 'reserved' only when the server's copy re-encodes to exactly the
 /// local payload's digest.
 /// </summary>
 public void ConfirmReserved(string operationId,Dalrarel.Access.Transfers.TransferOperation server)
 {
  var local=Receipt(operationId)??throw new InvalidOperationException(RestoreMessage);if(server?.Id!=local.Id||server.TransferId!=local.DocumentId||server.Kind!="receipt"||server.State!="reserved"||server.Receipt==null||Digest(Encode(server.Receipt))!=local.PayloadHash)throw new InvalidOperationException("La reserva recibida no coincide con la recepción preparada.");
  using var c=factory.CreateOpenConnection();c.Execute("UPDATE transfer_receipts SET phase='reserved' WHERE id=@operationId AND phase='prepared'",new{operationId});
 }
 /// <summary>
 /// Returns null the first time a line is received. Afterwards it returns the lot created then,
 /// which must still carry the same product, code, expiry and cost.
 /// </summary>
 LotRow LinkedLot(System.Data.IDbConnection c,System.Data.IDbTransaction tx,Dalrarel.Access.Transfers.TransferDocument document,TransferLine source,int productId)
 {
  var linked=c.QuerySingleOrDefault("SELECT local_product_id,local_lot_id FROM transfer_received_lots WHERE document_id=@Id AND line_id=@LineNumber",new{document.Id,source.LineNumber},tx);
  if(linked!=null)
  {
   if((int)linked.local_product_id!=productId)throw new InvalidOperationException("Esta línea ya está vinculada a otro producto local; no se cambia su identidad en recepciones parciales.");
   var lot=Lot(c,tx,(int)linked.local_lot_id,productId,false);
   if(LotCode(lot.CodigoLote)!=source.LotCode||Expiry(lot.FechaCaducidad)!=source.ExpiryDate||lot.Costo!=source.UnitCost)throw new InvalidOperationException("El lote recibido cambió de código, caducidad o costo. Revisa su historial antes de añadir mercancía.");
   return lot;
  }
  return null;
 }
 /// <summary>
 /// Adds reserved receipt quantities to local stock in one transaction. Calling it again on an
 /// applied or acked receipt does nothing.
 /// </summary>
 public void ApplyReceipt(string id)
 {
  using var c=factory.CreateOpenConnection();using var tx=c.BeginTransaction();var state=Writable(c,tx);var local=c.QuerySingleOrDefault<TransferLocalReceipt>("SELECT * FROM transfer_receipts WHERE id=@id",new{id},tx)??throw new InvalidOperationException(RestoreMessage);if(local.Phase=="applied"||local.Phase=="acked")return;if(local.Phase!="reserved")throw new InvalidOperationException("La recepción no tiene una reserva confirmada; no se aumentó el inventario.");
  // The permission is rechecked for the user who prepared the receipt.
  Actor(c,tx,local.UserId,"traspasos.recibir");
  // A receipt prepared under another epoch cannot be applied.
  var request=local.Request;if(request.Epoch!=state.Epoch)throw new InvalidOperationException(RestoreMessage);
  var document=Detail(c,tx,local.DocumentId)??throw new InvalidOperationException(RestoreMessage);
  var products=new Dictionary<int,ProductRow>();var linked=new List<Tuple<TransferLine,TransferReceiptLine,LotRow>>();
  // Every line is validated and its linked lot resolved before any write, so a failure leaves
  // stock untouched.
  foreach(var line in request.Lines){var source=document.Lines.Single(x=>x.LineNumber==line.LineNumber);ValidateLine(source);var product=Product(c,tx,line.DestinationProductId);ValidateQuantity(line.Quantity,product.Unidad,product.Fraccionable);MatchDestination(source,product,line.AcceptExpired);if(product.Unidad!=line.Unit)throw new InvalidOperationException("El producto cambió de unidad después de reservar; requiere revisión sin repetir el movimiento.");products[product.Id]=product;linked.Add(Tuple.Create(source,line,LinkedLot(c,tx,document,source,product.Id)));}
  foreach(var item in linked)
  {
   var source=item.Item1;var line=item.Item2;var lot=item.Item3;
   // The first receipt of a line creates a lot with the sender's code, expiry and cost; the second
   // statement returns the new row id, which is recorded in transfer_received_lots. Later partial
   // receipts add to that same lot.
   if(lot==null){var lotId=c.ExecuteScalar<int>("INSERT INTO lotes(producto_id,codigo_lote,fecha_caducidad,cantidad,costo,activo,fecha_registro)\n VALUES(@DestinationProductId,@LotCode,@ExpiryDate,@quantity,@cost,1,@now);SELECT last_insert_rowid();",new{line.DestinationProductId,source.LotCode,source.ExpiryDate,quantity=line.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture),cost=source.UnitCost.ToString(System.Globalization.CultureInfo.InvariantCulture),now=DateTime.Now},tx);c.Execute("INSERT INTO transfer_received_lots(document_id,line_id,local_product_id,local_lot_id) VALUES(@Id,@LineNumber,@DestinationProductId,@lotId)",new{document.Id,source.LineNumber,line.DestinationProductId,lotId},tx);}
   else if(c.Execute("UPDATE lotes SET cantidad=@quantity WHERE id=@Id AND producto_id=@DestinationProductId AND activo=1",new{quantity=(lot.Cantidad+line.Quantity).ToString(System.Globalization.CultureInfo.InvariantCulture),lot.Id,line.DestinationProductId},tx)!=1)throw new InvalidOperationException("El lote local cambió; la recepción no se confirmó.");
  }
  // One positive movement per product, referenced as document id, a slash, and receipt id.
  foreach(var grouped in request.Lines.GroupBy(x=>x.DestinationProductId))Move(c,tx,products[grouped.Key],grouped.Sum(x=>x.Quantity),local.UserId,"traspaso_entrada",local.DocumentId+"/"+id);
  var sequence=NextSequence(c,tx);
  c.Execute("UPDATE transfer_receipts SET phase='applied',local_sequence=@seq WHERE id=@id",new{id,seq=sequence},tx);
  // Queues the receipt for the server using the stored payload, with its hash in both hash
  // columns.
  c.Execute("INSERT INTO transfer_outbox(operation_id,operation_type,document_id,receipt_id,payload,payload_hash,request_hash,local_sequence,created_utc)\n VALUES(@Id,'receipt',@DocumentId,@Id,@Payload,@PayloadHash,@PayloadHash,@seq,@now)",new{local.Id,local.DocumentId,local.Payload,local.PayloadHash,seq=sequence,now=Now()},tx);
  tx.Commit();
 }
 /// <summary>
 /// Ordered by local sequence, so operations are sent in the order they changed stock.
 /// </summary>
 public List<TransferOutboxEntry> PendingOutbox(){using var c=factory.CreateOpenConnection();return c.Query<TransferOutboxEntry>("SELECT * FROM transfer_outbox WHERE acknowledged=0 ORDER BY local_sequence").ToList();}
 /// <summary>
 /// Marks an outbox entry as confirmed by the server and raises the acknowledged sequence.
 /// </summary>
 public void Acknowledge(string operationId,long appliedSequence,long serverCheckpoint)
 {
  using var c=factory.CreateOpenConnection();using var tx=c.BeginTransaction();var state=Writable(c,tx);var entry=c.QuerySingleOrDefault<TransferOutboxEntry>("SELECT * FROM transfer_outbox WHERE operation_id=@operationId",new{operationId},tx);
  // The applied sequence must equal the entry's own, and the checkpoint must lie between it and
  // the local sequence. For an entry at 12 with a local sequence of 15, checkpoints 12 to 15 pass.
  if(entry==null||entry.LocalSequence!=appliedSequence||serverCheckpoint<appliedSequence||serverCheckpoint>state.LocalStockSequence)throw new InvalidOperationException(RestoreMessage);
  c.Execute("UPDATE transfer_outbox SET acknowledged=1 WHERE operation_id=@operationId",new{operationId},tx);
  // Receipts move from applied to acked; dispatch ids match no receipt row, so this update leaves
  // them alone.
  c.Execute("UPDATE transfer_receipts SET phase='acked' WHERE id=@operationId AND phase='applied'",new{operationId},tx);
  c.Execute("UPDATE transfer_state SET server_ack_sequence=MAX(server_ack_sequence,@serverCheckpoint) WHERE id=1",new{serverCheckpoint},tx);tx.Commit();
 }
 /// <summary>
 /// Advances the sync cursor and never lowers it.
 /// </summary>
 public void SetCursor(long cursor){using var c=factory.CreateOpenConnection();c.Execute("UPDATE transfer_state SET sync_cursor=MAX(sync_cursor,@cursor) WHERE id=1",new{cursor});}
 /// <summary>
 /// Returns null for documents that are not returns and checks the stored digest otherwise.
 /// </summary>
 static TransferReturnRequest ReturnRequest(System.Data.IDbConnection c,System.Data.IDbTransaction tx,string id)
 {
  var row=c.QuerySingleOrDefault("SELECT request_json,request_hash FROM transfer_return_links WHERE document_id=@id",new{id},tx);
  return row==null?null:Decode<TransferReturnRequest>((string)row.request_json,(string)row.request_hash);
 }
 /// <summary>
 /// The returned request carries the current local sequence, not the one stored at draft time.
 /// </summary>
 public TransferReturnRequest ReturnRequest(string id){GuidId(id);using var c=factory.CreateOpenConnection();var request=ReturnRequest(c,null,id);if(request!=null)request.CurrentLocalSequence=State().LocalStockSequence;return request;}
 /// <summary>
 /// Ensures a return goes back to the original sender and never exceeds received quantities minus
 /// other active returns. ignore excludes one return document from those totals.
 /// </summary>
 static void ValidateLocalReturn(System.Data.IDbConnection c,System.Data.IDbTransaction tx,TransferLocalState state,TransferReturnRequest request,string destination,string ignore)
 {
  GuidId(request.OriginalTransferId);var original=Detail(c,tx,request.OriginalTransferId)??throw new InvalidOperationException("Sincroniza primero el envío original recibido.");
  // The original must be a non-return transfer received here from the destination, within this
  // business.
  if(original.BusinessId!=state.BusinessId||original.ToBranchId!=state.BranchId||original.FromBranchId!=destination||!string.IsNullOrEmpty(original.ReturnOfTransferId))throw new InvalidOperationException("La devolución debe regresar al origen del envío recibido de este negocio.");
  if(string.IsNullOrWhiteSpace(request.Reason)||request.Lines==null||request.Lines.Count<1||request.Lines.Select(x=>x.OriginalLineNumber).Distinct().Count()!=request.Lines.Count)throw new ArgumentException("Escribe el motivo y elige productos distintos recibidos en este envío.");
  // Received totals come only from applied or acked receipts, so prepared or reserved ones do not
  // count.
  var received=c.Query<TransferLocalReceipt>("SELECT * FROM transfer_receipts WHERE document_id=@id AND phase IN ('applied','acked')",new{id=request.OriginalTransferId},tx,buffered:true).SelectMany(x=>x.Request.Lines).ToList();
  // Returns still in draft do not count; reserved and dispatched ones do.
  var reserved=c.Query("SELECT request_json,request_hash FROM transfer_return_links WHERE original_id=@id AND phase IN ('reserved','dispatched') AND document_id<>@ignore",new{id=request.OriginalTransferId,ignore=ignore??""},tx,buffered:true).SelectMany(x=>Decode<TransferReturnRequest>((string)x.request_json,(string)x.request_hash).Lines).ToList();
  foreach(var line in request.Lines)
  {
   var product=Product(c,tx,line.ProductId);ValidateQuantity(line.Quantity,product.Unidad,product.Fraccionable);
   // QuerySingle throws if the original line was never received into that product. The given lot
   // must be the lot created then.
   var lot=c.QuerySingle<int>("SELECT local_lot_id FROM transfer_received_lots WHERE document_id=@id AND line_id=@line AND local_product_id=@product",new{id=request.OriginalTransferId,line=line.OriginalLineNumber,product=line.ProductId},tx);if(line.LotId!=lot)throw new InvalidOperationException("El lote no corresponde a la recepción original.");
   var receivedQuantity=received.Where(x=>x.LineNumber==line.OriginalLineNumber&&x.DestinationProductId==line.ProductId&&x.Unit==line.Unit).Sum(x=>x.Quantity);
   var returnedQuantity=reserved.Where(x=>x.OriginalLineNumber==line.OriginalLineNumber&&x.ProductId==line.ProductId).Sum(x=>x.Quantity);
   // For example, 6 + 4 received across two receipts, with 3 already reserved for return, allows
   // at most 7 more.
   if(product.Unidad!=line.Unit||line.Quantity>receivedQuantity-returnedQuantity)throw new InvalidOperationException("Sólo puedes devolver cantidades recibidas y todavía no devueltas de ese producto.");
  }
 }
 /// <summary>
 /// Throws unless exactly one lot was recorded for that document line and product.
 /// </summary>
 int ReceivedLot(string document,int line,int product){using var c=factory.CreateOpenConnection();return c.QuerySingle<int>("SELECT local_lot_id FROM transfer_received_lots WHERE document_id=@document AND line_id=@line AND local_product_id=@product",new{document,line,product});}
 /// <summary>
 /// Lot ids are looked up from the original receipt rather than taken from the caller. The
 /// destination is always the original sender.
 /// </summary>
 public Dalrarel.Access.Transfers.TransferDocument SaveReturnDraft(string originalId,IList<TransferReturnLine> lines,string reason,int userId,string operationId)
 {
  var original=Detail(originalId)??throw new InvalidOperationException("No se encontró el envío recibido.");if(lines==null||lines.Any(x=>x==null))throw new ArgumentException("Revisa las líneas de la devolución.");
  var request=new TransferReturnRequest{OriginalTransferId=originalId,Lines=lines.Select(x=>new TransferReturnLine{OriginalLineNumber=x.OriginalLineNumber,ProductId=x.ProductId,LotId=ReceivedLot(originalId,x.OriginalLineNumber,x.ProductId),Unit=x.Unit,Quantity=x.Quantity}).ToList()};
  return SaveDraft(operationId,original.FromBranchId,request.Lines.Select(x=>new TransferSendItem{ProductId=x.ProductId,LotId=x.LotId,Quantity=x.Quantity}).ToList(),reason,userId,request);
 }
 /// <summary>
 /// Records the cloud's answer for a return draft: reserved, or cancelled when cancelled is true.
 /// </summary>
 public void MarkReturnReservation(string id,bool cancelled)
 {
  using var c=factory.CreateOpenConnection();using var tx=c.BeginTransaction();Writable(c,tx);
  var document=Detail(c,tx,id)??throw new InvalidOperationException("No se encontró el borrador de devolución.");
  if(document.Status!="draft")throw new InvalidOperationException("Esta devolución ya tiene movimientos de inventario; conserva el documento y sincroniza.");
  // Exactly one link in draft, reserved or cancelled phase must change, so dispatched or missing
  // links are refused.
  if(c.Execute("UPDATE transfer_return_links SET phase=@phase WHERE document_id=@id AND phase IN ('draft','reserved','cancelled')",new{id,phase=cancelled?"cancelled":"reserved"},tx)!=1)throw new InvalidOperationException("No se encontró la devolución que autorizaste.");tx.Commit();
 }
}
