/*
 * Searches product stock in the business's other branches through an injected search delegate and
 * lists one grid row per branch and matching item. SearchAsync trims the text, locks the inputs,
 * awaits the delegate with the form's lifetime token, and flattens the reply into Row objects. The
 * lifetime source is cancelled and disposed on FormClosed, so a search still pending then ends
 * without touching controls. The busy flag ignores a second submit while one is running.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.BranchStock;
namespace ZenviRel.UI.Transfers
{internal sealed class StockSucursalesForm:Form
{
 /// <summary>
 /// Receives the query and the lifetime token and returns per-branch results. It is called only
 /// from SearchAsync.
 /// </summary>
 readonly Func<StockQuery,CancellationToken,Task<StockSearchReply>> search;
 readonly TextBox term=new TextBox();readonly CheckBox exact=new CheckBox();readonly DataGridView grid=TransferUi.Grid("ExistenciasPorSucursal");
 readonly Label status=TransferUi.Copy("",10,false);readonly Button submit;
 readonly CancellationTokenSource lifetime=new CancellationTokenSource();bool busy;
 public StockSucursalesForm(Func<StockQuery,CancellationToken,Task<StockSearchReply>> search)
 {
  this.search=search;TransferUi.Setup(this,"Existencias en otras sucursales",920,570);
  var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18),ColumnCount=1,RowCount=4};
  layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  Controls.Add(layout);layout.Controls.Add(TransferUi.Copy("Existencias en otras sucursales",19,true),0,0);
  var searchBar=TransferUi.Row();
  term.Name="BuscarStockSucursales";term.AccessibleName="Nombre, código de barras o SKU";term.Width=325;term.MaxLength=100;term.Margin=new Padding(2,7,10,8);
  exact.Name="CodigoExactoStock";exact.Text="Solo código o SKU exacto";exact.AutoSize=true;exact.Margin=new Padding(2,9,12,3);exact.AccessibleName=exact.Text;
  submit=TransferUi.Action("Consultar","ConsultarStockSucursales",()=>{SearchAsync();},125);
  // Because of CancelButton and AcceptButton, Escape closes the form and Enter runs the query.
  var close=TransferUi.Action("Cerrar","CerrarStockSucursales",Close,110);close.DialogResult=DialogResult.Cancel;
  CancelButton=close;AcceptButton=submit;
  var label=TransferUi.Copy("Nombre, código de barras o SKU",10,false);label.Margin=new Padding(2,0,0,0);term.Margin=new Padding(2,3,10,8);
  var searchGroup=new TableLayoutPanel{AutoSize=true,Margin=Padding.Empty,ColumnCount=1,RowCount=2};
  searchGroup.Controls.Add(label,0,0);searchGroup.Controls.Add(term,0,1);
  searchBar.Padding=new Padding(0,0,0,4);searchBar.Controls.AddRange(new Control[]{searchGroup,exact,submit,close});layout.Controls.Add(searchBar,0,1);
  // Column data names match the Row property names.
  TransferUi.Column(grid,"Branch","Sucursal",125);TransferUi.Column(grid,"Product","Producto",175);TransferUi.Column(grid,"Code","Código o SKU",105);TransferUi.Column(grid,"Quantity","Existencias",110);TransferUi.Column(grid,"Updated","Verificado",90);grid.Columns["Quantity"].DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleLeft;
  layout.Controls.Add(grid,0,2);
  status.Text="Busca un producto para consultar qué sucursal lo tiene.";status.Margin=new Padding(0,11,0,4);status.AccessibleName="Resultado de la consulta de existencias";layout.Controls.Add(status,0,3);
  // The lifetime source is cancelled before it is disposed, so an awaited search sees cancellation
  // rather than running on.
  Shown+=(_,_)=>term.Focus();FormClosed+=(_,_)=>{lifetime.Cancel();lifetime.Dispose();};
 }
 async Task SearchAsync()
 {
  if(busy)return;
  // Text that is blank after trimming sends no query; the form prompts instead and refocuses the
  // box.
  var text=term.Text.Trim(); if(text.Length==0){status.Text="Escribe un producto o escanea su código.";term.Focus();return;}
  // The token is taken before the await so that later checks use it even after the source is
  // disposed on close. Clearing the grid drops old results while the query runs.
  var cancellation=lifetime.Token;busy=true;submit.Enabled=term.Enabled=exact.Enabled=false;grid.DataSource=null;status.Text="Consultando las sucursales…";
  // A cancellation caused by closing is swallowed. Other errors show their own message only for
  // InvalidOperationException or ArgumentException and a generic connection message otherwise. The
  // finally block unlocks the inputs only while the form is open.
  try
  {
   var reply=await search(new StockQuery{Text=text,ExactCode=exact.Checked},cancellation);if(IsDisposed||cancellation.IsCancellationRequested)return;
   // A branch with no items still gets one placeholder row. Branch A with two items and branch B
   // with none give three rows.
   var rows=reply.Branches.SelectMany(b=>b.Items.Count==0?new[]{new Row(b)}:b.Items.Select(p=>new Row(b,p))).ToList();
   grid.DataSource=rows;
   if(reply.Branches.Count==0)status.Text="Todavía no hay otras sucursales vinculadas a este negocio.";
   else
   {
    // Only branches whose status is "checked" count as having answered; two of three gives "2 de 3
    // sucursales respondieron."
    var checkedBranches=reply.Branches.Count(b=>b.Status=="checked");
    status.Text=checkedBranches+" de "+reply.Branches.Count+" sucursales respondieron.";
    if(reply.Branches.Any(b=>b.More))status.Text+=" Afina la búsqueda para ver más coincidencias.";
   }
  }
  catch(OperationCanceledException)when(cancellation.IsCancellationRequested){}
  catch(Exception ex){if(!IsDisposed&&!cancellation.IsCancellationRequested)status.Text=ex is InvalidOperationException or ArgumentException?ex.Message:"No se pudo consultar el inventario de otras sucursales. Revisa la conexión a internet.";}
  finally{busy=false;if(!IsDisposed&&!cancellation.IsCancellationRequested){submit.Enabled=term.Enabled=exact.Enabled=true;term.Focus();term.SelectAll();}}
 }
 sealed class Row{public string Branch{get;}public string Product{get;}public string Code{get;}public string Quantity{get;}public string Updated{get;}
  /// <summary>
  /// A placeholder row shows the branch status text in Quantity. An item with a positive quantity
  /// gets a " kg" suffix when its unit is "kg" and " pzas" otherwise, and zero or less shows
  /// "Agotado". Updated is filled only for checked branches.
  /// </summary>
  public Row(BranchStock branch,StockItem? item=null){Branch=branch.BranchName;Product=item?.Name??"";Code=item?.Code??"";Quantity=item==null?(branch.Status=="checked"?"Sin coincidencias":branch.Status=="unlinked"?"Falta vincular":"Sin respuesta"):(item.Quantity>0?TransferUi.Quantity(item.Quantity)+(item.Unit=="kg"?" kg":" pzas"):"Agotado");Updated=branch.Status=="checked"?TransferUi.Date(branch.CheckedUtc):"";}}
}}
