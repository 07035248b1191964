using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZenviRel.Core
{
    /// <summary>Datos leídos de un código GS1 (DataMatrix o GS1-128 de la caja).</summary>
    public class Gs1Datos
    {
        /// <summary>AI 01: GTIN-14 tal como viene en el código.</summary>
        public string Gtin { get; set; }
        /// <summary>AI 10: lote.</summary>
        public string Lote { get; set; }
        /// <summary>AI 17: caducidad.</summary>
        public DateTime? Caducidad { get; set; }
        /// <summary>AI 30 o 37: cantidad.</summary>
        public decimal? Cantidad { get; set; }
    }

    /// <summary>
    /// Lee la cadena de elementos GS1 que entrega el escáner: "01…17…10…", con el separador
    /// FNC1 (GS, \u001d) tras los campos de largo variable, con o sin el prefijo de simbología
    /// ("]d2", "]C1", "]Q3", "]e0"), o en forma legible "(01)…(17)…(10)…".
    /// </summary>
    public static class Gs1Parser
    {
        private const char Gs = '\u001d';

        /// <summary>
        /// Application identifiers and the length of their data: fixed, or at most that many
        /// characters up to the next separator. Weights and measures (31nn-36nn) are handled apart.
        /// </summary>
        private static readonly Dictionary<string, (bool fijo, int largo)> Ais = new Dictionary<string, (bool, int)>
        {
            ["00"] = (true, 18), ["01"] = (true, 14), ["02"] = (true, 14),
            ["10"] = (false, 20), ["11"] = (true, 6), ["12"] = (true, 6), ["13"] = (true, 6),
            ["15"] = (true, 6), ["16"] = (true, 6), ["17"] = (true, 6), ["20"] = (true, 2),
            ["21"] = (false, 20), ["22"] = (false, 20), ["235"] = (false, 28),
            ["240"] = (false, 30), ["241"] = (false, 30), ["242"] = (false, 6),
            ["250"] = (false, 30), ["251"] = (false, 30),
            ["30"] = (false, 8), ["37"] = (false, 8),
            ["710"] = (false, 20), ["711"] = (false, 20), ["712"] = (false, 20),
            ["713"] = (false, 20), ["714"] = (false, 20), ["715"] = (false, 20),
            ["7003"] = (true, 10), ["90"] = (false, 30),
            ["91"] = (false, 90), ["92"] = (false, 90), ["93"] = (false, 90), ["94"] = (false, 90),
            ["95"] = (false, 90), ["96"] = (false, 90), ["97"] = (false, 90), ["98"] = (false, 90),
            ["99"] = (false, 90),
        };

        /// <summary>
        /// false when the text is not a well-formed GS1 string: an unknown identifier, a field of
        /// the wrong length or kind, a bad GTIN check digit or an impossible date. A well-formed
        /// string without AI 01 still returns true, with Gtin null.
        /// </summary>
        public static bool TryParse(string raw, out Gs1Datos datos)
        {
            datos = null;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            string s = raw.Trim();
            // Identificador de simbología que anteponen los escáneres (p. ej. "]d2").
            if (s.Length >= 3 && s[0] == ']') s = s.Substring(3);
            s = s.TrimStart(Gs);
            if (s.Length == 0) return false;

            var campos = s[0] == '(' ? LeerLegible(s) : LeerCrudo(s);
            if (campos == null || campos.Count == 0) return false;

            var d = new Gs1Datos();
            foreach (var (ai, valor) in campos)
            {
                switch (ai)
                {
                    case "01":
                        if (!SoloDigitos(valor) || !DigitoControlValido(valor)) return false;
                        d.Gtin = valor;
                        break;
                    case "10":
                        d.Lote = valor;
                        break;
                    case "17":
                        var cad = Fecha(valor);
                        if (cad == null) return false;
                        d.Caducidad = cad;
                        break;
                    case "30":
                    case "37":
                        if (!SoloDigitos(valor)) return false;
                        d.Cantidad = decimal.Parse(valor, CultureInfo.InvariantCulture);
                        break;
                }
            }
            datos = d;
            return true;
        }

        /// <summary>Forma legible: cada identificador entre paréntesis antes de su dato.</summary>
        private static List<(string ai, string valor)> LeerLegible(string s)
        {
            var campos = new List<(string, string)>();
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] != '(') return null;
                int cierre = s.IndexOf(')', i);
                if (cierre < 0) return null;
                string ai = s.Substring(i + 1, cierre - i - 1);
                int siguiente = s.IndexOf('(', cierre);
                if (siguiente < 0) siguiente = s.Length;
                string valor = s.Substring(cierre + 1, siguiente - cierre - 1).Trim(Gs);
                if (!Largo(ai, out var fijo, out var largo)) return null;
                if (fijo ? valor.Length != largo : valor.Length == 0 || valor.Length > largo) return null;
                campos.Add((ai, valor));
                i = siguiente;
            }
            return campos;
        }

        /// <summary>
        /// Element string as sent by the scanner. A fixed-length field ends at its length; a variable
        /// one at the next GS or at the end of the text.
        /// </summary>
        private static List<(string ai, string valor)> LeerCrudo(string s)
        {
            var campos = new List<(string, string)>();
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] == Gs) { i++; continue; }
                string ai = null;
                bool fijo = false;
                int largo = 0;
                for (int n = 2; n <= 4 && i + n <= s.Length; n++)
                {
                    string candidato = s.Substring(i, n);
                    if (Largo(candidato, out fijo, out largo)) { ai = candidato; break; }
                }
                if (ai == null) return null;
                i += ai.Length;
                string valor;
                if (fijo)
                {
                    if (i + largo > s.Length) return null;
                    valor = s.Substring(i, largo);
                    i += largo;
                }
                else
                {
                    int fin = s.IndexOf(Gs, i);
                    if (fin < 0) fin = s.Length;
                    valor = s.Substring(i, fin - i);
                    if (valor.Length == 0 || valor.Length > largo) return null;
                    i = fin;
                }
                campos.Add((ai, valor));
            }
            return campos;
        }

        private static bool Largo(string ai, out bool fijo, out int largo)
        {
            if (Ais.TryGetValue(ai, out var def)) { fijo = def.fijo; largo = def.largo; return true; }
            // Medidas 3100-3699: cuatro dígitos (el último indica los decimales) y seis de dato.
            if (ai.Length == 4 && ai[0] == '3' && ai[1] >= '1' && ai[1] <= '6' && SoloDigitos(ai))
            {
                fijo = true; largo = 6; return true;
            }
            fijo = false; largo = 0;
            return false;
        }

        /// <summary>
        /// YYMMDD. Day 00 means the last day of the month. The century is the one that puts the year
        /// between 49 years back and 50 years ahead, as the GS1 rule says.
        /// </summary>
        private static DateTime? Fecha(string valor)
        {
            if (valor.Length != 6 || !SoloDigitos(valor)) return null;
            int yy = int.Parse(valor.Substring(0, 2), CultureInfo.InvariantCulture);
            int mes = int.Parse(valor.Substring(2, 2), CultureInfo.InvariantCulture);
            int dia = int.Parse(valor.Substring(4, 2), CultureInfo.InvariantCulture);
            int actual = DateTime.Today.Year;
            int anio = actual / 100 * 100 + yy;
            if (anio - actual > 50) anio -= 100;
            else if (actual - anio > 49) anio += 100;
            if (mes < 1 || mes > 12) return null;
            if (dia == 0) dia = DateTime.DaysInMonth(anio, mes);
            if (dia > DateTime.DaysInMonth(anio, mes)) return null;
            return new DateTime(anio, mes, dia);
        }

        private static bool SoloDigitos(string s)
        {
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return s.Length > 0;
        }

        /// <summary>Dígito verificador GS1 (módulo 10) de un GTIN o EAN completo.</summary>
        internal static bool DigitoControlValido(string codigo)
        {
            int suma = 0;
            // Desde la derecha, sin el verificador: pesos 3, 1, 3, 1…
            for (int i = codigo.Length - 2, peso = 3; i >= 0; i--, peso = 4 - peso)
                suma += (codigo[i] - '0') * peso;
            return (10 - suma % 10) % 10 == codigo[codigo.Length - 1] - '0';
        }
    }
}
