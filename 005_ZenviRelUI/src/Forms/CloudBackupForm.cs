using Dalrarel.Access.Backups;
using System;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    public class CloudBackupForm : Form
    {
        public CloudBackupForm(AppServices s, string dataDirectory, IWin32Window owner, bool verifyOnly, bool requireOwner, Action<CloudReply> verified)
        {
            throw new NotImplementedException();
        }
        public CloudReply VerifiedAccount { get; private set; }
    }
}
