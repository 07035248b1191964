using System;
using System.Collections.Generic;
using System.Linq;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Models;

namespace ZenviRel.Services
{
    // Alertas operativas calculadas en vivo (sin tabla propia): productos bajo mínimo
    // o agotados, lotes por caducar y clientes con saldo. No requiere conexión.
    // Genera la lista de notificaciones que muestra la campana de la barra superior.
    public class NotificacionService
    {
        private readonly ProductoService _productos;
        private readonly LoteService _lotes;
        private readonly CreditoService _credito;
        private readonly CajaService _caja;
        private readonly BackupService _backup;
        private readonly ConfiguracionService _config;

        // Supervisión opcional de respaldo en la nube provista por la aplicación.
        public Func<bool> NubePendiente { get; set; }

        public NotificacionService(ProductoService productos, LoteService lotes, CreditoService credito,
            CajaService caja, BackupService backup, ConfiguracionService config)
        {
            _productos = productos;
            _lotes = lotes;
            _credito = credito;
            _caja = caja;
            _backup = backup;
            _config = config;
        }

        // Construye las notificaciones activas, de mayor a menor severidad.
        public List<Notificacion> Generar()
        {
            var lista = new List<Notificacion>();

            // 1) Lotes ya caducados (presentes) → máxima severidad.
            try
            {
                // Each source has its own try/catch, so a failing query drops only its own alert
                // and the other alerts are still returned.
                var cad = _lotes.Caducados();
                if (cad.Count > 0)
                    lista.Add(new Notificacion
                    {
                        Tipo = "caducado", Severidad = SeveridadNotif.Danger, Icono = "⛔",
                        Titulo = "Lotes caducados",
                        Detalle = cad.Count + " lote(s) ya caducaron. Retíralos del anaquel.",
                        Conteo = cad.Count, Accion = "caducidades"
                    });
            }
            catch { }

            // 2) Lotes por caducar dentro de los próximos N días.
            try
            {
                // Expired lots are filtered out so that a lot counts only in the expired alert
                // above, not in both.
                var porCaducar = _lotes.ProximosACaducar().Where(x => !x.Caducado).ToList();
                if (porCaducar.Count > 0)
                    lista.Add(new Notificacion
                    {
                        Tipo = "caducar", Severidad = SeveridadNotif.Warning, Icono = "⏳",
                        Titulo = "Lotes por caducar",
                        Detalle = porCaducar.Count + " lote(s) caducan dentro de los próximos " + _lotes.DiasAlerta + " días.",
                        Conteo = porCaducar.Count, Accion = "caducidades"
                    });
            }
            catch { }

            // 3) Productos bajo el stock mínimo (incluye agotados).
            try
            {
                var bajos = _productos.ListarBajoStock();
                if (bajos.Count > 0)
                    lista.Add(new Notificacion
                    {
                        Tipo = "stock", Severidad = SeveridadNotif.Warning, Icono = "📦",
                        Titulo = "Inventario bajo",
                        Detalle = bajos.Count + " producto(s) en o por debajo del stock mínimo.",
                        Conteo = bajos.Count, Accion = "productos"
                    });
            }
            catch { }

            // 4) Cuentas por cobrar (crédito a clientes).
            try
            {
                var cartera = _credito.Cartera();
                if (cartera.Count > 0)
                {
                    // The total is the sum of the Saldo values of the clients returned by Cartera.
                    decimal total = cartera.Sum(c => c.Saldo);
                    lista.Add(new Notificacion
                    {
                        Tipo = "cartera", Severidad = SeveridadNotif.Info, Icono = "💳",
                        Titulo = "Cuentas por cobrar",
                        Detalle = cartera.Count + " cliente(s) deben " + Money(total) + " en total.",
                        Conteo = cartera.Count, Accion = "cartera"
                    });
                }
            }
            catch { }

            // 5) Caja abierta de un día anterior (sin corte).
            try
            {
                // Only tills opened before today count, because a till opened today without a cash
                // count is normal.
                var abiertas = _caja.ListarAbiertas().Count(s => s.FechaApertura.Date < DateTime.Today);
                if (abiertas > 0)
                    lista.Add(new Notificacion
                    {
                        Tipo = "caja", Severidad = SeveridadNotif.Warning, Icono = "✂",
                        Titulo = "Corte de caja pendiente",
                        Detalle = "Hay " + abiertas + " caja(s) abiertas desde un día anterior. Haz el corte.",
                        Conteo = abiertas, Accion = "corte"
                    });
            }
            catch { }

            // 6) Respaldo automático pendiente hoy (si la opción está activa).
            try
            {
                // Automatic backup is treated as on when the setting is missing, and an empty
                // last-backup value is passed when none is recorded.
                if (_config.GetBool("respaldo.automatico", true)
                    && _backup.DebeRespaldarHoy(_config.Get("respaldo.ultimo", "")))
                    lista.Add(new Notificacion
                    {
                        Tipo = "respaldo", Severidad = SeveridadNotif.Warning, Icono = "💾",
                        Titulo = "Respaldo pendiente",
                        Detalle = "Hoy no se ha hecho respaldo de tu información. Crea uno.",
                        Conteo = 1, Accion = "respaldo"
                    });
            }
            catch { }

            // 7) Respaldo en nube incompleto o vencido. El mensaje es operativo y no
            // revela rutas, contenido ni secretos del archivo cifrado.
            if (NubePendiente?.Invoke() == true)
                lista.Add(new Notificacion { Tipo = "nube", Severidad = SeveridadNotif.Warning, Icono = "☁",
                    Titulo = "Respaldo en la nube pendiente", Conteo = 1, Accion = "nube",
                    Detalle = "No se pudo completar el respaldo de nube. El dueño puede revisar el estado y la última copia verificada en Configuración → Respaldos locales y nube." });

            // Orden: más severas primero.
            return lista.OrderByDescending(n => (int)n.Severidad).ToList();
        }

        /// <summary>Cantidad de notificaciones activas (para el badge de la campana).</summary>
        public int Conteo()
        {
            // This builds the full list just to count it. Any exception, including one from
            // NubePendiente (which is outside the per-alert try blocks), yields 0 so the badge
            // never throws.
            try { return Generar().Count; } catch { return 0; }
        }

        /// <summary>
        /// "N2" uses the current culture's separators with two decimals, e.g. 1234.5 becomes
        /// "$1,234.50" under an en-US culture.
        /// </summary>
        private static string Money(decimal v) { return "$" + v.ToString("N2"); }
    }
}
