// Stand-in off Windows for System.IO.Pipes.NamedPipeServerStream: Mono refuses a PipeSecurity, so this is Mono's
// pipe (a Unix socket) made without it. The peer's user is checked through RunAsClient, as on Windows.
using System.IO;
using System.IO.Pipes;

namespace WelvoZo.RuntimeSession {
    /// <summary>
    /// Holds Mono's own server pipe and forwards the Stream overrides, WaitForConnection and
    /// RunAsClient to it unchanged; disposing the wrapper also disposes that inner pipe.
    /// </summary>
    sealed class NamedPipeServerStream : Stream {
        readonly System.IO.Pipes.NamedPipeServerStream pipe;
        public NamedPipeServerStream(string name,PipeDirection direction,int instances,PipeTransmissionMode mode,PipeOptions options,int inBufferSize,int outBufferSize,PipeSecurity security){ pipe=new System.IO.Pipes.NamedPipeServerStream(name,direction,instances,mode,options,inBufferSize,outBufferSize); }
        public void WaitForConnection(){ pipe.WaitForConnection(); }
        public void RunAsClient(PipeStreamImpersonationWorker worker){ pipe.RunAsClient(worker); }
        public override bool CanRead{ get{ return pipe.CanRead; } }
        public override bool CanSeek{ get{ return pipe.CanSeek; } }
        public override bool CanWrite{ get{ return pipe.CanWrite; } }
        public override long Length{ get{ return pipe.Length; } }
        public override long Position{ get{ return pipe.Position; } set{ pipe.Position=value; } }
        public override int Read(byte[] buffer,int offset,int count){ return pipe.Read(buffer,offset,count); }
        public override void Write(byte[] buffer,int offset,int count){ pipe.Write(buffer,offset,count); }
        public override void Flush(){ pipe.Flush(); }
        public override long Seek(long offset,SeekOrigin origin){ return pipe.Seek(offset,origin); }
        public override void SetLength(long value){ pipe.SetLength(value); }
        protected override void Dispose(bool disposing){ if(disposing) pipe.Dispose(); base.Dispose(disposing); }
    }
}
