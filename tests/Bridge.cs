/*
 * Provides the test harness: `Bridge` runs the published exe under wine, using the WINEPREFIX and
 * BRIDGE_EXE environment variables. It drives the bridge's devices and tasks through files under
 * drive_c/stubs and polls its HTTP status on localhost:8181. `Client` speaks WebSocket by hand
 * over a raw TCP socket and buffers every JSON message for tests to take by type. A test typically
 * calls `Reset` in its constructor, then `Start`, opens a `Client`, changes files with `Write` or
 * `Touch`, and awaits messages with `Next`. Parallel tests are disabled because every test shares
 * port 8181 and the stubs folder, and `Reset` kills every bridge process.
 */
using System.Diagnostics;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalmeLix.Tymio.Bridge.Tests;

/// <summary>
/// The published bridge under Wine, started as bridge.sh starts it (which sets WINEPREFIX and
/// BRIDGE_EXE), and the stand-ins' files under C:\stubs\ of the prefix.
/// </summary>
internal sealed class Bridge : IDisposable
{
    /// <summary>
    /// The SID the tests expect for the local account under wine. Finger keys are built as
    /// "SID#factor", e.g. "S-1-5-21-0-0-0-1000#2".
    /// </summary>
    internal const string WineSid = "S-1-5-21-0-0-0-1000";
    /// <summary>
    /// If WINEPREFIX is unset, `Path.Combine` receives null and throws as the class initialises.
    /// </summary>
    private static readonly string Drive = Path.Combine(Environment.GetEnvironmentVariable("WINEPREFIX")!, "drive_c");
    internal static readonly string Stubs = Path.Combine(Drive, "stubs");
    /// <summary>
    /// The file where the bridge remembers recognised fingers, inside its runtime folder under
    /// ProgramData.
    /// </summary>
    internal static readonly string Seen = Path.Combine(Drive, "ProgramData", "ZalmeLix", "Tymio Bridge", "fingers-seen.json");
    /// <summary>
    /// The 5-second timeout bounds each individual status poll.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly Process _process;

    /// <summary>
    /// Only launches the process; `Start` is the method that waits until it answers.
    /// </summary>
    private Bridge() => _process = Wine("--background");

    /// <summary>No bridge running, no devices, no tasks and no remembered fingers.</summary>
    internal static void Reset()
    {
        // `pkill -f` matches the full command line, so it also ends bridges started by the
        // scheduled task. It waits for pkill before the files are deleted.
        using (var kill = Process.Start("pkill", "-f ZalmeLix.Tymio.Bridge.exe")) kill.WaitForExit();
        if (Directory.Exists(Stubs)) Directory.Delete(Stubs, true);
        if (File.Exists(Seen)) File.Delete(Seen);
        // `Status` returns null only when the HTTP request fails, so this waits until nothing
        // answers on the port.
        Wait(() => Status().Result is null, "port 8181 free");
    }

    internal static Bridge Start()
    {
        var bridge = new Bridge();
        Wait(() => Status().Result is not null, "the bridge answers on 8181");
        return bridge;
    }

    internal static (int Code, string Output) Run(params string[] args)
    {
        using var process = Wine(args);
        // Stdout is read asynchronously before `WaitForExit`, so a full pipe buffer cannot stall
        // the child process while the test waits for it.
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(60000), "the command ends");
        return (process.ExitCode, output.Result.Trim());
    }

    private static Process Wine(params string[] args)
    {
        // Only stdout is redirected; wine's stderr passes through to the test output.
        var start = new ProcessStartInfo("wine") { RedirectStandardOutput = true };
        // `ArgumentList` quotes each argument separately, so paths and arguments with spaces reach
        // the exe intact.
        start.ArgumentList.Add(Environment.GetEnvironmentVariable("BRIDGE_EXE")!);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        return Process.Start(start)!;
    }

    internal static async Task<JsonElement?> Status()
    {
        // Returns the parsed JSON root, or null when the connection fails, e.g. when the port is
        // closed.
        try { return JsonDocument.Parse(await Http.GetStringAsync("http://localhost:8181/")).RootElement; }
        catch (HttpRequestException) { return null; }
    }

    /// <summary>Writes a stand-in file in one move, so that no stand-in reads it half written.</summary>
    internal static void Write(string path, string text)
    {
        // Every write goes through one fixed temporary file in `Stubs` and is then renamed over
        // the target in a single move.
        var temporary = Path.Combine(Stubs, "writing");
        // Creates `Stubs` and any subfolder the path names, e.g. "readers" for "readers/Lezer A".
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Stubs, path))!);
        File.WriteAllText(temporary, text);
        File.Move(temporary, Path.Combine(Stubs, path), true);
    }

    /// <summary>Lays a finger on the sensor and waits until the stand-in has taken it.</summary>
    internal static void Touch(string pattern)
    {
        Write(@"finger/touch", pattern);
        // The touch file's disappearance is the sign that the bridge took the pattern. An empty
        // pattern, as `Touch("")`, is how tests simulate a bad capture.
        Wait(() => !File.Exists(Path.Combine(Stubs, "finger", "touch")), "the touch is read");
    }

    internal static void Wait(Func<bool> done, string what, int seconds = 60)
    {
        // Polls every 200 ms and checks `done` before the deadline, so a condition that is already
        // true returns at once. The assertion fails after `seconds`, which is 60 by default and 30
        // from `Client.Next`.
        for (var end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(200))
            Assert.True(DateTime.Now < end, "timed out waiting until " + what);
    }

    public void Dispose()
    {
        // `Kill(true)` ends the whole process tree that wine started, and `WaitForExit` makes sure
        // it is gone before the next test.
        _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

/// <summary>A browser's WebSocket to the bridge; it keeps every message until a test takes it.</summary>
internal sealed class Client : IDisposable
{
    /// <summary>
    /// Connects in the field initialiser, before the constructor body runs, so construction throws
    /// if nothing listens on 8181.
    /// </summary>
    private readonly TcpClient _tcp = new("localhost", 8181);
    private readonly NetworkStream _stream;
    /// <summary>
    /// Holds every non-pong frame, parsed as JSON, in arrival order. It is locked because `Receive`
    /// fills it from a pool thread.
    /// </summary>
    private readonly List<JsonElement> _messages = new();
    /// <summary>
    /// Counted with `Interlocked` because the receive thread increments it while tests read it.
    /// </summary>
    private int _pongs;

    internal Client()
    {
        _stream = _tcp.GetStream();
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        _stream.Write(Encoding.ASCII.GetBytes($"GET / HTTP/1.1\r\nHost: localhost:8181\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: {key}\r\nSec-WebSocket-Version: 13\r\n\r\n"));
        var header = "";
        while (!header.EndsWith("\r\n\r\n")) header += (char)_stream.ReadByte();
        Assert.StartsWith("HTTP/1.1 101 ", header);
        // The server must answer with the Base64 SHA-1 of the key plus the fixed WebSocket GUID,
        // as the handshake defines.
        Assert.Contains("Sec-WebSocket-Accept: " + Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"))), header);
        // The receive loop starts only after the handshake has been checked.
        _ = Task.Run(Receive);
    }

    internal int Pongs => _pongs;

    /// <summary>A ping without data, masked as a browser masks its frames.</summary>
    internal void Ping() => _stream.Write([0x89, 0x80, 1, 2, 3, 4]);

    private void Receive()
    {
        try
        {
            while (true)
            {
                var head = Read(2);
                // The low 7 bits give the payload length. Server frames carry no mask key, so the
                // payload follows the length directly.
                var length = head[1] & 0x7F;
                // 126 means a 16-bit big-endian length follows, e.g. bytes 0x01 0x2C give 300.
                if (length == 126) length = BinaryPrimitives.ReadUInt16BigEndian(Read(2));
                var payload = Read(length);
                // Opcode 0xA is a pong and is only counted. Every other frame is parsed as a JSON
                // message.
                if ((head[0] & 0x0F) == 0xA) Interlocked.Increment(ref _pongs);
                else lock (_messages) _messages.Add(JsonDocument.Parse(payload).RootElement);
            }
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException) { }
    }

    private byte[] Read(int count)
    {
        var data = new byte[count];
        _stream.ReadExactly(data);
        return data;
    }

    /// <summary>Takes the first message of the type that matches, waiting for it.</summary>
    internal JsonElement Next(string type, Func<JsonElement, bool>? match = null)
    {
        JsonElement? found = null;
        Bridge.Wait(() => (found = Take(type, match)) is not null, "a " + type + " message", 30);
        return found!.Value;
    }

    internal JsonElement? Take(string type, Func<JsonElement, bool>? match = null)
    {
        lock (_messages)
        {
            // Without `match`, the first message of the given type is taken.
            var index = _messages.FindIndex(m => m.GetProperty("type").GetString() == type && (match?.Invoke(m) ?? true));
            if (index < 0) return null;
            var message = _messages[index];
            // Removing the message means each message is handed out once. Because `Take` does not
            // wait, tests use it to assert that a message is absent.
            _messages.RemoveAt(index);
            return message;
        }
    }

    /// <summary>
    /// Closing the TCP client also ends the receive loop.
    /// </summary>
    public void Dispose() => _tcp.Dispose();
}
