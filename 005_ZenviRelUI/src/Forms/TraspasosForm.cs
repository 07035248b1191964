using Dalrarel.Access.Backups;
using System;
using System.Windows.Forms;
using ZenviRel.UI.Transfers;

namespace ZenviRel.UI.Forms
{
    public class TraspasosForm : Form
    {
        public TraspasosForm(ITransferWorkspace workspace, Func<IWin32Window, CloudReply> verifyOwner, bool allowSend)
        {
            throw new NotImplementedException();
        }
    }
}
