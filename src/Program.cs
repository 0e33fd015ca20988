/*
 * Runs a per-user control endpoint for a session identified by a root directory and a GUID token,
 * in one of two modes chosen on the command line. In serve mode it writes a lease file into a
 * private .sessions directory, opens an owner-only named pipe, announces readiness as a JSON line
 * on stdout, and relays each pipe retire request to the parent process over stdout. It answers the
 * pipe peer only after the parent sends a matching retired line on stdin. In retire mode it reads
 * that lease, checks that the process behind the pipe has the recorded PID, start time and user
 * SID, sends a retire request and reports success on stdout. Both sides exchange single
 * newline-terminated JSON objects whose root and token must match exactly, and any failure goes to
 * stderr with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace WelvoZo.RuntimeSession {
    internal static class Program {
        static readonly object OutputLock = new object();
        /// <summary>
        /// SID of the running identity; every ACL, pipe name, lease field and peer check is
        /// compared against it.
        /// </summary>
        static readonly SecurityIdentifier User = WindowsIdentity.GetCurrent().User;
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetNamedPipeServerProcessId(IntPtr pipe,out uint pid);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(IntPtr process,uint access,out IntPtr token);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// A fresh serializer per use, so the pipe thread and the main thread never share one
        /// instance.
        /// </summary>
        static JavaScriptSerializer Json{get{return new JavaScriptSerializer();}}
        static int Main(string[] args){
            try{
                // throwOnInvalidBytes is set, so malformed UTF-8 on stdin raises an error instead
                // of being silently replaced.
                Console.InputEncoding=new UTF8Encoding(false,true);
                Console.OutputEncoding=new UTF8Encoding(false,true);
                if(args.Length!=3||(args[0]!="serve"&&args[0]!="retire")) throw new InvalidDataException("expected serve|retire root token");
                // The round-trip comparison accepts only the lowercase hyphenated form, so an
                // uppercase or braced GUID is rejected even though it parses; this keeps the pipe
                // name, lease file name and message tokens identical across both modes.
                string root=Path.GetFullPath(args[1]); Guid id; if(!Guid.TryParseExact(args[2],"D",out id)||id.ToString()!=args[2]) throw new InvalidDataException("invalid session token");
                string pipe=PipeName(root,args[2]);
                if(args[0]=="serve") Serve(root,args[2],pipe); else Retire(root,args[2],pipe);
                return 0;
            }catch(Exception exception){ Console.Error.WriteLine("Runtime session: "+exception); return 1; }
        }
        static string PipeName(string root,string token){
            // Lowercasing the root makes C:\Work and c:\work map to the same name; the 24 hex
            // characters are the first 12 digest bytes, and the appended token gives each session
            // its own pipe under the same user and root.
            byte[] data=Encoding.UTF8.GetBytes(User.Value+"|"+root.ToLowerInvariant());
            using(SHA256 sha=SHA256.Create()) return "fentazo-cua-runtime-"+BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant().Substring(0,24)+"-"+token;
        }
        /// <summary>
        /// The lock keeps lines from the pipe thread and the main thread from interleaving, and the
        /// flush lets the parent see each line at once.
        /// </summary>
        static void Emit(object value){ lock(OutputLock){ Console.Out.WriteLine(Json.Serialize(value)); Console.Out.Flush(); } }
        static Dictionary<string,object> ReadObject(Stream stream,int timeout){
            // Reading runs on a task so the caller can enforce a timeout, and byte by byte so
            // nothing past the newline is consumed.
            Task<string> read=Task.Factory.StartNew<string>(delegate{
                using(MemoryStream bytes=new MemoryStream()){
                    // With 4096 bytes buffered one more byte is read: a newline still returns a
                    // 4096-byte line, anything else makes 4097 and ends the loop, so content is
                    // capped at 4096 bytes.
                    while(bytes.Length<=4096){ int value=stream.ReadByte(); if(value<0) throw new EndOfStreamException(); if(value=='\n') return new UTF8Encoding(false,true).GetString(bytes.ToArray()); bytes.WriteByte((byte)value); }
                    throw new InvalidDataException("control message too large");
                }
            });
            // After a timeout the task is abandoned and may fault later; touching its Exception
            // marks that fault as observed.
            read.ContinueWith(delegate(Task<string> task){ GC.KeepAlive(task.Exception); },TaskContinuationOptions.OnlyOnFaulted);
            if(!read.Wait(timeout)) throw new TimeoutException("control read timed out");
            // Result rethrows a failed read (end of stream, oversize, bad UTF-8) wrapped in an
            // AggregateException; JSON arrays or scalars deserialize to something other than a
            // dictionary and are rejected.
            Dictionary<string,object> result=Json.DeserializeObject(read.Result) as Dictionary<string,object>; if(result==null) throw new InvalidDataException("invalid control object"); return result;
        }
        /// <summary>
        /// Returns null both for a missing key and for a non-string value, so a numeric root or
        /// token never matches.
        /// </summary>
        static string Text(Dictionary<string,object> value,string name){object item; return value.TryGetValue(name,out item)?item as string:null;}
        static void CheckMessage(Dictionary<string,object> value,string root,string token){ if(Text(value,"root")!=root||Text(value,"token")!=token) throw new InvalidDataException("control identity mismatch"); }
        static void PrivateDirectory(string directory,bool create=true){
            if(!Directory.Exists(directory)){
                if(!create) throw new DirectoryNotFoundException("private session directory missing");
                // A protected DACL with no inherited rules plus one inheritable full-control rule
                // for the user, so files created inside start with that single rule.
                DirectorySecurity security=new DirectorySecurity(); security.SetOwner(User); security.SetAccessRuleProtection(true,false);
                security.AddAccessRule(new FileSystemAccessRule(User,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
                Directory.CreateDirectory(directory,security);
            }
            // These checks also run on a directory that already existed, so a pre-existing link or
            // a broader ACL is refused.
            if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("session directory is a reparse point"); CheckAcl(Directory.GetAccessControl(directory));
        }
        static void CheckAcl(FileSystemSecurity security){
            if(!User.Equals(security.GetOwner(typeof(SecurityIdentifier)))) throw new InvalidDataException("session owner SID mismatch");
            // Explicit and inherited rules are both examined; deny rules for others pass, and only
            // an allow rule for a different SID fails.
            foreach(FileSystemAccessRule rule in security.GetAccessRules(true,true,typeof(SecurityIdentifier))) if(rule.AccessControlType==AccessControlType.Allow&&!User.Equals(rule.IdentityReference)) throw new InvalidDataException("session ACL allows another identity");
        }
        /// <summary>
        /// Only one instance is allowed, so a single peer is served at a time and a new instance is
        /// created after each connection.
        /// </summary>
        static NamedPipeServerStream NewServer(string name){ PipeSecurity security=new PipeSecurity(); security.SetOwner(User); security.SetAccessRuleProtection(true,false); security.AddAccessRule(new PipeAccessRule(User,PipeAccessRights.FullControl,AccessControlType.Allow)); return new NamedPipeServerStream(name,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,4096,4096,security); }
        static void Serve(string root,string token,string name){
            string directory=Path.Combine(root,".sessions"); PrivateDirectory(directory); string lease=Path.Combine(directory,token+".json");
            // replyFinished starts signaled so a close arriving with no connection in progress
            // does not wait; closing stops the pipe loop; cleanLease decides whether the final
            // cleanup deletes the lease, so a session ending without a retired acknowledgement
            // keeps its lease.
            NamedPipeServerStream server=NewServer(name); bool closing=false,cleanLease=false; ManualResetEvent retired=new ManualResetEvent(false),replyFinished=new ManualResetEvent(true); FileStream leaseStream=null;
            try{
                // The lease records the owning process so a later retire can verify the pipe server.
                Dictionary<string,object> proof=new Dictionary<string,object>{{"schemaVersion",1},{"root",root},{"token",token},{"socketPath","\\\\.\\pipe\\"+name},{"ownerSid",User.Value},{"nativeOwnerPid",Process.GetCurrentProcess().Id},{"nativeOwnerCreated",Process.GetCurrentProcess().StartTime.ToUniversalTime().ToFileTimeUtc().ToString()}};
                FileSecurity leaseSecurity=new FileSecurity(); leaseSecurity.SetOwner(User); leaseSecurity.SetAccessRuleProtection(true,false); leaseSecurity.AddAccessRule(new FileSystemAccessRule(User,FileSystemRights.FullControl,AccessControlType.Allow));
                // CreateNew fails if a lease for this token exists. FileShare.Read lets retire
                // read it while blocking other writers and deletion until the final cleanup
                // disposes the stream, which happens before the delete.
                leaseStream=new FileStream(lease,FileMode.CreateNew,FileSystemRights.ReadData|FileSystemRights.WriteData|FileSystemRights.AppendData|FileSystemRights.ReadExtendedAttributes|FileSystemRights.WriteExtendedAttributes|FileSystemRights.ReadAttributes|FileSystemRights.WriteAttributes|FileSystemRights.ReadPermissions,FileShare.Read,4096,FileOptions.None,leaseSecurity);
                // Flush(true) pushes the lease to disk before ready is announced.
                byte[] leaseData=Encoding.UTF8.GetBytes(Json.Serialize(proof)+"\n"); leaseStream.Write(leaseData,0,leaseData.Length); leaseStream.Flush(true);
                var connectAndRetire=new ThreadStart(delegate{
                while(!Volatile.Read(ref closing)){
                    NamedPipeServerStream current=server;
                    try{
                        // Reset marks a reply in progress, so a close line waits until this
                        // connection is finished.
                        current.WaitForConnection(); replyFinished.Reset();
                        // Verify that the connected peer runs as the same user.
                        bool sameUser=false; current.RunAsClient(new PipeStreamImpersonationWorker(delegate{sameUser=User.Equals(WindowsIdentity.GetCurrent().User);}));
                        if(!sameUser) throw new InvalidDataException("control peer SID mismatch");
                        Dictionary<string,object> command=ReadObject(current,10000); CheckMessage(command,root,token); if(Text(command,"operation")!="retire") throw new InvalidDataException("unsupported control operation");
                        // Forward the retire request to the parent and wait for its acknowledgement
                        // before replying to the peer.
                        Emit(new{operation="retire",root=root,token=token,ownerSid=User.Value});
                        // The 12-second wait is shorter than the retire client's 15-second wait
                        // for the reply.
                        if(!retired.WaitOne(12000)) throw new TimeoutException("child retirement not acknowledged");
                        // Any failure above is swallowed and the peer simply sees the pipe close
                        // without a reply.
                        byte[] body=Encoding.UTF8.GetBytes(Json.Serialize(new{root=root,token=token,ownerSid=User.Value,retired=true})+"\n"); current.Write(body,0,body.Length); current.Flush();
                    }catch{}finally{current.Dispose();replyFinished.Set();}
                    // If a replacement instance cannot be created the thread exits and no further
                    // retire requests are served.
                    if(!Volatile.Read(ref closing)) try{server=NewServer(name);}catch{break;}
                }
                });
                new Thread(connectAndRetire){IsBackground=true}.Start();
                Emit(new{type="ready",root=root,token=token,ownerSid=User.Value,socketPath="\\\\.\\pipe\\"+name});
                // End of stdin leaves the loop without a close; cleanup then runs with whatever
                // cleanLease holds.
                string parentLine; while((parentLine=Console.In.ReadLine())!=null){
                    // The limit counts characters, not bytes.
                    if(parentLine.Length>4096) throw new InvalidDataException("parent control message too large");
                    Dictionary<string,object> reply=Json.DeserializeObject(parentLine) as Dictionary<string,object>; if(reply==null) throw new InvalidDataException("invalid parent reply");
                    CheckMessage(reply,root,token);
                    // Close is accepted only after the parent has acknowledged retirement.
                    if(Text(reply,"operation")=="retired"){cleanLease=true; retired.Set();}
                    else if(Text(reply,"operation")=="close") { if(!cleanLease) throw new InvalidDataException("unproven session close"); if(!replyFinished.WaitOne(15000)) throw new TimeoutException("control reply cleanup incomplete"); break; }else throw new InvalidDataException("unproven session close");
                }
            }finally{Volatile.Write(ref closing,true);server.Dispose();if(leaseStream!=null)leaseStream.Dispose();if(cleanLease)File.Delete(lease);}
        }
        // Retire checks the lease and the identity of the pipe server process, then asks the
        // server to retire and requires a confirmed reply.
        static void Retire(string root,string token,string name){
            // Retire never creates the directory; a missing one raises DirectoryNotFoundException.
            string directory=Path.Combine(root,".sessions"); PrivateDirectory(directory,false); string lease=Path.Combine(directory,token+".json");
            if((File.GetAttributes(lease)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("lease is a reparse point"); CheckAcl(File.GetAccessControl(lease));
            // FileShare.ReadWrite is required because the serving process keeps the lease open
            // with write access; the file is capped at 8192 bytes and only its first line is
            // parsed.
            Dictionary<string,object> meta; using(FileStream stream=new FileStream(lease,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)) { if(stream.Length>8192) throw new InvalidDataException("lease too large"); meta=ReadObject(stream,10000); }
            CheckMessage(meta,root,token); if(Text(meta,"ownerSid")!=User.Value||Text(meta,"socketPath")!="\\\\.\\pipe\\"+name) throw new InvalidDataException("lease owner/endpoint mismatch");
            // Impersonation level lets the server's RunAsClient check read this process's SID.
            using(NamedPipeClientStream client=new NamedPipeClientStream(".",name,PipeDirection.InOut,PipeOptions.Asynchronous,TokenImpersonationLevel.Impersonation)){
                client.Connect(10000); uint serverPid; if(!GetNamedPipeServerProcessId(client.SafePipeHandle.DangerousGetHandle(),out serverPid)||Convert.ToUInt32(meta["nativeOwnerPid"])!=serverPid) throw new InvalidDataException("pipe server PID mismatch");
                // The start time is formatted as the same file-time string the server wrote, so a
                // reused PID belonging to another process fails; the process token's user must
                // also be this user.
                using(Process owner=Process.GetProcessById((int)serverPid)){ DateTime created=owner.StartTime; if(created.ToUniversalTime().ToFileTimeUtc().ToString()!=Text(meta,"nativeOwnerCreated")) throw new InvalidDataException("pipe server instance mismatch"); IntPtr proc; if(!OpenProcessToken(owner.Handle,0x0008,out proc)) throw new InvalidDataException("cannot verify pipe server SID"); try{ using(WindowsIdentity serverIdentity=new WindowsIdentity(proc)) if(!User.Equals(serverIdentity.User)) throw new InvalidDataException("pipe server SID mismatch"); } finally {CloseHandle(proc);} }
                byte[] command=Encoding.UTF8.GetBytes(Json.Serialize(new{operation="retire",root=root,token=token})+"\n"); client.Write(command,0,command.Length); client.Flush();
                // retired must be the boolean true; a string "true" or the number 1 fails.
                Dictionary<string,object> response=ReadObject(client,15000); CheckMessage(response,root,token); if(Text(response,"ownerSid")!=User.Value||!response.ContainsKey("retired")||!Object.Equals(response["retired"],true)) throw new InvalidDataException("retirement not proven");
                Emit(new{ok=true,root=root,token=token,ownerSid=User.Value});
            }
        }
    }
}
