/*
 * Event data for SecurityManager.Handle: it brings the manager and a host's security info, and a
 * handler sets Handled, Choice and optionally ExceptionToThrow, which Handle then rethrows.
 */
using EnterpriseDT.Net.Ssh.Routrek.PKI;
using System;

namespace SydaRio.Communication
{
    public class HandleSecurityEventArgs : EventArgs
    {
        public HandleSecurityEventArgs(ISecurityManager manager, SecurityManager.SecurityInfo security)
        {
            Manager = manager;
            Security = security;
        }

        public ISecurityManager Manager { get; private set; }

        public SecurityManager.SecurityInfo Security { get; private set; }

        public ViewModels.Dialogs.AcceptHostKeyChoice Choice { get; set; }

        public bool Handled { get; set; }

        public Exception ExceptionToThrow { get; set; }
    }
}
