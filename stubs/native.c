/* Stand-in off Windows for the three Win32 calls of Program.cs; the program's .exe.config maps kernel32.dll and
   advapi32.dll here. A pipe handle is the socket's file descriptor, a process handle is the process id, and a
   token is the uid that owns the process. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <sys/socket.h>
#include <sys/stat.h>

int GetNamedPipeServerProcessId(intptr_t pipe, uint32_t *pid) {
    struct ucred peer;
    socklen_t size = sizeof peer;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &peer, &size) != 0) return 0;
    *pid = (uint32_t)peer.pid;
    return 1;
}

int OpenProcessToken(intptr_t process, uint32_t access, intptr_t *token) {
    char path[32];
    struct stat info;
    snprintf(path, sizeof path, "/proc/%ld", (long)process);
    if (stat(path, &info) != 0) return 0;
    *token = (intptr_t)info.st_uid;
    return 1;
}

int CloseHandle(intptr_t handle) { return 1; }
