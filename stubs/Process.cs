// Stand-in off Windows for System.Diagnostics.Process: Mono's StartTime differs between the processes that read it,
// and its Handle is no process id. Here StartTime comes from /proc, the same in every process, and Handle is the
// process id, which the native OpenProcessToken stand-in reads.
using System;
using System.Linq;
using Mono.Unix.Native;

namespace WelvoZo.RuntimeSession {
    sealed class Process : IDisposable {
        Process(int id){ Id=id; }
        public int Id{ get; private set; }
        public IntPtr Handle{ get{ return (IntPtr)Id; } }
        // The boot time in seconds from /proc/stat, plus the start in clock ticks after boot from /proc/PID/stat.
        public DateTime StartTime{ get{
            string stat=System.IO.File.ReadAllText("/proc/"+Id+"/stat"); long ticks=long.Parse(stat.Substring(stat.LastIndexOf(')')+2).Split(' ')[19]);
            long boot=long.Parse(System.IO.File.ReadLines("/proc/stat").First(line=>line.StartsWith("btime ")).Substring(6));
            return DateTimeOffset.FromUnixTimeSeconds(boot).UtcDateTime.AddTicks(ticks*TimeSpan.TicksPerSecond/Syscall.sysconf(SysconfName._SC_CLK_TCK));
        } }
        public static Process GetCurrentProcess(){ return new Process(Syscall.getpid()); }
        public static Process GetProcessById(int id){ return new Process(id); }
        public void Dispose(){}
    }
}
