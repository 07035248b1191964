using System;
using System.Collections.Generic;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Printing
{
    /// <summary>Impresora de tickets térmica (ESC/POS) a través del administrador de impresión.</summary>
    public class ThermalTicketPrinter : ITicketPrinter
    {
        public void Imprimir(TicketData data, string impresora) { throw new NotImplementedException(); }
        public string VistaPreviaTexto(TicketData data) { throw new NotImplementedException(); }
        public IList<string> ListarImpresoras() { throw new NotImplementedException(); }
        public void AbrirCajon(string impresora) { throw new NotImplementedException(); }
    }
}
