/*
 * Opens the local IPC channel to the native owner process and wraps it in a NativeSyncClient
 * together with a discovery object. On Windows it connects to the codex-ipc named pipe and builds
 * discovery from the pipe server's executable, whose path and SHA-256 hashes decide
 * compatibility.controls_allowed. Elsewhere it connects to a per-user Unix socket, and discovery
 * only names the protocol, transport and socket path. NativeSyncCompatibility separately checks
 * that a state object and its pending requests have the shape this code reads, and throws
 * ArgumentException otherwise.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace Reminder.Core;

public static class NativeSyncConnection
{
    public static async Task<NativeSyncClient> Connect(string directory, CancellationToken token, string thread,
        Action<string> authorize, bool observerOnly = true)
    {
        Stream stream;
        JsonObject discovery;
        if (OperatingSystem.IsWindows())
        {
            var pipe = new NamedPipeClientStream(".", "codex-ipc", PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                // The pipe server gets at most 2000 ms to accept. A timeout, cancellation or a
                // failure in Installed lands in the catch, which disposes the pipe before
                // rethrowing so the handle is not left open.
                await pipe.ConnectAsync(2000, token);
                // Installed runs before the stream is handed over, so a server whose process
                // cannot be identified or hashed fails the whole connection.
                discovery = Installed(pipe.SafePipeHandle);
            }
            catch { await pipe.DisposeAsync(); throw; }
            stream = pipe;
        }
        else
        {
            var uid = getuid();
            // Root (uid 0) uses ipc.sock and any other user gets ipc-<uid>.sock under the temp
            // path; for example, uid 1000 gives codex-ipc/ipc-1000.sock.
            var path = Path.Combine(Path.GetTempPath(), "codex-ipc", uid == 0 ? "ipc.sock" : $"ipc-{uid}.sock");
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try { await socket.ConnectAsync(new UnixDomainSocketEndPoint(path), token); }
            catch { socket.Dispose(); throw; }
            // The second argument (true) makes the NetworkStream own the socket, so disposing the
            // stream also closes the socket.
            stream = new NetworkStream(socket, true);
            // Unlike the Windows path, this discovery carries no installed or compatibility keys.
            discovery = new JsonObject { ["protocol"] = "native-owner-follower", ["transport"] = "unix-socket", ["socket"] = path };
        }
        return new NativeSyncClient(stream, null, null, discovery, thread, authorize, observerOnly);
    }

    private static JsonObject Installed(SafePipeHandle pipe)
    {
        // A failed process-id lookup and a null MainModule both raise the same
        // native_owner_process_unknown error.
        if (!GetNamedPipeServerProcessId(pipe, out var id)) throw new IOException("native_owner_process_unknown");
        using var process = Process.GetProcessById((int)id);
        var exe = process.MainModule?.FileName ?? throw new IOException("native_owner_process_unknown");
        var result = NativeAdapterCatalog.Baseline(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        var installed = new JsonObject
        {
            ["package_full_name"] = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(exe))),
            ["desktop_exe"] = exe, ["desktop_sha256"] = Hash(exe),
            ["desktop_asar_sha256"] = Hash(Path.Combine(Path.GetDirectoryName(exe)!, "resources", "app.asar"))
        };
        // The executable path is compared ignoring case, but both hashes are compared exactly.
        // Because Hash yields lowercase hex, catalog hashes in uppercase never match and leave the
        // decision to VerifiedUpgrade.
        var baseline = string.Equals(exe, JsonHelper.GetString(result, "desktop_exe"), StringComparison.OrdinalIgnoreCase)
            && JsonHelper.GetString(installed, "desktop_sha256") == JsonHelper.GetString(result, "desktop_sha256")
            && JsonHelper.GetString(installed, "desktop_asar_sha256") == JsonHelper.GetString(result, "desktop_asar_sha256");
        result["installed"] = installed;
        result["compatibility"] = new JsonObject { ["controls_allowed"] = baseline || NativeAdapterCatalog.VerifiedUpgrade(installed) };
        return result;
    }

    private static string Hash(string path)
    {
        using var file = File.OpenRead(path);
        // Streams the file through SHA-256 and returns 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(file));
    }

    /// <summary>
    /// Each import is called only on its own platform (getuid off Windows,
    /// GetNamedPipeServerProcessId on Windows), and P/Invoke binds on first call.
    /// </summary>
    [DllImport("libc")] private static extern uint getuid();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint id);
}

public static class NativeSyncCompatibility
{
    /// <summary>
    /// Returns nothing and leaves state unchanged; any mismatch throws ArgumentException. For
    /// example, {"id":thread,"turns":[],"currentPermissions":{},"threadRuntimeStatus":{}} passes.
    /// </summary>
    public static void RequireState(JsonObject state, string thread)
    {
        // history is null when turnHistory or its history member is missing or not an object. The
        // check below then rejects any turnHistory that is present.
        var history = (state["turnHistory"] as JsonObject)?["history"] as JsonObject;
        // The state passes only if all of these hold: id equals thread; turns is absent, null or
        // an array of objects; turns and turnHistory are not both absent; a present turnHistory
        // has an object entitiesByKey and an array of object islands whose entries are absent or
        // arrays; currentPermissions is an object whose sandboxPolicy is absent or an object;
        // threadRuntimeStatus is an object.
        if (JsonHelper.GetString(state, "id") != thread || state["turns"] is not (null or JsonArray) ||
            (state["turns"] as JsonArray)?.Any(t => t is not JsonObject) == true || state["turns"] is null && state["turnHistory"] is null ||
            state["turnHistory"] is not null && (history?["entitiesByKey"] is not JsonObject || history["islands"] is not JsonArray islands ||
                islands.Any(i => i is not JsonObject island || island["entries"] is not (null or JsonArray))) ||
            state["currentPermissions"] is not JsonObject permissions || permissions["sandboxPolicy"] is not (null or JsonObject) ||
            state["threadRuntimeStatus"] is not JsonObject)
            throw new ArgumentException("native_state_schema_incompatible");
        if (state["requests"] is not (null or JsonArray)) throw new ArgumentException("native_request_schema_incompatible");
        // Each request needs a non-empty method, an object params and an id that reads as a string
        // or an integer. For example, 7 and "7" pass, while 7.5 and true fail.
        foreach (var request in state["requests"] as JsonArray ?? [])
            if (request is not JsonObject item || JsonHelper.GetString(item, "method") == "" || item["params"] is not JsonObject ||
                item["id"] is not JsonValue id || !(id.TryGetValue<string>(out _) || id.TryGetValue<int>(out _) || id.TryGetValue<long>(out _)))
                throw new ArgumentException("native_request_schema_incompatible");
    }
}
