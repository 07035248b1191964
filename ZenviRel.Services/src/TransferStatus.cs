using System;
using System.Collections.Generic;
using Dalrarel.Access.Transfers;

namespace ZenviRel.Services
{
    /// <summary>
    /// Estado de transferencia entre puntos para una sucursal. Objeto plano con el vínculo,
    /// el preflight local, los pendientes, el contexto y los puntos conocidos.
    /// </summary>
    public sealed class TransferStatus
    {
        /// <summary>Esta copia es la principal de su sucursal (hub).</summary>
        public bool IsPrimary { get; set; }

        /// <summary>El vínculo transfer/sucursal/terminal está establecido.</summary>
        public bool Linked { get; set; }

        /// <summary>El preflight local de esta terminal pasó.</summary>
        public bool Enabled { get; set; }

        /// <summary>Por qué no está habilitada, si aplica.</summary>
        public string BlockedReason { get; set; }

        /// <summary>Cambios locales pendientes de sincronizar.</summary>
        public int Pending { get; set; }

        /// <summary>Última vez que se completó un ciclo de transferencia.</summary>
        public DateTime? LastSyncUtc { get; set; }

        /// <summary>Último error de transferencia.</summary>
        public string LastError { get; set; }

        /// <summary>Contexto del vínculo; null si no hay vínculo.</summary>
        public TransferContext Context { get; set; }

        /// <summary>Puntos conocidos de la sucursal.</summary>
        public List<TransferPeer> Peers { get; set; } = new List<TransferPeer>();
    }
}
