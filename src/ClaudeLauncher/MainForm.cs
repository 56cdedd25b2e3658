using System;
using System.Windows.Forms;

namespace ClaudeLauncher
{
    internal sealed class MainForm : Form, AILink.ILinkModule
    {
        public Form View { get { return this; } }
        public bool Ready { get { throw new NotImplementedException(); } }
        public bool Busy { get { throw new NotImplementedException(); } }
        public void InitializeView() { throw new NotImplementedException(); }
        public void RecoverView() { throw new NotImplementedException(); }
        public void Runtime(bool running, bool completed) { throw new NotImplementedException(); }
        public void AccountChanged() { throw new NotImplementedException(); }
        public void PrepareExit() { throw new NotImplementedException(); }
    }
}
