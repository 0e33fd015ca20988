// Stand-ins off Windows for System.IO.Directory, File and FileStream, whose ACL calls Mono ignores or refuses:
// a DACL is applied as the Unix mode, and the owner and mode are read back as a DACL. The rest is Mono's own.
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Mono.Unix;
using Mono.Unix.Native;

namespace WelvoZo.RuntimeSession {
    static class Directory {
        public static bool Exists(string path){ return System.IO.Directory.Exists(path); }
        public static void CreateDirectory(string path,DirectorySecurity security){ System.IO.Directory.CreateDirectory(path); UnixAccess.Apply(path,security,FilePermissions.S_IRWXU); }
        public static DirectorySecurity GetAccessControl(string path){ return UnixAccess.Read(path,new DirectorySecurity()); }
    }
    static class File {
        public static FileAttributes GetAttributes(string path){ return System.IO.File.GetAttributes(path); }
        public static void Delete(string path){ System.IO.File.Delete(path); }
        public static FileSecurity GetAccessControl(string path){ return UnixAccess.Read(path,new FileSecurity()); }
    }
    sealed class FileStream : System.IO.FileStream {
        public FileStream(string path,FileMode mode,FileSystemRights rights,FileShare share,int bufferSize,FileOptions options,FileSecurity security):base(path,mode,rights,share,bufferSize,options,security){ UnixAccess.Apply(path,security,FilePermissions.S_IRUSR|FilePermissions.S_IWUSR); }
        public FileStream(string path,FileMode mode,FileAccess access,FileShare share):base(path,mode,access,share){}
    }
    static class UnixAccess {
        // An allow rule for the owner grants the owner's bits; one for anybody else grants them to group and others too.
        internal static void Apply(string path,FileSystemSecurity security,FilePermissions owner){
            FilePermissions mode=0; IdentityReference user=security.GetOwner(typeof(SecurityIdentifier));
            foreach(FileSystemAccessRule rule in security.GetAccessRules(true,true,typeof(SecurityIdentifier))) if(rule.AccessControlType==AccessControlType.Allow) mode|=rule.IdentityReference.Equals(user)?owner:(FilePermissions)((int)owner>>3|(int)owner>>6);
            if(Syscall.chmod(path,mode)!=0) UnixMarshal.ThrowExceptionForLastError();
        }
        // The owner, an allow rule for the owner, and one for everyone when any group or other bit is set.
        internal static T Read<T>(string path,T security) where T:FileSystemSecurity {
            UnixFileSystemInfo info=UnixFileSystemInfo.GetFileSystemEntry(path); SecurityIdentifier owner=WindowsIdentity.Sid(info.OwnerUserId);
            security.SetOwner(owner); security.AddAccessRule(new FileSystemAccessRule(owner,FileSystemRights.FullControl,AccessControlType.Allow));
            if((info.FileAccessPermissions&(FileAccessPermissions.GroupReadWriteExecute|FileAccessPermissions.OtherReadWriteExecute))!=0) security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid,null),FileSystemRights.FullControl,AccessControlType.Allow));
            return security;
        }
    }
}
