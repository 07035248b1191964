using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Printing
{
    /// <summary>Impresora de tickets térmica (ESC/POS) a través del administrador de impresión.</summary>
    public class ThermalTicketPrinter : ITicketPrinter
    {
        /// <summary>Imprime sin diálogo; "" o null usa la impresora predeterminada.</summary>
        public void Imprimir(TicketData data, string impresora)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            RawPrinterHelper.EnviarBytes(impresora, TicketBuilder.BuildBytes(data));
        }

        public string VistaPreviaTexto(TicketData data) => TicketBuilder.BuildPreview(data);

        /// <summary>Impresoras instaladas en el sistema, por nombre.</summary>
        public IList<string> ListarImpresoras()
        {
            var lista = new List<string>();
            foreach (string nombre in PrinterSettings.InstalledPrinters)
                lista.Add(nombre);
            return lista;
        }

        /// <summary>Sólo el pulso del cajón, sin imprimir ni cortar.</summary>
        public void AbrirCajon(string impresora)
        {
            RawPrinterHelper.EnviarBytes(impresora, EscPos.AbrirCajon());
        }
    }
}
