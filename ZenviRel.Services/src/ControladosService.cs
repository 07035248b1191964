/*
 * Passes date ranges for the controlled-medicine movement log and the per-product balance to the
 * repository, widening both ends to cover whole days. Also turns group codes into display labels.
 */
using System;
using System.Collections.Generic;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Services
{
    // Control de medicamentos controlados/antibióticos:
    // libro de movimientos y balance esperado por producto y fracción.
    public class ControladosService
    {
        private readonly IControladosRepository _repo;

        public ControladosService(IControladosRepository repo)
        {
            _repo = repo;
        }

        public List<MovimientoControlado> Libro(DateTime desde, DateTime hasta)
        {
            // Runs from midnight of desde through 23:59:59 of hasta, so a one-day range covers
            // that whole day.
            return _repo.Libro(desde.Date, hasta.Date.AddDays(1).AddSeconds(-1));
        }

        public List<BalanceControlado> Balance(DateTime desde, DateTime hasta)
        {
            return _repo.Balance(desde.Date, hasta.Date.AddDays(1).AddSeconds(-1));
        }

        public static string GrupoTexto(string grupo)
        {
            // Null becomes empty and the code is trimmed before matching, so " II " gives "Fracc.
            // II". Unknown codes are returned exactly as given, and a null input returns null.
            switch ((grupo ?? "").Trim())
            {
                case "antibiotico": return "Antibiótico";
                case "I": return "Fracc. I";
                case "II": return "Fracc. II";
                case "III": return "Fracc. III";
                case "IV": return "Fracc. IV";
                case "V": return "Fracc. V";
                case "VI": return "Fracc. VI";
                default: return grupo;
            }
        }
    }
}
