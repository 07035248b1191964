/*
 * Shows, on the primary computer, the list of branches linked to the current business and an hours
 * setting for pending-transfer alerts. The constructor builds a seven-row layout and wires its
 * buttons. RefreshDirectoryAsync checks the workspace state, awaits DirectoryAsync, rejects any
 * list that belongs to another business, and binds Row wrappers to the grid. The busy flag is
 * shared by the refresh and FormClosing, so a second refresh is ignored and the window cannot
 * close while a query runs. Row turns each TransferPeer into display strings whose property names
 * match the grid's column data names.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.Transfers;
namespace ZenviRel.UI.Transfers
{
    public sealed class MisSucursalesForm:Form
    {
        /// <summary>
        /// The optional configure callback adds a button that runs it with this form as owner and
        /// then refreshes the list.
        /// </summary>
        readonly ITransferBranchWorkspace workspace; readonly Action<IWin32Window>? configure; readonly DataGridView grid=TransferUi.Grid("ListaMisSucursales");
        readonly Label status=TransferUi.Copy("",10,false),summary=TransferUi.Copy("",11,true),metrics=TransferUi.Copy("",12,true),guide;
        readonly Button refresh;
        /// <summary>
        /// hours is limited to 1–168. busy is true from the start of a refresh until its finally
        /// block.
        /// </summary>
        readonly NumericUpDown hours=new NumericUpDown{Name="HorasAvisoTraspaso",Minimum=1,Maximum=168,Width=75};bool busy;
        /// <summary>
        /// Row 4, which holds the guide and the grid, is the only percent-sized row, so it takes
        /// all remaining height while the other rows size to their content.
        /// </summary>
        public MisSucursalesForm(ITransferBranchWorkspace workspace,Action<IWin32Window>? configure=null,bool showGuide=false,bool autoLoad=true){this.workspace=workspace??throw new ArgumentNullException(nameof(workspace));this.configure=configure;TransferUi.Setup(this,"Mis sucursales · ZenviRel",1080,760);Name="MisSucursales";var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),ColumnCount=1,RowCount=7};for(var i=0;i<7;i++)layout.RowStyles.Add(new RowStyle(i==4?SizeType.Percent:SizeType.AutoSize,i==4?100:0));Controls.Add(layout);layout.Controls.Add(TransferUi.Copy("Mis sucursales",22,true),0,0);layout.Controls.Add(summary,0,1);layout.Controls.Add(metrics,0,2);var top=TransferUi.Row();refresh=TransferUi.Action("Actualizar sucursales","ActualizarMisSucursales",()=>{RefreshDirectoryAsync();},210);top.Controls.Add(refresh);top.Controls.Add(TransferUi.Action("Conectar otra sucursal","ConectarOtraSucursal",()=>guide.Visible=!guide.Visible,220));if(configure!=null)top.Controls.Add(TransferUi.Action("Cuenta de esta principal","CuentaEstaPrincipal",()=>{configure(this);RefreshDirectoryAsync();},225));layout.Controls.Add(top,0,3);var center=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};center.RowStyles.Add(new RowStyle(SizeType.AutoSize));center.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            guide=TransferUi.Copy("CONECTAR UN LOCAL NUEVO\n1. En la principal del local nuevo, instala y activa ZenviRel.\n2. En Cuenta y servicios, usa la misma cuenta del dueño y elige Agregar una sucursal.\n3. Selecciona el negocio existente y un nombre distinto para el local.\n4. Marca Traspasos y confirma el resumen. Sincroniza ambas principales.\n5. Para devolver, ambas principales necesitan 0.2.2 o posterior y estar sincronizadas.\n\nRecuperar una sucursal sirve para reemplazar su computadora. Este botón no cambia el negocio ni los datos de este equipo.",10,false);
            guide.Name="GuiaConectarSucursal";guide.Visible=showGuide;guide.Padding=new Padding(12);guide.BackColor=Color.FromArgb(238,246,255);center.Controls.Add(guide,0,0);
            // Column data names must match Row property names for binding to fill them. The stored
            // alert hours are clamped into 1–168 before being assigned, because NumericUpDown
            // throws when Value is outside its range: 200 becomes 168 and 0 becomes 1. Save is
            // enabled only with the "configuracion.editar" permission, and a failing SetAlertHours
            // shows its message in the status line.
            foreach(var c in new[]{new[]{"Name","Sucursal"},new[]{"Principal","Principal"},new[]{"Transfers","Traspasos"},new[]{"Communication","Última comunicación"},new[]{"Backup","Respaldo confirmado"},new[]{"Returns","Devoluciones"}})TransferUi.Column(grid,c[0],c[1],c[0]=="Name"?190:160);center.Controls.Add(grid,0,1);layout.Controls.Add(center,0,4);var cfg=TransferUi.Row();cfg.Controls.Add(TransferUi.Copy("Avisar envíos pendientes después de (horas):",10,true));hours.Value=Math.Max(1,Math.Min(168,workspace.State().AlertHours));cfg.Controls.Add(hours);var save=TransferUi.Action("Guardar aviso","GuardarAvisoTraspasos",()=>{try{workspace.SetAlertHours((int)hours.Value);status.Text="Preferencia guardada. Las recepciones parciales se muestran desde que quedan pendientes.";}
                    catch(Exception ex){status.Text=ex.Message;}},165);save.Enabled=workspace.Can("configuracion.editar");cfg.Controls.Add(save);layout.Controls.Add(cfg,0,5);status.Name="EstadoConsultaMisSucursales";layout.Controls.Add(status,0,6);layout.Resize+=(_,_)=>{var wrap=new Size(Math.Max(300,layout.ClientSize.Width-48),0);summary.MaximumSize=status.MaximumSize=guide.MaximumSize=wrap;};FormClosing+=(_,e)=>{if(busy)e.Cancel=true;};if(autoLoad)Shown+=(_,__)=>RefreshDirectoryAsync();UpdateContext();}
        /// <summary>
        /// When Context is null, the summary shows placeholder text instead of business and branch
        /// names.
        /// </summary>
        void UpdateContext(){var s=workspace.State();summary.Text="Negocio: "+(s.Context?.BusinessName??"Sin vincular")+" · Esta sucursal: "+(s.Context?.BranchName??"Sin configurar")+"\nLa lista corresponde sólo a este negocio y producto. Cada local conserva su inventario, caja y respaldos.";}
        /// <summary>
        /// Returns at once if a refresh is running. A computer that is not the primary or not
        /// linked raises an error that reaches the catch below and is shown in red; the hint names
        /// the configure button only when one exists. After the await, nothing else runs if the
        /// form was disposed meanwhile.
        /// </summary>
        public async Task RefreshDirectoryAsync(){if(busy)return;busy=true;refresh.Enabled=false;UseWaitCursor=true;UpdateContext();try{var state=workspace.State();if(!state.IsPrimary||!state.Linked)throw new InvalidOperationException("Abre esta pantalla en la principal y configura su cuenta "+(configure==null?"desde Ajustes → Cuenta compartida y servicios.":"desde Cuenta de esta principal."));status.Text="Consultando sucursales autorizadas…";var peers=await workspace.DirectoryAsync();if(IsDisposed)return;
                // A single peer from another business rejects the whole list, so the grid keeps
                // its previous rows.
                if(peers.Any(x=>x.BusinessId!=state.Context!.BusinessId))throw new InvalidOperationException("La lista recibida no corresponde al negocio de esta principal.");
                // The own branch is marked by a matching BranchId. With 3 peers, 2 enabled and 1
                // with a backup date, metrics reads "3 sucursales · 2 con traspasos configurados ·
                // 1 con respaldo confirmado".
                grid.DataSource=peers.Select(x=>new Row(x,x.BranchId==state.Context.BranchId)).ToList();metrics.Text=peers.Count+" sucursales · "+peers.Count(x=>x.Enabled)+" con traspasos configurados · "+peers.Count(x=>!string.IsNullOrEmpty(x.LastBackupUtc))+" con respaldo confirmado";status.ForeColor=UiTheme.Texto;status.Text="Consulta confirmada: "+DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")+". La última comunicación corresponde a traspasos; una fecha antigua no confirma que el equipo siga abierto. La autorización se valida de nuevo al operar.";}
            catch(Exception ex){if(!IsDisposed){status.ForeColor=UiTheme.Peligro;status.Text="No se confirmó una lista nueva: "+ex.Message;}}finally{busy=false;if(!IsDisposed){refresh.Enabled=true;UseWaitCursor=false;}}}
        /// <summary>
        /// Read-only display wrapper. own adds the "Esta sucursal" suffix to the name.
        /// </summary>
        sealed class Row{readonly TransferPeer peer;readonly bool own;public Row(TransferPeer p,bool own){peer=p;this.own=own;}
            public string Name=>peer.Name+(own?" · Esta sucursal":"");public string Principal=>peer.HasPrimary?"Registrada":"Sin principal registrada";public string Transfers=>peer.Enabled?"Configurados":"Sin configurar";
            public string Communication=>string.IsNullOrEmpty(peer.LastCommunicationUtc)?"Sin registro":TransferUi.Date(peer.LastCommunicationUtc);
            public string Backup=>string.IsNullOrEmpty(peer.LastBackupUtc)?"Sin respaldo":TransferUi.Date(peer.LastBackupUtc);
            /// <summary>
            /// Transfer configuration is checked first, so a peer without it shows "Sin configurar"
            /// whatever ReturnsSupported holds.
            /// </summary>
            public string Returns=>peer.Enabled?(peer.ReturnsSupported?"Compatible":"Revisar versión"):"Sin configurar";}
    }
}
