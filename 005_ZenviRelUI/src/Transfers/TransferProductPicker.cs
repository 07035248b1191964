using System;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Transfers
{
    public sealed class TransferProductPicker : Form
    {
        public TransferProductPicker(ITransferWorkspace workspace, string barcode, string unit)
        {
            throw new NotImplementedException();
        }

        public Producto Selected { get; private set; }
    }
}
