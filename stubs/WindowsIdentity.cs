// Stand-in for Windows' WindowsIdentity, whose User Mono does not give: the account this process
// runs as, with the security identifier of a Unix user (S-1-22-1-<uid>).
using System.Runtime.InteropServices;

namespace System.Security.Principal
{
    internal class WindowsIdentity : IDisposable
    {
        [DllImport("libc")]
        private static extern uint getuid();

        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity();
        }

        public SecurityIdentifier User
        {
            get { return new SecurityIdentifier("S-1-22-1-" + getuid()); }
        }

        public void Dispose() { }
    }
}
