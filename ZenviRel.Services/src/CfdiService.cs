using System;
using System.Collections.Generic;
using System.Globalization;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Services
{
    /// <summary>
    /// Datos del emisor y contadores de facturación (leídos de la configuración) y acceso a los
    /// comprobantes guardados.
    /// </summary>
    public class CfdiService
    {
        private readonly ICfdiRepository _repo;
        private readonly ConfiguracionService _config;

        public CfdiService(ICfdiRepository repo, ConfiguracionService config)
        {
            _repo = repo;
            _config = config;
        }

        public bool Activo => _config.GetBool(ConfigKeys.CfdiActivo, false);
        public string EmisorRfc => _config.Get("negocio.rfc", "");
        public string EmisorRazonSocial => _config.Get(ConfigKeys.NegocioRazonSocial, "");
        public string EmisorRegimenFiscal => _config.Get(ConfigKeys.NegocioRegimenFiscal, "");
        public string EmisorCp => _config.Get(ConfigKeys.NegocioCp, "");
        public string Serie => _config.Get(ConfigKeys.CfdiSerie, "F");
        public int FoliosSaldo => _config.GetInt(ConfigKeys.CfdiFoliosSaldo, 0);

        /// <summary>Razón social, régimen y C.P. capturados.</summary>
        public bool EmisorConfigurado =>
            !string.IsNullOrWhiteSpace(EmisorRazonSocial) && !string.IsNullOrWhiteSpace(EmisorRegimenFiscal) &&
            !string.IsNullOrWhiteSpace(EmisorCp);

        /// <summary>Folio de factura: su propio consecutivo (cfdi.folio), independiente del folio de venta.</summary>
        public string SiguienteFolio()
        {
            int folio = _config.GetInt(ConfigKeys.CfdiFolio, 0) + 1;
            _config.Guardar(ConfigKeys.CfdiFolio, folio.ToString(CultureInfo.InvariantCulture));
            return folio.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Descuenta un timbre usado y devuelve los que quedan.</summary>
        public int ConsumirFolio()
        {
            int saldo = Math.Max(0, FoliosSaldo - 1);
            _config.Guardar(ConfigKeys.CfdiFoliosSaldo, saldo.ToString(CultureInfo.InvariantCulture));
            return saldo;
        }

        /// <summary>Suma timbres comprados al saldo y devuelve el nuevo saldo.</summary>
        public int RecargarFolios(int cantidad)
        {
            if (cantidad <= 0) throw new ArgumentException("Indica cuántos timbres agregar.");
            int saldo = FoliosSaldo + cantidad;
            _config.Guardar(ConfigKeys.CfdiFoliosSaldo, saldo.ToString(CultureInfo.InvariantCulture));
            return saldo;
        }

        public int Guardar(CfdiDocumento d) => _repo.Guardar(d);
        public void Actualizar(CfdiDocumento d) => _repo.Actualizar(d);
        public CfdiDocumento ObtenerPorVenta(int ventaId) => _repo.ObtenerPorVenta(ventaId);
        public CfdiDocumento ObtenerPorId(int id) => _repo.ObtenerPorId(id);
        public void EliminarMarcadoresGlobal(string uuid) => _repo.EliminarMarcadoresGlobal(uuid);
        public List<CfdiDocumento> Listar(DateTime desde, DateTime hasta) => _repo.Listar(desde.Date, hasta.Date.AddDays(1).AddSeconds(-1));
    }
}
