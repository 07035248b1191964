using System;
using System.Collections.Generic;
using System.Globalization;
using ZenviRel.Core.Models;

namespace ZenviRel.Core
{
    /// <summary>Configuración de las etiquetas de báscula (claves balanza.*).</summary>
    public class BalanzaConfig
    {
        public bool Activa { get; set; }
        /// <summary>'peso': la etiqueta trae el peso; 'precio': trae el importe.</summary>
        public string Tipo { get; set; }
        /// <summary>Divide el número de la etiqueta: 1000 para gramos → kg, 100 para centavos.</summary>
        public decimal Divisor { get; set; }
        /// <summary>Prefijos de código interno que identifican una etiqueta, p. ej. 20 a 29.</summary>
        public List<string> Prefijos { get; set; } = new List<string>();
    }

    /// <summary>Lo que se entendió de un código escaneado en caja.</summary>
    public class EscaneoResultado
    {
        public Producto Producto { get; set; }
        /// <summary>true si el código fue una etiqueta de báscula.</summary>
        public bool EsBalanza { get; set; }
        /// <summary>Cantidad que trae la etiqueta (solo con EsBalanza).</summary>
        public decimal Cantidad { get; set; }
    }

    /// <summary>
    /// Etiqueta de báscula en EAN-13: prefijo, SKU, cinco dígitos de peso o precio y el dígito
    /// verificador. Con prefijo "20": 20 SSSSS VVVVV C; con prefijo "2": 2 SSSSSS VVVVV C.
    /// </summary>
    public static class BalanzaParser
    {
        private const int DigitosValor = 5;

        /// <summary>
        /// false when labels are off, the code is not 13 digits with a valid check digit, or it
        /// starts with none of the prefixes. When several prefixes match, the longest one wins. The
        /// value is the five digits divided by Divisor, e.g. 01250 / 1000 = 1.25.
        /// </summary>
        public static bool TryParse(string codigo, BalanzaConfig config, out string sku, out decimal valor)
        {
            sku = null;
            valor = 0m;
            if (config == null || !config.Activa || string.IsNullOrEmpty(codigo)) return false;
            codigo = codigo.Trim();
            if (codigo.Length != 13) return false;
            foreach (char c in codigo) if (c < '0' || c > '9') return false;
            if (!Gs1Parser.DigitoControlValido(codigo)) return false;

            string prefijo = null;
            foreach (var p in config.Prefijos)
            {
                if (string.IsNullOrEmpty(p) || p.Length > 12 - DigitosValor - 1) continue;
                if (codigo.StartsWith(p, StringComparison.Ordinal) && (prefijo == null || p.Length > prefijo.Length)) prefijo = p;
            }
            if (prefijo == null) return false;

            int inicioValor = 12 - DigitosValor;
            sku = codigo.Substring(prefijo.Length, inicioValor - prefijo.Length);
            decimal numero = decimal.Parse(codigo.Substring(inicioValor, DigitosValor), CultureInfo.InvariantCulture);
            valor = config.Divisor > 0 ? numero / config.Divisor : numero;
            return true;
        }
    }
}
