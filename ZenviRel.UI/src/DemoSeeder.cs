/*
 * Seeds an empty database with a sample pharmacy: business settings, categories, medicines with
 * expiry lots, general goods, suppliers, customers and one promotion. Sembrar is the only public
 * entry point. It creates products through Med and Otro, and each of those renders a placeholder
 * PNG with GenerarImagen and stores its path on the product. Product ids returned by creation are
 * kept in locals because Lote and the promotion need them, so those products must exist before
 * their lots or promotion are saved. Lot expiry dates are counted from the day seeding runs, so
 * the same seed gives different dates on different days.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ZenviRel.Core.Models;
using ZenviRel.Data;

namespace ZenviRel.UI
{
    public static class DemoSeeder
    {
        /// <summary>
        /// Eight colours, picked by the colour argument of Med and Otro modulo the array length;
        /// for example, colour 5 picks the sixth entry and colour 9 would wrap to the second.
        /// </summary>
        private static readonly Color[] Paleta = new Color[]
        {
            Color.FromArgb(45, 125, 210), Color.FromArgb(231, 76, 60), Color.FromArgb(39, 174, 96), Color.FromArgb(155, 89, 182),
            Color.FromArgb(243, 156, 18), Color.FromArgb(26, 188, 156), Color.FromArgb(52, 73, 94), Color.FromArgb(211, 84, 0)
        };

        public static void Sembrar(AppServices s)
        {
            // If the product listing returns any entry, nothing is seeded, so running with --demo
            // again adds no duplicate settings, categories or products.
            if (s.Productos.Listar(true).Count > 0) return;
            // Values are stored as strings; the expiry alert setting is the text "60", not a
            // number.
            s.Config.GuardarVarios(new Dictionary<string, string>
            {
                { "negocio.nombre", "FARMACIA DEMO" },
                { "negocio.sucursal", "Matriz" },
                { "negocio.direccion", "Av. Salud 123, Centro" },
                { "negocio.telefono", "555-123-4567" },
                { "ticket.mensaje", "¡Gracias por su compra! Cuide su salud." },
                { "ui.tema", "verde" },
                { "farmacia.dias_alerta_caducidad", "60" }
            });

            // Each category id is kept so the products below can be filed under it.
            int analgesicos = s.Productos.CrearCategoria("Analgésicos");
            int antibioticos = s.Productos.CrearCategoria("Antibióticos");
            int antigripales = s.Productos.CrearCategoria("Antigripales");
            int gastro = s.Productos.CrearCategoria("Gastrointestinal");
            int vitaminas = s.Productos.CrearCategoria("Vitaminas");
            int cuidado = s.Productos.CrearCategoria("Cuidado personal");
            int curacion = s.Productos.CrearCategoria("Material de curación");
            int cronicos = s.Productos.CrearCategoria("Crónicos");
            int antialergicos = s.Productos.CrearCategoria("Antialérgicos");
            int respiratorio = s.Productos.CrearCategoria("Respiratorio");

            // The last argument is the palette index. The stock value 8 is raised to 40 inside
            // Med, so every seeded medicine starts with at least 40 pieces.
            int paracetamol = Med(s, "7501001110011", "PARA500", "Paracetamol 500mg", analgesicos, 12m, 35m, 0m, 8m, "Paracetamol", "Genérico", "Caja c/10 tabletas", "500 mg", "123M2023 SSA", false, "libre", true, 10m, 1);
            // 25 days from today gives a lot that is close to expiry; 300 days gives a lot that is
            // far from it.
            Lote(s, paracetamol, "L-2401", 25, 40m);
            Lote(s, paracetamol, "L-2408", 300, 80m);
            int tempra = Med(s, "7501001110028", "TEMP500", "Tempra 500mg", analgesicos, 22m, 58m, 0m, 6m, "Paracetamol", "Bristol", "Caja c/10 tabletas", "500 mg", "456M2022 SSA", false, "libre", true, 10m, 0);
            Lote(s, tempra, "T-77", 200, 30m);
            int ibuprofeno = Med(s, "7501001110035", "IBU400", "Ibuprofeno 400mg", analgesicos, 18m, 48m, 0m, 6m, "Ibuprofeno", "Genérico", "Caja c/10 tabletas", "400 mg", "789M2023 SSA", false, "libre", true, 10m, 2);
            Lote(s, ibuprofeno, "IB-12", 15, 25m);
            int amoxicilina = Med(s, "7501001110042", "AMOX500", "Amoxicilina 500mg", antibioticos, 35m, 95m, 0m, 5m, "Amoxicilina", "Genérico", "Caja c/12 cápsulas", "500 mg", "111A2023 SSA", true, "antibiotico", true, 12m, 4);
            Lote(s, amoxicilina, "AM-9", 120, 20m);
            // A negative day count puts the expiry date in the past: -10 gives a lot that expired
            // ten days before seeding.
            Lote(s, amoxicilina, "AM-3", -10, 8m);
            // The returned id is dropped where no lot or promotion refers to the product.
            Med(s, "7501001110059", "AZI500", "Azitromicina 500mg", antibioticos, 60m, 145m, 0m, 4m, "Azitromicina", "Genérico", "Caja c/3 tabletas", "500 mg", "222A2022 SSA", true, "antibiotico", false, 1m, 4);
            int clonazepam = Med(s, "7501001110066", "CLON2", "Clonazepam 2mg", gastro, 40m, 110m, 0m, 3m, "Clonazepam", "Genérico", "Caja c/30 tabletas", "2 mg", "333P2021 SSA", true, "II", false, 1m, 5);
            Lote(s, clonazepam, "CL-5", 400, 15m);
            int omeprazol = Med(s, "7501001110073", "OME20", "Omeprazol 20mg", gastro, 20m, 55m, 0m, 6m, "Omeprazol", "Genérico", "Caja c/14 cápsulas", "20 mg", "444M2023 SSA", false, "libre", true, 14m, 5);
            Lote(s, omeprazol, "OM-1", 90, 35m);
            Med(s, "7501001110080", "SUERO", "Suero Electrolit", gastro, 14m, 28m, 0m, 24m, "Electrolitos orales", "Pisa", "Botella 625ml", "625 ml", "555M2023 SSA", false, "libre", false, 1m, 3);
            int vitaminaC = Med(s, "7501001110097", "VITC", "Vitamina C 1g", vitaminas, 18m, 42m, 0m, 12m, "Ácido ascórbico", "Genérico", "Tubo c/10 efervescentes", "1 g", "666M2023 SSA", false, "libre", false, 1m, 2);
            Lote(s, vitaminaC, "VC-2", 240, 20m);
            Med(s, "7501001110103", "PARAGRIP", "Antigripal día/noche", antigripales, 28m, 65m, 0m, 8m, "Paracetamol/Fenilefrina", "Genérico", "Caja c/12 tabletas", "500/10 mg", "777M2023 SSA", false, "libre", true, 12m, 0);
            int naproxeno = Med(s, "7501001110110", "NAPRO", "Naproxeno 250mg", analgesicos, 16m, 44m, 0m, 9m, "Naproxeno", "Genérico", "Caja c/12 tabletas", "250 mg", "888M2023 SSA", false, "libre", true, 12m, 1);
            Lote(s, naproxeno, "NP-7", 150, 30m);
            Med(s, "7501001110127", "LORA10", "Loratadina 10mg", antialergicos, 14m, 39m, 0m, 10m, "Loratadina", "Genérico", "Caja c/10 tabletas", "10 mg", "999M2023 SSA", false, "libre", true, 10m, 3);
            Med(s, "7501001110134", "DICLO", "Diclofenaco 100mg", analgesicos, 12m, 36m, 0m, 7m, "Diclofenaco", "Genérico", "Caja c/20 tabletas", "100 mg", "101M2023 SSA", false, "libre", true, 20m, 0);
            int metformina = Med(s, "7501001110141", "METF850", "Metformina 850mg", cronicos, 18m, 52m, 0m, 8m, "Metformina", "Genérico", "Caja c/30 tabletas", "850 mg", "102M2023 SSA", false, "libre", true, 30m, 2);
            Lote(s, metformina, "MF-4", 220, 40m);
            Med(s, "7501001110158", "LOSAR50", "Losartán 50mg", cronicos, 20m, 58m, 0m, 7m, "Losartán", "Genérico", "Caja c/30 tabletas", "50 mg", "103M2023 SSA", false, "libre", true, 30m, 5);
            Med(s, "7501001110165", "AMBROX", "Ambroxol jarabe 120ml", respiratorio, 22m, 49m, 0m, 9m, "Ambroxol", "Genérico", "Frasco 120 ml", "15 mg/5ml", "104M2023 SSA", false, "libre", false, 1m, 6);
            int salbutamol = Med(s, "7501001110172", "SALBU", "Salbutamol inhalador", respiratorio, 70m, 165m, 0m, 4m, "Salbutamol", "Genérico", "Inhalador 200 dosis", "100 mcg", "105M2023 SSA", true, "libre", false, 1m, 4);
            Lote(s, salbutamol, "SB-1", 320, 50m);
            Med(s, "7501001110189", "COMPB", "Complejo B", vitaminas, 16m, 40m, 0m, 11m, "Vitaminas B", "Genérico", "Caja c/20 grageas", "—", "106M2023 SSA", false, "libre", false, 1m, 5);

            // The IVA argument is a percentage: 16 becomes a rate of 0.16 inside Otro. The next
            // argument is the stock, which is raised to at least 40, and the one after it is the
            // minimum stock.
            Otro(s, "7501002220016", "SHAMP", "Shampoo anticaspa 400ml", cuidado, 45m, 89m, 16m, 14m, 4m, 6);
            Otro(s, "7501002220023", "JABON", "Jabón antibacterial", cuidado, 12m, 25m, 16m, 30m, 8m, 6);
            Otro(s, "7501002220030", "ALCO", "Alcohol 96° 250ml", curacion, 16m, 32m, 16m, 20m, 6m, 7);
            Otro(s, "7501002220047", "GASA", "Gasas estériles 10x10", curacion, 10m, 22m, 16m, 25m, 8m, 7);
            Otro(s, "7501002220054", "CURI", "Curitas surtidas c/40", curacion, 18m, 38m, 16m, 18m, 5m, 7);
            Otro(s, "7501002220061", "PASTA", "Pasta dental 100ml", cuidado, 18m, 39m, 16m, 22m, 6m, 0);
            Otro(s, "7501002220078", "CEPI", "Cepillo dental suave", cuidado, 9m, 22m, 16m, 28m, 8m, 3);
            Otro(s, "7501002220085", "TOALL", "Toallas femeninas c/10", cuidado, 14m, 29m, 16m, 26m, 8m, 4);
            Otro(s, "7501002220092", "CUBRE", "Cubrebocas tricapa c/3", curacion, 6m, 15m, 16m, 60m, 15m, 2);
            Otro(s, "7501002220108", "TERMO", "Termómetro digital", curacion, 45m, 99m, 16m, 8m, 3m, 7);
            Otro(s, "7501002220115", "PANAL", "Pañal etapa 4 c/10", cuidado, 38m, 79m, 16m, 12m, 4m, 1);

            s.Proveedores.Crear(new Proveedor { Nombre = "Distribuidora Farmacéutica Nacional", Contacto = "Lic. Pérez", Telefono = "555-987-6543", Direccion = "Bodega 7, Central Médica" });
            s.Proveedores.Crear(new Proveedor { Nombre = "Marzam Mayoreo", Contacto = "Ing. Torres", Telefono = "555-456-7788", Direccion = "Parque Industrial 14" });
            s.Proveedores.Crear(new Proveedor { Nombre = "Nadro Distribución", Contacto = "C. Hernández", Telefono = "555-321-9900", Direccion = "Av. Logística 250" });

            // A counter customer with an empty phone number, beside the named customers that
            // follow.
            s.Clientes.Crear(new Cliente { Nombre = "Cliente Mostrador", Telefono = "" });
            s.Clientes.Crear(new Cliente { Nombre = "María González", Telefono = "555-222-1133" });
            s.Clientes.Crear(new Cliente { Nombre = "Juan Ramírez", Telefono = "555-334-5566" });
            s.Clientes.Crear(new Cliente { Nombre = "Rosa Martínez", Telefono = "555-778-1290" });
            s.Clientes.Crear(new Cliente { Nombre = "Pedro López", Telefono = "555-610-4521" });
            s.Clientes.Crear(new Cliente { Nombre = "Laura Sánchez", Telefono = "555-902-3344" });
            s.Clientes.Crear(new Cliente { Nombre = "Consultorio Dr. Vega", Telefono = "555-118-7766" });

            // This uses the vitaminaC id captured earlier; the promotional price of 35 is lower
            // than the product's sale price of 42.
            s.Promociones.Crear(new Promocion { Nombre = "Vitamina C en oferta", ProductoId = vitaminaC, PrecioPromo = 35m, Activa = true });
        }

        /// <summary>
        /// Creates a medicine with the fields that are specific to pharmacy. Minimum stock is fixed
        /// at 5, the unit is "pieza", the IVA rate is 0, and stock is at least 40. The wholesale
        /// price is stored as passed, and each call here passes 0 rather than null. The return
        /// value is the new product id.
        /// </summary>
        private static int Med(AppServices s, string codigo, string clave, string nombre, int categoria, decimal costo, decimal precio, decimal? mayoreo, decimal existencia, string sustancia, string lab, string presentacion, string concentracion, string registro, bool receta, string grupo, bool fraccionable, decimal piezas, int color)
        {
            return s.Productos.Crear(new Producto
            {
                CodigoBarras = codigo, Clave = clave, Nombre = nombre, CategoriaId = categoria, Costo = costo, PrecioVenta = precio, PrecioMayoreo = mayoreo,
                Existencia = Math.Max(existencia, 40m), StockMinimo = 5m, Unidad = "pieza", SustanciaActiva = sustancia, Laboratorio = lab,
                Presentacion = presentacion, Concentracion = concentracion, RegistroSanitario = registro, RequiereReceta = receta, GrupoControl = grupo,
                Fraccionable = fraccionable, PiezasPorCaja = piezas, IvaTasa = 0m, ImagenPath = GenerarImagen(nombre, precio, Paleta[color % Paleta.Length])
            });
        }

        /// <summary>
        /// Creates a non-medicine product with no active ingredient, lab or sanitary fields.
        /// GrupoControl is "libre", ivaPct is divided by 100, and the caller chooses the minimum
        /// stock. Stock is raised to at least 40, so 8 becomes 40.
        /// </summary>
        private static int Otro(AppServices s, string codigo, string clave, string nombre, int categoria, decimal costo, decimal precio, decimal ivaPct, decimal existencia, decimal minimo, int color)
        {
            return s.Productos.Crear(new Producto
            {
                CodigoBarras = codigo, Clave = clave, Nombre = nombre, CategoriaId = categoria, Costo = costo, PrecioVenta = precio,
                Existencia = Math.Max(existencia, 40m), StockMinimo = minimo, Unidad = "pieza", GrupoControl = "libre", IvaTasa = ivaPct / 100m,
                ImagenPath = GenerarImagen(nombre, precio, Paleta[color % Paleta.Length])
            });
        }

        /// <summary>
        /// Saves an active lot with a cost of 0. Its expiry is DateTime.Today plus diasCaducidad,
        /// so a negative count gives a lot that has already expired.
        /// </summary>
        private static void Lote(AppServices s, int productoId, string codigo, int diasCaducidad, decimal cantidad)
        {
            s.Lotes.Guardar(new Lote { ProductoId = productoId, CodigoLote = codigo, FechaCaducidad = DateTime.Today.AddDays(diasCaducidad), Cantidad = cantidad, Costo = 0m, Activo = true });
        }

        /// <summary>
        /// Draws a 420×420 image with a gradient background, a faint circle, "Rx", the product name
        /// and the price. It saves the image under the images folder and returns the file path.
        /// </summary>
        private static string GenerarImagen(string nombre, decimal precio, Color color)
        {
            try
            {
                // The file name comes from the product name through Limpia. For example,
                // "Paracetamol 500mg" gives "Paracetamol_500mg.png".
                string ruta = Path.Combine(AppPaths.ImagenesDirectory, Limpia(nombre) + ".png");
                using (var bmp = new Bitmap(420, 420))
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    // The gradient runs at 60 degrees, from a lighter variant of the palette
                    // colour to a darker one.
                    using (var fondo = new LinearGradientBrush(new Rectangle(0, 0, 420, 420), ControlPaint.Light(color, 0.2f), ControlPaint.Dark(color, 0.15f), 60f))
                        g.FillRectangle(fondo, 0, 0, 420, 420);
                    // The white fill has an alpha of 40 of 255, so the circle behind "Rx" stays
                    // translucent over the gradient.
                    g.FillEllipse(new SolidBrush(Color.FromArgb(40, 255, 255, 255)), 110, 60, 200, 200);
                    using (var fuenteRx = new Font("Segoe UI", 72f, FontStyle.Bold))
                        g.DrawString("Rx", fuenteRx, Brushes.White, new RectangleF(130f, 70f, 180f, 180f), Center());
                    using (var fuenteNombre = new Font("Segoe UI", 26f, FontStyle.Bold))
                        g.DrawString(nombre, fuenteNombre, Brushes.White, new RectangleF(20f, 270f, 380f, 100f), Center());
                    using (var fuentePrecio = new Font("Segoe UI", 30f, FontStyle.Bold))
                        g.DrawString("$" + precio.ToString("N2"), fuentePrecio, Brushes.White, new RectangleF(20f, 360f, 380f, 50f), Center());
                    bmp.Save(ruta, ImageFormat.Png);
                }
                return ruta;
            }
            catch
            {
                // On any failure, such as a missing folder or font, the image path is null, and
                // the product is still created without an image.
                return null;
            }
        }

        private static StringFormat Center()
        {
            // Centres text both horizontally and vertically inside the layout rectangle given to
            // DrawString.
            return new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        }

        /// <summary>
        /// Replaces every character that is not a letter or a digit with an underscore, and keeps
        /// accented letters. For example, "Alcohol 96° 250ml" becomes "Alcohol_96__250ml", because
        /// both the degree sign and the space are replaced.
        /// </summary>
        private static string Limpia(string s)
        {
            var sb = new StringBuilder();
            foreach (char ch in s) sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            return sb.ToString();
        }
    }
}
