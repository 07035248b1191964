using System;
using System.Windows.Forms;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    public enum AccountServicesFinish { Closed }

    public class AccountServicesForm : Form
    {
        public AccountServicesForm(AppServices s, Func<IAccountServicesFlow> flowFactory, AccountServicesDefaults defaults, Action<EmailServicesSetupDraft> ensureLocal, Func<string> freshLocalPassword)
        {
            throw new NotImplementedException();
        }
        public event Action<bool> BusyChanged;
        public event Action<AccountServicesFinish> Finished;
        public bool IsBusy { get; private set; }
    }
}
