/*
 * Loads every key-value setting from the repository once and keeps them in an in-memory
 * dictionary. Typed getters read that dictionary and fall back to a default when a value is
 * missing or does not parse. Writes go to the repository first and are then copied into the
 * dictionary, so later reads see them without a reload. Named properties tie each known key to its
 * default.
 */
using System;
using System.Collections.Generic;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Services
{
    // Lectura tipada de la tabla `configuracion` (clave→valor) con caché en memoria.
    // Centraliza los parámetros que definen el comportamiento del punto de venta
    // (tamaño de ticket, impresora, IVA, respaldos, validaciones de venta, etc.).
    public class ConfiguracionService
    {
        private readonly IConfiguracionRepository _repo;
        /// <summary>
        /// Stays null until the first read. Cache fills it lazily, and Recargar replaces it whole.
        /// </summary>
        private Dictionary<string, string> _cache;

        public ConfiguracionService(IConfiguracionRepository repo)
        {
            _repo = repo;
        }

        private Dictionary<string, string> Cache
        {
            // The first access loads all settings, and later accesses reuse them. Changes made
            // outside this service are not seen until Recargar runs.
            get { return _cache ?? (_cache = _repo.ObtenerTodos()); }
        }

        public void Recargar()
        {
            _cache = _repo.ObtenerTodos();
        }

        public string Get(string clave, string porDefecto = "")
        {
            string v;
            // A missing key and a stored null both return the default.
            return Cache.TryGetValue(clave, out v) && v != null ? v : porDefecto;
        }

        public bool GetBool(string clave, bool porDefecto = false)
        {
            // The default is passed as "1" or "0" so it goes through the same comparison. Only "1"
            // or "true" in any letter case read as true, so "yes" reads false.
            string v = Get(clave, porDefecto ? "1" : "0");
            return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }

        public int GetInt(string clave, int porDefecto = 0)
        {
            int n;
            // Parsing uses the invariant culture. A missing key arrives as an empty string, fails
            // to parse and returns the default, as does text like "abc".
            return int.TryParse(Get(clave), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out n) ? n : porDefecto;
        }

        public decimal GetDecimal(string clave, decimal porDefecto = 0m)
        {
            decimal n;
            // Uses the invariant culture with a dot as the decimal point, so "0.16" parses to
            // 0.16m. Anything that fails to parse returns the default.
            return decimal.TryParse(Get(clave), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out n) ? n : porDefecto;
        }

        public void Guardar(string clave, string valor)
        {
            _repo.Guardar(clave, valor);
            // The cache is updated only after the repository call returns, so a save that throws
            // leaves it untouched. Going through Cache also loads all settings if they were never
            // read.
            Cache[clave] = valor;
        }

        public void GuardarVarios(IDictionary<string, string> valores)
        {
            _repo.GuardarVarios(valores);
            // Follows the same order as Guardar: every value is persisted first, then each one is
            // copied into the cache.
            foreach (var kv in valores) Cache[kv.Key] = kv.Value;
        }

        // Accesos tipados frecuentes
        public string NegocioNombre { get { return Get("negocio.nombre", "ZENVIREL"); } }
        /// <summary>
        /// Each property reads the cache when it is called, so it reflects the latest Guardar or
        /// Recargar.
        /// </summary>
        public string MonedaSimbolo { get { return Get("moneda.simbolo", "$"); } }
        public int TicketAncho { get { return GetInt("ticket.ancho", 80); } }
        public string TicketImpresora { get { return Get("ticket.impresora"); } }
        public bool VentaElegirLotes { get { return GetBool("venta.elegir_lotes", false); } }
        public bool VentaNotaCarta { get { return GetBool("venta.nota_carta", false); } }
        public bool TicketMostrarLotesCaducidad { get { return GetBool("ticket.mostrar_lotes_caducidad", false); } }
        public bool TicketPreguntarImpresion { get { return GetBool("ticket.preguntar_impresion", false); } }
        public bool AbrirCajon { get { return GetBool("ticket.abrir_cajon", true); } }
        public bool ImpuestoActivo { get { return GetBool("impuesto.activo", false); } }
        /// <summary>
        /// The rate is a fraction, 0.16 meaning sixteen percent. That value is used when the key is
        /// missing or does not parse.
        /// </summary>
        public decimal ImpuestoTasa { get { return GetDecimal("impuesto.tasa", 0.16m); } }
        public bool ImpuestoIncluido { get { return GetBool("impuesto.incluido", true); } }
        public string RespaldoCarpeta { get { return Get("respaldo.carpeta"); } }
    }
}
