/*
 * Creates or edits a catalog product, with an optional section of medication data. The constructor
 * takes the object returned by Copiar() (or a new active product with unit "pieza"), builds the
 * controls, and then Cargar fills them from that working object. For a new product, Guardar first
 * checks whether the typed barcode belongs to an inactive product and offers to reactivate it.
 * Otherwise it validates the fields, copies them back into the working object, calls
 * Productos.Crear or Actualizar and records an audit entry. Receiving mode applies only to new
 * products: it pre-fills the barcode, forces stock to zero and calls Recepciones.ComprobarAlta
 * before anything is saved.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    public class ProductoEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Producto _producto;
        /// <summary>
        /// True when no product was passed in. It selects create or update in Guardar and decides
        /// whether the stock box can be edited.
        /// </summary>
        private readonly bool _esNuevo;
        private TextBox _txtCodigo, _txtClave, _txtNombre, _txtCosto, _txtPrecio, _txtMayoreo, _txtExistencia, _txtMinimo;
        private ComboBox _cboCategoria, _cboUnidad;
        private PictureBox _foto;
        private TextBox _txtSustancia, _txtLaboratorio, _txtPresentacion, _txtConcentracion, _txtRegistro;
        private TextBox _txtPiezasCaja, _txtIva;
        private ComboBox _cboGrupo;
        private CheckBox _chkReceta, _chkFraccionable;
        /// <summary>
        /// Can be true only for new products; for an edit, the constructor ignores the
        /// paraRecepcion argument.
        /// </summary>
        private readonly bool _paraRecepcion;
        /// <summary>
        /// Set on two paths: to the newly created product, or to the inactive product found by
        /// barcode when it is reactivated. An edit that closes with OK leaves it null.
        /// </summary>
        internal Producto ProductoGuardado { get; private set; }

        public ProductoEditForm(AppServices s, Producto producto, bool paraRecepcion = false, string codigoInicial = null)
        {
            _s = s;
            _esNuevo = producto == null;
            _paraRecepcion = _esNuevo && paraRecepcion;
            _producto = producto != null ? producto.Copiar() : new Producto { Activo = true, Unidad = "pieza" };
            // codigoInicial is used only in receiving mode; in every other case the barcode comes
            // from the product or starts empty.
            if (_paraRecepcion) _producto.CodigoBarras = codigoInicial;
            // ConstruirUi must run before Cargar, because Cargar writes into the controls that
            // ConstruirUi creates.
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = _esNuevo ? "Nuevo producto" : "Editar producto";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new System.Drawing.Size(700, 772);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            UiTheme.AjustarAlMonitor(this);

            // Running top coordinate for the left column; Campo advances it by reference as rows
            // are added.
            int y = 16;
            _txtNombre = Campo("Nombre *", ref y); _txtCodigo = Campo("Código de barras", ref y);
            _txtClave = Campo("Clave / SKU", ref y);
            // Scanners end a code with CR/LF. This handler drops those characters from the two
            // code boxes, and ProcessDialogKey stops Enter from reaching the Guardar accept
            // button.
            _txtCodigo.KeyPress += ConsumirTerminadorCodigo;
            _txtClave.KeyPress += ConsumirTerminadorCodigo;

            var lc = new Label { Text = "Categoría", Left = 24, Top = y, Width = 412 }; y += 22;
            _cboCategoria = new ComboBox { Left = 24, Top = y, Width = 320, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
            var btnCat = new Button { Text = "+", Left = 352, Top = y, Width = 84, Height = 28 };
            UiTheme.EstiloBoton(btnCat, UiTheme.Acento); btnCat.Height = 28;
            btnCat.Click += (sender, e) => NuevaCategoria();
            Controls.Add(lc); Controls.Add(_cboCategoria); Controls.Add(btnCat); y += 36;

            var lu = new Label { Text = "Unidad", Left = 24, Top = y, Width = 412 }; y += 22;
            _cboUnidad = new ComboBox { Left = 24, Top = y, Width = 412, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboUnidad.Items.AddRange(new object[] { "pieza", "caja", "frasco", "tubo", "ampolleta", "granel" });
            Controls.Add(lu); Controls.Add(_cboUnidad); y += 40;

            // Half-width fields alternate columns. Costo goes left and leaves y unchanged, Precio
            // goes right and moves y down 58, and Mayoreo/Existencia follow the same pattern.
            // Stock mínimo is left alone on the last row and does not advance y.
            _txtCosto = Campo("Costo", ref y, true);
            _txtPrecio = Campo("Precio de venta *", ref y, true, 210);
            _txtMayoreo = Campo("Precio mayoreo", ref y, true);
            _txtExistencia = Campo("Existencia", ref y, true, 210);
            _txtMinimo = Campo("Stock mínimo", ref y, true);
            // La existencia sólo se captura al crear (es donde se puede ingresar stock;
            // al editar se ajusta desde Inventario para no saltarse el kardex).
            if (!_esNuevo || _paraRecepcion) { _txtExistencia.Enabled = false; _txtExistencia.BackColor = UiTheme.Fondo; }

            // The image column uses fixed coordinates at x 470, independent of the running y.
            var lf = new Label { Text = "Imagen del producto", Left = 470, Top = 16, Width = 190 };
            _foto = new PictureBox { Left = 470, Top = 40, Width = 190, Height = 190, BorderStyle = BorderStyle.FixedSingle, SizeMode = PictureBoxSizeMode.Zoom, BackColor = UiTheme.Fondo };
            var bf = new Button { Left = 470, Top = 238, Width = 190, Height = 36, Text = "Elegir imagen..." };
            UiTheme.EstiloBoton(bf, UiTheme.Acento); bf.Height = 36;
            bf.Click += (sender, e) => ElegirImagen();
            var bq = new Button { Left = 470, Top = 280, Width = 190, Height = 32, Text = "Quitar imagen" };
            UiTheme.EstiloBoton(bq, UiTheme.TextoSuave); bq.Height = 32;
            // Clears only the path on the working object; the change is stored when Guardar runs.
            bq.Click += (sender, e) => { _producto.ImagenPath = null; MostrarFoto(null); };
            Controls.Add(lf); Controls.Add(_foto); Controls.Add(bf); Controls.Add(bq);

            // The medication section uses absolute tops from 470 to about 700, below the
            // left-column fields.
            ConstruirSeccionMedicamento();

            var bg = new Button { Text = "Guardar", Left = 24, Top = 716, Width = 320, Height = 44 };
            var bc = new Button { Text = "Cancelar", Left = 356, Top = 716, Width = 320, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(bg); UiTheme.EstiloBoton(bc, UiTheme.TextoSuave);
            bg.Click += (sender, e) => Guardar();
            Controls.Add(bg); Controls.Add(bc);
            AcceptButton = bg; CancelButton = bc;
        }

        /// <summary>Datos técnicos para medicamentos. Todo es opcional (solo útil en una farmacia).</summary>
        private void ConstruirSeccionMedicamento()
        {
            Controls.Add(new Label { Text = "— Datos de medicamento (opcional) —", Left = 24, Top = 470, Width = 652,
                ForeColor = UiTheme.Primario, Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold) });

            _txtSustancia = TxtAbs("Sustancia activa", 24, 486, 652);
            _txtLaboratorio = TxtAbs("Laboratorio", 24, 540, 314);
            _txtPresentacion = TxtAbs("Presentación", 362, 540, 314);
            _txtConcentracion = TxtAbs("Concentración", 24, 594, 200);
            _txtRegistro = TxtAbs("Registro sanitario", 238, 594, 220);
            // Entered as a percentage; Guardar divides by 100 before storing it.
            _txtIva = TxtAbs("IVA %  (0=exento)", 470, 594, 180);

            var lg = new Label { Text = "Grupo de control", Left = 24, Top = 648, Width = 230 };
            _cboGrupo = new ComboBox { Left = 24, Top = 670, Width = 230, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboGrupo.Items.AddRange(GruposTexto);
            _cboGrupo.SelectedIndex = 0;
            // Choosing any group other than "Venta libre" (index 0) ticks the prescription box.
            // Returning to index 0 does not untick it. The null check covers events raised before
            // _chkReceta exists, because the checkbox is created after this handler is attached.
            _cboGrupo.SelectedIndexChanged += (sender, e) => { if (_chkReceta != null && _cboGrupo.SelectedIndex > 0) _chkReceta.Checked = true; };
            Controls.Add(lg); Controls.Add(_cboGrupo);

            _chkReceta = new CheckBox { Text = "Requiere receta", Left = 270, Top = 672, Width = 160 };
            Controls.Add(_chkReceta);
            _chkFraccionable = new CheckBox { Text = "Fraccionable (vender por pieza)", Left = 440, Top = 648, Width = 236 };
            Controls.Add(_chkFraccionable);

            var lpc = new Label { Text = "Pzas/caja", Left = 440, Top = 674, Width = 90 };
            _txtPiezasCaja = new TextBox { Left = 536, Top = 670, Width = 70, Height = 28 };
            Controls.Add(lpc); Controls.Add(_txtPiezasCaja);
        }

        /// <summary>
        /// Places a label at yTop with its text box 22 pixels below, at the given x and width.
        /// </summary>
        private TextBox TxtAbs(string label, int x, int yTop, int w)
        {
            var l = new Label { Text = label, Left = x, Top = yTop, Width = w };
            var t = new TextBox { Left = x, Top = yTop + 22, Width = w, Height = 28 };
            Controls.Add(l); Controls.Add(t);
            return t;
        }

        // Los lectores de código emulan el teclado y envían CR/LF al final del código.
        // Aunque un formulario en segundo plano no los procese, se marcan como manejados
        // para que ninguna captura ni botón predeterminado pueda recibirlos accidentalmente.
        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Masking with KeyCode makes Enter match even with modifier keys held. Returning true
            // marks the key as handled, so the accept button does not fire Guardar while focus is
            // in the barcode or key box.
            if ((keyData & Keys.KeyCode) == Keys.Return &&
                ((_txtCodigo != null && _txtCodigo.ContainsFocus) ||
                 (_txtClave != null && _txtClave.ContainsFocus)))
                return true;
            return base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// Setting Handled keeps scanner CR/LF characters out of the text.
        /// </summary>
        private static void ConsumirTerminadorCodigo(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r' || e.KeyChar == '\n') e.Handled = true;
        }

        /// <summary>Código que se guarda para cada grupo de control (mismo orden que GruposTexto).</summary>
        private static readonly string[] GruposCodigo = { "libre", "antibiotico", "I", "II", "III", "IV", "V", "VI" };
        private static readonly string[] GruposTexto =
        {
            "Venta libre", "Antibiótico", "Controlado Fracc. I", "Controlado Fracc. II",
            "Controlado Fracc. III", "Controlado Fracc. IV", "Controlado Fracc. V", "Controlado Fracc. VI"
        };

        /// <summary>
        /// In full-width mode it stacks the label and box and moves y down 22 + 36 = 58. In
        /// half-width mode x is 24 when columnaX is 0 and 236 for any other value, so the 210
        /// passed by callers only picks the right column. Only the right-column call moves y, by
        /// 58.
        /// </summary>
        private TextBox Campo(string etiqueta, ref int y, bool medio = false, int columnaX = 0)
        {
            if (!medio)
            {
                var l = new Label { Text = etiqueta, Left = 24, Top = y, Width = 412 }; y += 22;
                var c = new TextBox { Left = 24, Top = y, Width = 412, Height = 28 }; y += 36;
                Controls.Add(l); Controls.Add(c);
                return c;
            }
            int x = columnaX == 0 ? 24 : 236;
            var ll = new Label { Text = etiqueta, Left = x, Top = y, Width = 200 };
            var cc = new TextBox { Left = x, Top = y + 22, Width = 190, Height = 28 };
            Controls.Add(ll); Controls.Add(cc);
            // El campo de la columna izquierda no baja la "y"; el de la derecha
            // completa la fila y la baja para el siguiente par de campos.
            if (columnaX != 0) y += 58;
            return cc;
        }

        private void Cargar()
        {
            CargarCategorias();
            // An empty unit falls back to "pieza".
            _cboUnidad.SelectedItem = string.IsNullOrEmpty(_producto.Unidad) ? "pieza" : _producto.Unidad;
            _txtNombre.Text = _producto.Nombre; _txtCodigo.Text = _producto.CodigoBarras; _txtClave.Text = _producto.Clave;
            _txtCosto.Text = _producto.Costo.ToString("0.00");
            _txtPrecio.Text = _producto.PrecioVenta.ToString("0.00");
            _txtMayoreo.Text = _producto.PrecioMayoreo.HasValue ? _producto.PrecioMayoreo.Value.ToString("0.00") : "";
            // "0.###" shows up to three decimals without trailing zeros: 2.5 shows as "2.5" and 3
            // shows as "3".
            _txtExistencia.Text = _producto.Existencia.ToString("0.###");
            _txtMinimo.Text = _producto.StockMinimo.ToString("0.###");
            MostrarFoto(_producto.ImagenPath);
            _txtSustancia.Text = _producto.SustanciaActiva;
            _txtLaboratorio.Text = _producto.Laboratorio;
            _txtPresentacion.Text = _producto.Presentacion;
            _txtConcentracion.Text = _producto.Concentracion;
            _txtRegistro.Text = _producto.RegistroSanitario;
            // IvaTasa is stored as a fraction, so 0.16 is shown as "16".
            _txtIva.Text = (_producto.IvaTasa * 100m).ToString("0.##");
            // A stored value of zero or less is shown as 1, matching the fallback Guardar applies.
            _txtPiezasCaja.Text = (_producto.PiezasPorCaja <= 0 ? 1m : _producto.PiezasPorCaja).ToString("0.###");
            _chkReceta.Checked = _producto.RequiereReceta;
            _chkFraccionable.Checked = _producto.Fraccionable;
            // An empty or unrecognised group code selects index 0, "Venta libre".
            int gIdx = Array.IndexOf(GruposCodigo, string.IsNullOrEmpty(_producto.GrupoControl) ? "libre" : _producto.GrupoControl);
            // This runs after the prescription box is loaded, so a product in any controlled group
            // shows "Requiere receta" ticked even if it was stored unticked.
            _cboGrupo.SelectedIndex = gIdx >= 0 ? gIdx : 0;
        }

        private void ElegirImagen()
        {
            using (var dlg = new OpenFileDialog { Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Se copia a la carpeta de la farmacia para hacerla autocontenida.
                    var ext = System.IO.Path.GetExtension(dlg.FileName);
                    // The copy is named "prod_" plus the first 10 hex characters of a new Guid,
                    // keeping the original extension. Only the path on the working object changes;
                    // it is persisted by Guardar.
                    var dest = System.IO.Path.Combine(ZenviRel.Data.AppPaths.ImagenesDirectory,
                        "prod_" + Guid.NewGuid().ToString("N").Substring(0, 10) + ext);
                    System.IO.File.Copy(dlg.FileName, dest, true);
                    _producto.ImagenPath = dest;
                    MostrarFoto(dest);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("No se pudo cargar la imagen:\n" + ex.Message, "ZenviRel");
                }
            }
        }

        private void MostrarFoto(string path)
        {
            // The previous image is kept aside and disposed only after the PictureBox holds the
            // new one.
            var actual = _foto.Image;
            // La imagen se carga en memoria para no bloquear el archivo; la anterior se libera.
            _foto.Image = CargarImagenSegura(path);
            if (actual != null) actual.Dispose();
        }

        /// <summary>
        /// Reads the whole file into memory and returns a Bitmap copy. This way neither the file
        /// nor the stream has to stay open for as long as GDI+ needs the image. A missing path or
        /// any load failure returns null, which shows an empty box.
        /// </summary>
        private static System.Drawing.Image CargarImagenSegura(string path)
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
            try
            {
                using (var ms = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(path)))
                using (var img = System.Drawing.Image.FromStream(ms))
                    return new System.Drawing.Bitmap(img);
            }
            catch { return null; }
        }

        /// <summary>
        /// Item 0 has a null Id meaning "no category". The selection matches the product's
        /// CategoriaId; a null CategoriaId matches item 0, and an id not in the list also falls
        /// back to 0.
        /// </summary>
        private void CargarCategorias()
        {
            _cboCategoria.Items.Clear();
            _cboCategoria.Items.Add(new ItemCombo(null, "(Sin categoría)"));
            foreach (var c in _s.Productos.ListarCategorias(true))
                _cboCategoria.Items.Add(new ItemCombo(c.Id, c.Nombre));
            _cboCategoria.DisplayMember = "Texto";
            int idx = 0;
            for (int i = 0; i < _cboCategoria.Items.Count; i++)
                if (((ItemCombo)_cboCategoria.Items[i]).Id == _producto.CategoriaId) { idx = i; break; }
            _cboCategoria.SelectedIndex = idx;
        }

        /// <summary>
        /// Reloading resets the selection to the product's current category, so the loop then
        /// selects the newly created id. Creation errors are shown as a warning and leave the list
        /// unchanged.
        /// </summary>
        private void NuevaCategoria()
        {
            var nombre = PromptForm.Texto(this, "Nueva categoría", "Nombre de la categoría:");
            if (string.IsNullOrWhiteSpace(nombre)) return;
            try
            {
                int id = _s.Productos.CrearCategoria(nombre);
                CargarCategorias();
                for (int i = 0; i < _cboCategoria.Items.Count; i++)
                    if (((ItemCombo)_cboCategoria.Items[i]).Id == id) { _cboCategoria.SelectedIndex = i; break; }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Every failure, including the ArgumentExceptions from field parsing, is shown as a
        /// warning and leaves the dialog open with its contents.
        /// </summary>
        private void Guardar()
        {
            try
            {
                // Runs before any other step, so an exception here stops the save before anything
                // is written.
                if (_paraRecepcion) _s.Recepciones.ComprobarAlta();
                if (_esNuevo)
                {
                    // Looks up an inactive product using the barcode exactly as typed.
                    // Reactivating keeps that product's stored data and discards everything
                    // entered in this form.
                    var original = _s.Productos.BuscarInactivoPorCodigo(_txtCodigo.Text);
                    if (original != null)
                    {
                        string pregunta = "Este código pertenece a una ficha dada de baja:" +
                            "\n\nMedicamento: " + original.Nombre +
                            "\nConcentración: " + (string.IsNullOrWhiteSpace(original.Concentracion) ? "(sin registrar)" : original.Concentracion) +
                            "\nPresentación: " + (string.IsNullOrWhiteSpace(original.Presentacion) ? "(sin registrar)" : original.Presentacion) +
                            "\nLaboratorio: " + (string.IsNullOrWhiteSpace(original.Laboratorio) ? "(sin registrar)" : original.Laboratorio) +
                            "\nCódigo: " + original.CodigoBarras +
                            "\n\n¿Es el mismo medicamento y desea reactivar su ficha original?" +
                            "\n\nSe conservarán sus datos, precios, existencia, lotes, caducidades e historial. Los datos capturados en este formulario no se guardarán. Después podrá editar la ficha o ajustar inventario." +
                            "\n\nSi es otro medicamento, elija No y revise su código para evitar mezclar historiales.";
                        // The default button is No (Button2), so pressing Enter does not
                        // reactivate.
                        if (MessageBox.Show(this, pregunta, "Reactivar medicamento original",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                        // Reactivation needs the "producto.eliminar" permission; if it is denied,
                        // the method returns and the dialog stays open.
                        if (!PermisoHelper.Asegurar(_s, this, "producto.eliminar", "Reactivar medicamento original")) return;
                        // Passes the modification date read by the lookup along with the current
                        // user's id.
                        _s.Productos.Reactivar(original.Id, original.CodigoBarras,
                            original.FechaModificacion, _s.Session.UsuarioActual.Id);
                        MessageBox.Show(this, "Se reactivó la ficha original de '" + original.Nombre +
                            "'. Se conservaron sus datos y existencia. Puede editarla o ajustar inventario desde Productos.",
                            "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        ProductoGuardado = original;
                        DialogResult = DialogResult.OK; Close();
                        return;
                    }
                }
                // The name is checked for being blank but is stored as typed. Barcode and key are
                // also stored untrimmed, whereas the medication fields below are trimmed.
                if (string.IsNullOrWhiteSpace(_txtNombre.Text)) throw new ArgumentException("El nombre del producto es obligatorio.");
                _producto.Nombre = _txtNombre.Text;
                _producto.CodigoBarras = _txtCodigo.Text;
                _producto.Clave = _txtClave.Text;
                // SelectedItem is always set at this point, because CargarCategorias selects an
                // index.
                _producto.CategoriaId = ((ItemCombo)_cboCategoria.SelectedItem).Id;
                _producto.Unidad = (string)_cboUnidad.SelectedItem;
                // A blank cost or minimum stock becomes 0. The sale price is required, but 0 is
                // accepted. A blank wholesale price is stored as null rather than 0.
                _producto.Costo = ProductoInputParser.DecimalNoNegativo(_txtCosto.Text, "Costo");
                _producto.PrecioVenta = ProductoInputParser.DecimalNoNegativo(_txtPrecio.Text, "Precio de venta", obligatorio: true);
                _producto.PrecioMayoreo = string.IsNullOrWhiteSpace(_txtMayoreo.Text) ? (decimal?)null : ProductoInputParser.DecimalNoNegativo(_txtMayoreo.Text, "Precio mayoreo");
                _producto.StockMinimo = ProductoInputParser.DecimalNoNegativo(_txtMinimo.Text, "Stock mínimo");
                _producto.SustanciaActiva = _txtSustancia.Text.Trim();
                _producto.Laboratorio = _txtLaboratorio.Text.Trim();
                _producto.Presentacion = _txtPresentacion.Text.Trim();
                _producto.Concentracion = _txtConcentracion.Text.Trim();
                _producto.RegistroSanitario = _txtRegistro.Text.Trim();
                // Falls back to the "libre" code if no group is selected.
                _producto.GrupoControl = GruposCodigo[_cboGrupo.SelectedIndex < 0 ? 0 : _cboGrupo.SelectedIndex];
                _producto.RequiereReceta = _chkReceta.Checked;
                _producto.Fraccionable = _chkFraccionable.Checked;
                // Las piezas por caja deben ser mayores que cero; sin valor se usa 1.
                var ppc = ProductoInputParser.DecimalNoNegativo(_txtPiezasCaja.Text, "Piezas por caja");
                // A blank or 0 value becomes 1, so "12" is kept as 12 and "" is stored as 1.
                _producto.PiezasPorCaja = ppc <= 0 ? 1m : ppc;
                var iva = ProductoInputParser.DecimalNoNegativo(_txtIva.Text, "IVA %");
                // "16" is stored as 0.16; a blank or 0 value means exempt.
                _producto.IvaTasa = iva > 0 ? iva / 100m : 0m;
                if (_esNuevo)
                {
                    // In receiving mode a new product is saved with zero stock, whatever the stock
                    // box contains.
                    _producto.Existencia = _paraRecepcion ? 0m
                        : ProductoInputParser.DecimalNoNegativo(_txtExistencia.Text, "Existencia");
                    int id = _s.Productos.Crear(_producto);
                    // The id returned by Crear is stored on the working object before the audit
                    // entry uses it.
                    _producto.Id = id;
                    ProductoGuardado = _producto;
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "producto.crear", "productos", id.ToString(), _producto.Nombre);
                }
                else
                {
                    // Editing never changes Existencia from here; the value comes unchanged from
                    // the loaded product.
                    _s.Productos.Actualizar(_producto);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "producto.editar", "productos", _producto.Id.ToString(), _producto.Nombre);
                }
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex)
            { MessageBox.Show(ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Combo entry pairing a category id with its display text; a null Id stands for "no
        /// category", and ToString returns Texto.
        /// </summary>
        private class ItemCombo
        {
            public int? Id { get; private set; }
            public string Texto { get; private set; }
            public ItemCombo(int? id, string t) { Id = id; Texto = t; }
            public override string ToString() { return Texto; }
        }
    }

    /// <summary>Convierte los campos numéricos del formulario sin permitir datos inválidos ni negativos.</summary>
    internal static class ProductoInputParser
    {
        /// <summary>
        /// Trims the input. Empty text returns 0, or throws when obligatorio is set. Otherwise it
        /// parses with NumberStyles.Number in the current culture and rejects negatives; zero is
        /// allowed. Currency symbols are not removed, so "$10" fails while "1,234.50" gives 1234.50
        /// where ',' is the grouping separator.
        /// </summary>
        public static decimal DecimalNoNegativo(string texto, string campo, bool obligatorio = false)
        {
            texto = (texto ?? "").Trim();
            if (texto.Length == 0)
            {
                if (obligatorio) throw new ArgumentException("El campo '" + campo + "' es obligatorio.");
                return 0m;
            }
            decimal valor;
            if (!decimal.TryParse(texto, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out valor))
                throw new ArgumentException("El campo '" + campo + "' debe ser un número válido.");
            if (valor < 0m) throw new ArgumentException("El campo '" + campo + "' no puede ser negativo.");
            return valor;
        }
    }
}
