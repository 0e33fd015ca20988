/*
 * Each test starts the built program with Start, reads one JSON object per stdout line with
 * ReadJson, and ends the run with Finish, which returns the exit code and stderr. xUnit builds a
 * new instance for each test, so every test gets its own temporary root, and Dispose deletes it.
 * The whole-session test must see serve ready before it starts retire, and must send serve
 * "retired" before "close".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Xunit;

// Runs the built program under mono as a parent program would: arguments, JSON lines on stdin and stdout.
[UnsupportedOSPlatform("windows")]
public sealed class SessionTests : IDisposable {
    /// <summary>
    /// A lowercase GUID; BadCommandLinesFail expects the same GUID in upper case to be refused as
    /// an invalid session token.
    /// </summary>
    const string Token = "1b4e28ba-2fa1-11d2-883f-0016d3cca427";
    /// <summary>
    /// Four levels up from the test output folder, then into the program's Debug net48 build, which
    /// must already exist.
    /// </summary>
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/RuntimeSession.exe"));
    readonly string root = Directory.CreateTempSubdirectory().FullName;
    string Sessions => Path.Combine(root, ".sessions");
    string Lease => Path.Combine(Sessions, Token + ".json");

    /// <summary>
    /// The effective uid the child process inherits; AssertIdentity builds the expected SID
    /// S-1-22-1-UID from it.
    /// </summary>
    [DllImport("libc")] static extern uint geteuid();

    public void Dispose() => Directory.Delete(root, true);

    static Process Start(params string[] args) {
        var info = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Exe);
        foreach (string arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }

    static JsonElement ReadJson(Process process) {
        // Waiting on the read task makes a silent child fail the test after 30 s instead of
        // hanging it.
        var line = process.StandardOutput.ReadLineAsync();
        Assert.True(line.Wait(30000), "no line within 30 s");
        return JsonDocument.Parse(line.Result!).RootElement;
    }

    static (int code, string error) Finish(Process process, params string[] input) {
        foreach (string line in input) process.StandardInput.WriteLine(line);
        // Closing stdin ends the child's input, and reading stderr to its end before WaitForExit
        // stops the child from blocking on a full stderr pipe.
        process.StandardInput.Close();
        string error = process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(30000));
        return (process.ExitCode, error);
    }

    /// <summary>
    /// Builds {"operation":…,"root":…,"token":…} from this test's root and Token.
    /// </summary>
    string Message(string operation) => JsonSerializer.Serialize(new { operation, root, token = Token });

    void AssertIdentity(JsonElement value) {
        Assert.Equal(root, value.GetProperty("root").GetString());
        Assert.Equal(Token, value.GetProperty("token").GetString());
        Assert.Equal("S-1-22-1-" + geteuid(), value.GetProperty("ownerSid").GetString());
    }

    [Fact]
    public void ServeAndRetireGoThroughTheWholeSession() {
        using Process serve = Start("serve", root, Token);
        JsonElement ready = ReadJson(serve);
        Assert.Equal("ready", ready.GetProperty("type").GetString());
        AssertIdentity(ready);
        // Owner-only modes: 0700 for the folder and 0600 for the lease.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(Sessions));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Lease));
        JsonElement lease = JsonDocument.Parse(File.ReadAllText(Lease)).RootElement;
        AssertIdentity(lease);
        // The lease names the serve process and the same socket path its ready line announced.
        Assert.Equal(serve.Id, lease.GetProperty("nativeOwnerPid").GetInt32());
        Assert.Equal(ready.GetProperty("socketPath").GetString(), lease.GetProperty("socketPath").GetString());

        using Process retire = Start("retire", root, Token);
        // Starting retire makes serve print a retire request; retire prints ok only after this
        // test answers serve with "retired".
        JsonElement request = ReadJson(serve);
        Assert.Equal("retire", request.GetProperty("operation").GetString());
        AssertIdentity(request);
        serve.StandardInput.WriteLine(Message("retired"));
        JsonElement ok = ReadJson(retire);
        Assert.True(ok.GetProperty("ok").GetBoolean());
        AssertIdentity(ok);
        Assert.Equal((0, ""), Finish(retire));

        Assert.Equal((0, ""), Finish(serve, Message("close")));
        Assert.False(File.Exists(Lease));
    }

    [Fact]
    public void ServeRefusesCloseBeforeRetiredAndAnotherSession() {
        // A close with no retired before it makes serve exit with code 1.
        var early = Finish(Start("serve", root, Token), Message("close"));
        Assert.Equal(1, early.code);
        Assert.Contains("Runtime session: System.IO.InvalidDataException: unproven session close", early.error);

        // Serve runs with a second token, but Message still carries Token, so the identities
        // differ.
        var other = Finish(Start("serve", root, "2b4e28ba-2fa1-11d2-883f-0016d3cca427"), Message("retired"));
        Assert.Equal(1, other.code);
        Assert.Contains("control identity mismatch", other.error);
    }

    [Fact]
    public void ServeRefusesASessionFolderOthersCanReach() {
        Directory.CreateDirectory(Sessions);
        // Mode 0701: the single other-execute bit is enough for serve to refuse the folder, and it
        // writes no lease.
        File.SetUnixFileMode(Sessions, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.OtherExecute);
        var result = Finish(Start("serve", root, Token));
        Assert.Equal(1, result.code);
        Assert.Contains("session ACL allows another identity", result.error);
        Assert.False(File.Exists(Lease));
    }

    [Fact]
    public void RetireRefusesARootWithNoSession() {
        // The fresh root has no .sessions folder.
        var result = Finish(Start("retire", root, Token));
        Assert.Equal(1, result.code);
        Assert.Contains("Runtime session: System.IO.DirectoryNotFoundException: private session directory missing", result.error);
    }

    [Theory]
    [InlineData("expected serve|retire root token", "serve", ".")]
    [InlineData("invalid session token", "serve", ".", "1B4E28BA-2FA1-11D2-883F-0016D3CCA427")]
    public void BadCommandLinesFail(string message, params string[] args) {
        // Both runs use "." as the root; the first has no token, and the second has the uppercase
        // token.
        var result = Finish(Start(args));
        Assert.Equal(1, result.code);
        Assert.StartsWith("Runtime session: System.IO.InvalidDataException: " + message, result.error);
    }
}
