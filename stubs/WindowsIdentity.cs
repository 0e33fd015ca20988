// Stand-in off Windows for System.Security.Principal.WindowsIdentity, whose User Mono does not implement:
// the identity is a Unix user, and its SID is the Unix-user form S-1-22-1-UID.
using System;
using System.Security.Principal;
using Mono.Unix.Native;

namespace WelvoZo.RuntimeSession {
    sealed class WindowsIdentity : IDisposable {
        readonly long uid;
        // The token is a uid, as the native OpenProcessToken stand-in hands it out.
        public WindowsIdentity(IntPtr token){ uid=token.ToInt64(); }
        public static WindowsIdentity GetCurrent(){ return new WindowsIdentity((IntPtr)Syscall.geteuid()); }
        public SecurityIdentifier User{ get{ return Sid(uid); } }
        internal static SecurityIdentifier Sid(long uid){ return new SecurityIdentifier("S-1-22-1-"+uid); }
        public void Dispose(){}
    }
}
