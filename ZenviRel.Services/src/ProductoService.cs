using System;
using System.Collections.Generic;
using ZenviRel.Core;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Services
{
    public class ProductoService
    {
        private readonly IProductoRepository _productos;
        private readonly ICategoriaRepository _categorias;
        private readonly IInventarioRepository _inventario;
        private readonly ConfiguracionService _config;   // para leer el modo balanza

        public ProductoService(IProductoRepository productos, ICategoriaRepository categorias,
                               IInventarioRepository inventario, ConfiguracionService config)
        {
            _productos = productos;
            _categorias = categorias;
            _inventario = inventario;
            _config = config;
        }

        // ---------------------------------------------------------------
        // Categorías
        // ---------------------------------------------------------------
        public List<Categoria> ListarCategorias(bool soloActivas = true) { return _categorias.Listar(soloActivas); }

        public int CrearCategoria(string nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre)) throw new ArgumentException("El nombre de la categoría es obligatorio.");
            return _categorias.Crear(new Categoria { Nombre = nombre.Trim(), Activo = true });
        }
        public void ActualizarCategoria(Categoria c) { _categorias.Actualizar(c); }
        public void EliminarCategoria(int id) { _categorias.Eliminar(id); }

        // ---------------------------------------------------------------
        // Productos
        // ---------------------------------------------------------------
        public List<Producto> Listar(bool soloActivos = true) { return _productos.Listar(soloActivos); }
        public List<Producto> Buscar(string termino, int limite = 50) { return _productos.Buscar(termino, limite); }
        public List<ZenviRel.Core.Models.Producto> Equivalentes(int productoId) { return _productos.Equivalentes(productoId); }
        public List<Producto> ListarBajoStock() { return _productos.ListarBajoStock(); }
        public Producto ObtenerPorId(int id) { return _productos.ObtenerPorId(id); }
        public Producto ObtenerPorGtin(string gtin) { return _productos.ObtenerPorGtin(gtin); }

        // Busca un registro inactivo por código (o clave interna) — usado para saber si al
        // guardar un producto con un CodigoBarras ya existente conviene REACTIVARLO en lugar
        // de bloquear la captura con "ya existe un producto con ese código".
        public Producto BuscarInactivoPorCodigo(string codigo)
        {
            // A blank code returns null without querying.
            if (string.IsNullOrWhiteSpace(codigo)) return null;
            return _productos.ObtenerInactivoPorCodigo(codigo.Trim());
        }

        // Reactiva un producto previamente desactivado (ficha, códigos e historial conservados),
        // registrando la acción en la bitácora.
        public void Reactivar(int id, string codigoEsperado, DateTime fechaModificacionEsperada, int usuarioId)
        {
            if (id <= 0) throw new ArgumentOutOfRangeException(nameof(id));
            if (string.IsNullOrWhiteSpace(codigoEsperado)) throw new ArgumentException("El código confirmado es obligatorio.");
            if (usuarioId <= 0) throw new ArgumentOutOfRangeException(nameof(usuarioId));
            // The trimmed expected code, the expected modification date and the user are passed to
            // the repository together with the id.
            _productos.Reactivar(id, codigoEsperado.Trim(), fechaModificacionEsperada, usuarioId);
        }

        // Sugerido de compra: productos en/bajo mínimo con su venta del período y la sugerencia
        // calculada en vivo (objetivo de días de cobertura). Sin tabla, sin conexión.
        public List<SugerenciaCompra> SugeridoCompra(int diasHistorial = 30, int diasObjetivo = 15)
        {
            // Non-positive periods fall back to the defaults, which keeps the division below from
            // being by zero.
            if (diasHistorial < 1) diasHistorial = 30;
            if (diasObjetivo < 1) diasObjetivo = 15;
            var lista = _productos.DatosSugerido(DateTime.Today.AddDays(-diasHistorial));
            var salida = new List<SugerenciaCompra>();
            foreach (var s in lista)
            {
                // Example: 45 sold in 30 days gives 1.5 per day. With a 15-day target that is
                // ceil(22.5) = 23. With a minimum of 10 and 5 in stock, 23 - 5 = 18 is suggested.
                s.VelocidadDiaria = Math.Round(s.VendidoPeriodo / diasHistorial, 2);
                decimal objetivoCobertura = Math.Ceiling(s.VelocidadDiaria * diasObjetivo);
                decimal necesario = Math.Max(s.StockMinimo, objetivoCobertura) - s.Existencia;
                // Needs under one unit are dropped. Fractional needs round up, e.g. 2.3 becomes 3.
                if (necesario >= 1)
                {
                    s.Sugerido = Math.Ceiling(necesario);
                    salida.Add(s);
                }
            }
            // Largest suggestions come first.
            salida.Sort((a, b) => b.Sugerido.CompareTo(a.Sugerido));
            return salida;
        }

        // Busca un producto para VENTA por código de barras o clave interna. Es exacta:
        // primero por código de barras y, si no, exacta por clave.
        public Producto BuscarParaVenta(string codigoOClave)
        {
            if (string.IsNullOrWhiteSpace(codigoOClave)) return null;
            codigoOClave = codigoOClave.Trim();
            // A barcode match takes precedence over a match on the internal key.
            return _productos.ObtenerPorCodigo(codigoOClave) ?? _productos.ObtenerPorClave(codigoOClave);
        }

        // Lee la configuración de la balanza (modo y prefijos) y los devuelve como config.
        private BalanzaConfig LeerBalanzaConfig()
        {
            // Without configuration, the scale is inactive, in weight mode, with divisor 1000 and
            // no prefixes.
            var bc = new BalanzaConfig
            {
                Activa = _config != null && _config.GetBool("balanza.activa", false),
                Tipo = _config == null ? "peso" : _config.Get("balanza.tipo", "peso"),
                Divisor = _config == null ? 1000m : _config.GetDecimal("balanza.divisor", 1000m)
            };
            string prefs = _config == null ? "" : _config.Get("balanza.prefijos", "20,21,22,23,24,25,26,27,28,29");
            // Prefixes may be separated by commas, semicolons or spaces. Empty entries are
            // dropped.
            foreach (var p in prefs.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                bc.Prefijos.Add(p.Trim());
            return bc;
        }

        // Interpreta lo escaneado: primero intenta código de balanza; si el producto
        // existe, saca el producto y la cantidad; si no, busca el producto por código
        // de barras o clave.
        public EscaneoResultado InterpretarEscaneo(string codigo)
        {
            var r = new EscaneoResultado();
            // A blank scan returns a result with no product and EsBalanza false.
            if (string.IsNullOrWhiteSpace(codigo)) return r;
            codigo = codigo.Trim();

            // 1) Intentar lectura de balanza
            var bc = LeerBalanzaConfig();
            string sku; decimal valor;
            if (BalanzaParser.TryParse(codigo, bc, out sku, out valor))
            {
                // Buscar el producto por el SKU (clave interna, con o sin ceros a la izquierda).
                Producto p = _productos.ObtenerPorClave(sku) ?? _productos.ObtenerPorClave(sku.TrimStart('0'));
                if (p != null)
                {
                    r.Producto = p;
                    r.EsBalanza = true;
                    if ((bc.Tipo ?? "").Equals("precio", StringComparison.OrdinalIgnoreCase))
                    {
                        // El código trae el precio → la cantidad es precio / precio del producto.
                        r.Cantidad = p.PrecioVenta > 0 ? Math.Round(valor / p.PrecioVenta, 3) : 1;
                    }
                    else
                    {
                        // El código trae el peso directo.
                        r.Cantidad = valor;
                    }
                    return r;
                }
                // SKU no existe en inventario: cae al flujo normal (más abajo)
            }

            // 2) Producto por código de barras o clave (búsqueda exacta)
            r.Producto = BuscarParaVenta(codigo);
            return r;
        }

        // Validaciones del producto antes de guardar.
        public void Validar(Producto p)
        {
            if (p == null) throw new ArgumentNullException(nameof(p));
            if (string.IsNullOrWhiteSpace(p.Nombre)) throw new ArgumentException("El nombre del producto es obligatorio.");
            if (p.PrecioVenta < 0 || p.Costo < 0)    throw new ArgumentException("Los precios no pueden ser negativos.");
            // The product's own Id is passed so that updating a product does not collide with its
            // own barcode.
            if (!string.IsNullOrWhiteSpace(p.CodigoBarras) && _productos.ExisteCodigo(p.CodigoBarras.Trim(), p.Id))
                throw new ArgumentException("Ya existe un producto con ese código de barras.");
        }

        public int Crear(Producto p)
        {
            // Validar runs first because Normalizar dereferences Nombre, which Validar guarantees
            // is not blank.
            Validar(p);
            Normalizar(p);
            // Creating always marks the product active, whatever the caller set.
            p.Activo = true;
            return _productos.Crear(p);
        }

        public void Actualizar(Producto p)
        {
            Validar(p);
            Normalizar(p);
            _productos.Actualizar(p);
        }

        public void Eliminar(int id) { _productos.Eliminar(id); }   // desactivación lógica

        static void Normalizar(Producto p)
        {
            p.Nombre = p.Nombre.Trim();
            // Blank barcodes and keys are stored as null rather than empty strings.
            p.CodigoBarras = string.IsNullOrWhiteSpace(p.CodigoBarras) ? null : p.CodigoBarras.Trim();
            p.Clave = string.IsNullOrWhiteSpace(p.Clave) ? null : p.Clave.Trim();
            if (string.IsNullOrEmpty(p.Unidad)) p.Unidad = "pieza";
        }

        // ---------------------------------------------------------------
        // Ajustes de inventario manuales (entrada / salida / ajuste)
        // ---------------------------------------------------------------
        public decimal AjustarInventario(int productoId, decimal delta, string tipo, string motivo, int usuarioId,
            decimal? existenciaEsperada = null, ZenviRel.Core.Models.Lote loteEsperado = null)
        {
            // The movement is stamped with local time, and the type defaults to "ajuste". The
            // expected stock and lot are passed through to the repository as given.
            if (string.IsNullOrWhiteSpace(motivo)) throw new ArgumentException("El motivo del ajuste es obligatorio.");
            var movimiento = new InventarioMovimiento
            {
                ProductoId = productoId,
                Tipo = string.IsNullOrEmpty(tipo) ? "ajuste" : tipo,
                Cantidad = delta,
                Motivo = motivo.Trim(),
                UsuarioId = usuarioId,
                Fecha = DateTime.Now
            };
            return _inventario.AplicarMovimiento(movimiento, existenciaEsperada, loteEsperado);
        }

        // Historial de movimientos de inventario de un producto (más reciente primero).
        public List<InventarioMovimiento> HistorialInventario(int productoId, int limite = 100)
        {
            return _inventario.ListarPorProducto(productoId, limite);
        }

        // ---------------------------------------------------------------
        // Importación de productos desde CSV
        // Formato: codigo_barras,nombre,precio,costo,existencia,categoria,clave,mayoreo,minimo
        // Si el código de barras ya existe, el producto se actualiza en lugar de crearse.
        // ---------------------------------------------------------------
        public ResultadoImport ImportarProductos(string ruta)
        {
            var r = new ResultadoImport();
            string[] lineas = System.IO.File.ReadAllLines(ruta);
            if (lineas.Length == 0) return r;

            // Detectar delimitador por la primera línea.
            char sep = lineas[0].Contains(";") ? ';' : ',';

            // Mapa de categorías existentes (por nombre, sin distinguir mayúsculas).
            var catMap = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            // Categories are matched case-insensitively, inactive ones included. The first one
            // with a given name wins.
            foreach (var c in _categorias.Listar(false))
                if (!catMap.ContainsKey(c.Nombre)) catMap[c.Nombre] = c.Id;

            // Cabecera con nombres (se omite si coincide con la esperada).
            string[] cabecera = PartirCsv(lineas[0], sep);
            int ini = 0;
            // The first line is skipped only when columns 2 and 3 read "nombre" and "precio". Any
            // other header is parsed as data.
            if (string.Equals(Columna(cabecera, 1), "nombre", StringComparison.OrdinalIgnoreCase)
                && string.Equals(Columna(cabecera, 2), "precio", StringComparison.OrdinalIgnoreCase))
                ini = 1;
            // Row numbers in messages are 1-based file lines and include the header line.
            for (int i = ini; i < lineas.Length; i++)
            {
                string ln = (lineas[i] ?? "").Trim();
                // Blank lines are skipped without counting as errors.
                if (ln.Length == 0) continue;
                string[] c = PartirCsv(ln, sep);
                try
                {
                    string codigo = Columna(c, 0);
                    string nombre = Columna(c, 1);
                    if (string.IsNullOrWhiteSpace(nombre)) { r.Errores++; Mensaje(r, "Fila " + (i + 1) + ": sin nombre."); continue; }
                    decimal precio      = ParseDec(Columna(c, 2), "precio", true), costo = ParseDec(Columna(c, 3), "costo"), exist = ParseDec(Columna(c, 4), "existencia");
                    string catNombre    = Columna(c, 5);
                    string clave        = Columna(c, 6);
                    decimal mayoreo     = ParseDec(Columna(c, 7), "mayoreo"), stockMin = ParseDec(Columna(c, 8), "mínimo");

                    // Buscar producto existente por código de barras.
                    Producto existente = string.IsNullOrWhiteSpace(codigo) ? null : _productos.ObtenerPorCodigo(codigo.Trim());
                    // A code that exists but is not returned by ObtenerPorCodigo is rejected
                    // rather than creating a second product with that code.
                    if (existente == null && !string.IsNullOrWhiteSpace(codigo)
                        && _productos.ExisteCodigo(codigo.Trim(), 0))
                        throw new ArgumentException("El código pertenece a un producto inactivo. Revise y reactive la ficha del mismo medicamento desde Productos; no se importó la fila.");
                    // A blank stock column, or one equal to the current stock, is allowed. Any
                    // other value rejects the row.
                    if (existente != null && !string.IsNullOrWhiteSpace(Columna(c, 4)) && exist != existente.Existencia)
                        throw new ArgumentException("La existencia de un producto existente no se modifica por CSV. Use Ajustar inventario con un motivo; no se importó la fila.");

                    int? catId = null;
                    if (!string.IsNullOrWhiteSpace(catNombre))
                    {
                        catNombre = catNombre.Trim();
                        int id;
                        // Unknown category names are created on the spot and cached, so later rows
                        // reuse the same id.
                        if (!catMap.TryGetValue(catNombre, out id))
                        {
                            id = CrearCategoria(catNombre);
                            catMap[catNombre] = id;
                        }
                        catId = id;
                    }

                    // Name, price and cost are always overwritten. A blank key and a zero
                    // wholesale price or minimum keep the stored values.
                    if (existente != null)
                    {
                        existente.Nombre = nombre.Trim();
                        existente.PrecioVenta = precio;
                        existente.Costo = costo;
                        if (catId.HasValue) existente.CategoriaId = catId;
                        if (!string.IsNullOrWhiteSpace(clave)) existente.Clave = clave.Trim();
                        if (mayoreo > 0) existente.PrecioMayoreo = mayoreo;
                        if (stockMin > 0) existente.StockMinimo = stockMin;
                        Actualizar(existente);
                        r.Actualizados++;
                    }
                    else
                    {
                        // A zero wholesale price is stored as null, while a zero minimum is kept
                        // as 0.
                        var p = new Producto
                        {
                            CodigoBarras = string.IsNullOrWhiteSpace(codigo) ? null : codigo.Trim(),
                            Clave = string.IsNullOrWhiteSpace(clave) ? null : clave.Trim(),
                            Nombre = nombre.Trim(), CategoriaId = catId,
                            PrecioVenta = precio, Costo = costo, Existencia = exist,
                            PrecioMayoreo = mayoreo > 0 ? mayoreo : (decimal?)null, StockMinimo = stockMin,
                            Unidad = "pieza"
                        };
                        Crear(p);
                        r.Creados++;
                    }
                }
                catch (Exception ex)
                {
                    // A failing row is counted and the loop continues. Rows saved earlier stay
                    // saved.
                    r.Errores++;
                    Mensaje(r, "Fila " + (i + 1) + ": " + ex.Message);
                }
            }
            return r;
        }

        /// <summary>
        /// Only the first 15 messages are kept, but Errores still counts every failed row.
        /// </summary>
        static void Mensaje(ResultadoImport r, string m) { if (r.Mensajes.Count < 15) r.Mensajes.Add(m); }
        /// <summary>
        /// Columns past the end read as empty, so short rows do not throw.
        /// </summary>
        static string Columna(string[] cols, int i) { return (i < 0 || i >= cols.Length) ? "" : cols[i].Trim(); }
        static string Limpia(string s)
        {
            // Removes "$" and every space, e.g. "$ 1 200.50" becomes "1200.50".
            return (s ?? "").Replace("$", "").Replace(" ", "").Trim();
        }
        // Convierte un texto a decimal aceptando punto o coma como separador decimal
        // (Excel en Latinoamérica guarda 4,20). Vacío => 0. Lanza excepción si no es número.
        static decimal ParseDec(string s, string columna, bool obligatorio = false)
        {
            s = Limpia(s);
            if (string.IsNullOrEmpty(s) && !obligatorio) return 0m;
            // A comma becomes the decimal point, e.g. "4,20" becomes 4.20. "1,234.50" turns into
            // "1.234.50" and fails to parse.
            s = s.Replace(",", ".");
            decimal v;
            // Negative values are rejected. A required column left blank fails here because the
            // empty string does not parse.
            if (!decimal.TryParse(s, System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out v) || v < 0)
                throw new ArgumentException("Valor de " + columna + " inválido; debe ser un número no negativo.");
            return v;
        }
        // Parte una línea CSV respetando comillas (para descripciones con comas).
        static string[] PartirCsv(string linea, char sep)
        {
            var lista = new System.Collections.Generic.List<string>();
            var sb = new System.Text.StringBuilder();
            bool comillas = false;
            foreach (char ch in linea)
            {
                // Quotes only toggle the in-quotes state and are dropped, so a doubled quote
                // inside a field produces no character.
                if (ch == '"') { comillas = !comillas; continue; }
                if (ch == sep && !comillas) { lista.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(ch);
            }
            // The last field is always added, so a trailing separator yields a final empty column.
            lista.Add(sb.ToString());
            return lista.ToArray();
        }
    }

    public class ResultadoImport
    {
        public int Creados { get; set; }
        public int Actualizados { get; set; }
        public int Errores { get; set; }
        public System.Collections.Generic.List<string> Mensajes { get; } = new System.Collections.Generic.List<string>();
    }
}
