using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZenviRel.Core
{
    /// <summary>
    /// Saca el peso de lo que envía una báscula por el puerto serie. Las básculas mandan una
    /// trama por lectura, cerrada con CR/LF (o STX…ETX), p. ej. "ST,GS,+  1.234kg", "  0.850 kg"
    /// o "0850".
    /// </summary>
    public static class BasculaWeightParser
    {
        private static readonly char[] Terminadores = { '\r', '\n', '\u0002', '\u0003' };

        private static readonly Regex Lectura = new Regex(
            @"([-+])?\s*(\d+(?:[.,]\d+)?)\s*(?:(kg|lb|oz|g)\b)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Takes the newest complete frame that holds a number; text after the last terminator may
        /// still be arriving and is skipped. The last number of the frame is the weight, in the unit
        /// written next to it or else in <paramref name="unidad"/> (kg, g, lb, oz), and is returned in
        /// kilograms rounded to 3 decimals.
        /// </summary>
        public static bool TryExtraer(string buffer, string unidad, out decimal valor)
        {
            valor = 0m;
            if (string.IsNullOrEmpty(buffer)) return false;
            int fin = buffer.LastIndexOfAny(Terminadores);
            if (fin < 0) return false;

            string[] tramas = buffer.Substring(0, fin).Split(Terminadores, StringSplitOptions.RemoveEmptyEntries);
            for (int i = tramas.Length - 1; i >= 0; i--)
            {
                var lecturas = Lectura.Matches(tramas[i]);
                if (lecturas.Count == 0) continue;
                var m = lecturas[lecturas.Count - 1];
                if (!decimal.TryParse(m.Groups[2].Value.Replace(',', '.'), NumberStyles.AllowDecimalPoint,
                        CultureInfo.InvariantCulture, out var numero))
                    continue;
                if (m.Groups[1].Value == "-") numero = -numero;
                string u = m.Groups[3].Success ? m.Groups[3].Value : unidad;
                valor = Math.Round(numero * FactorKg(u), 3);
                return true;
            }
            return false;
        }

        private static decimal FactorKg(string unidad)
        {
            switch ((unidad ?? "kg").Trim().ToLowerInvariant())
            {
                case "g": return 0.001m;
                case "lb": return 0.45359237m;
                case "oz": return 0.028349523125m;
                default: return 1m;
            }
        }
    }
}
