/*
 * Serves loopback clients: plain HTTP requests get a JSON status, while WebSocket requests are
 * upgraded and then receive JSON text frames pushed by Broadcast and BroadcastCard. AcceptLoop
 * hands each socket to Handle, which checks Origin against allowed-origins.txt, replies or
 * completes the handshake, registers the client, sends the ready payload, then only answers pings
 * and waits for close. A failed send drops that client, and WriteFrame serializes writes per
 * stream so concurrent frames don't interleave.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace ZalmeLix.Tymio.Bridge;

/// <summary>
/// Kale localhosthost (HTTP-status en WebSocket) voor de browserclient.
/// </summary>
internal sealed class BridgeServer : IDisposable
{
    /// <summary>
    /// One single-slot gate per stream, held weakly so it goes away with the stream; WriteFrame
    /// creates it on first use.
    /// </summary>
    private static readonly ConditionalWeakTable<NetworkStream, SemaphoreSlim> WriteGates = new();
    private static string OriginsFile => Path.Combine(Program.RuntimeDirectory, "allowed-origins.txt");
    private readonly ConcurrentDictionary<TcpClient, byte> _clients = new();
    private readonly int _port;
    private TcpListener? _listener;
    private CancellationTokenSource? _cancellation;

    internal event Action<int>? ClientCountChanged;
    internal Func<object>? ReadyPayload { get; set; }
    internal BridgeServer(int port) => _port = port;

    internal Task StartAsync()
    {
        _cancellation = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Loopback, _port);
        _listener.Start();
        // Not awaited: StartAsync returns once the listener is bound, while accepting runs in the
        // background.
        _ = AcceptLoop(_cancellation.Token);
        return Task.CompletedTask;
    }

    private async Task AcceptLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try { _ = Handle(await _listener!.AcceptTcpClientAsync(token), token); }
            catch (OperationCanceledException) { break; }
            catch (Exception error) { Program.Log("Verbindingsfout: " + error.Message); }
        }
    }

    private async Task Handle(TcpClient client, CancellationToken token)
    {
        try
        {
            using var stream = client.GetStream();
            var header = await ReadHeader(stream, token);
            var key = HeaderField(header, "Sec-WebSocket-Key");
            var origin = HeaderField(header, "Origin");
            if (origin is not null && !(File.Exists(OriginsFile) && File.ReadLines(OriginsFile).Any(line => string.Equals(line.Trim(), origin, StringComparison.OrdinalIgnoreCase))))
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), token);
                return;
            }
            if (key is null)
            {
                // No WebSocket key means a plain HTTP status request; the fallback object is used
                // only when no ReadyPayload is set.
                var json = JsonSerializer.Serialize(ReadyPayload?.Invoke() ?? new { app = "ZalmeLix Tymio Bridge", status = "running", clients = _clients.Count, version = "3.5.0", background = true });
                var body = Encoding.UTF8.GetBytes(json);
                var response = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\n{(origin is null ? "" : $"Access-Control-Allow-Origin: {origin}\r\n")}Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(response, token);
                await stream.WriteAsync(body, token);
                return;
            }
            // Per the WebSocket handshake, the accept value is Base64 of SHA-1 over the client key
            // concatenated with the fixed GUID.
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var headers = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            await stream.WriteAsync(headers, token);
            _clients.TryAdd(client, 0);
            ClientCountChanged?.Invoke(_clients.Count);
            await WriteFrame(stream, JsonSerializer.Serialize(ReadyPayload?.Invoke() ?? new { type = "ready" }), token);
            var buffer = new byte[2048];
            while (!token.IsCancellationRequested && client.Connected)
            {
                // Only the first byte of each read is inspected: opcode 0x8 is close, 0x9 is ping
                // and gets an empty pong (0xA); all other frames are ignored.
                if (await stream.ReadAsync(buffer, token) == 0) break;
                var opcode = buffer[0] & 0x0F;
                if (opcode == 0x8) break;
                if (opcode == 0x9) await WriteFrame(stream, "", token, 0xA);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { Program.Log("Browserverbinding gesloten: " + error.Message); }
        finally { _clients.TryRemove(client, out _); client.Dispose(); ClientCountChanged?.Invoke(_clients.Count); }
    }

    internal void Broadcast(object payload)
    {
        var json = JsonSerializer.Serialize(payload);
        foreach (var client in _clients.Keys) _ = Send(client, json);
    }
    internal void BroadcastCard(string uid)
    {
        var json = JsonSerializer.Serialize(new { type = "card_detected", uid });
        foreach (var client in _clients.Keys) _ = Send(client, json);
    }
    private async Task Send(TcpClient client, string json)
    {
        try { await WriteFrame(client.GetStream(), json, _cancellation?.Token ?? CancellationToken.None); }
        catch { _clients.TryRemove(client, out _); client.Dispose(); ClientCountChanged?.Invoke(_clients.Count); }
    }
    private static string? HeaderField(string header, string name) =>
        header.Split("\r\n").FirstOrDefault(line => line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))?.Split(':', 2)[1].Trim();
    private static async Task<string> ReadHeader(NetworkStream stream, CancellationToken token)
    {
        var data = new List<byte>();
        // Reads byte by byte until the blank line ending the headers, end of stream, or 16 KiB, so
        // no bytes past the header are consumed.
        while (data.Count < 16 * 1024)
        {
            var one = new byte[1];
            if (await stream.ReadAsync(one, token) == 0) break;
            data.Add(one[0]);
            if (data.Count >= 4 && data[^4] == 13 && data[^3] == 10 && data[^2] == 13 && data[^1] == 10) break;
        }
        return Encoding.ASCII.GetString(data.ToArray());
    }
    private static async Task WriteFrame(NetworkStream stream, string payload, CancellationToken token, byte opcode = 0x1)
{
    var data = Encoding.UTF8.GetBytes(payload);
    using var frame = new MemoryStream();
    frame.WriteByte((byte)(0x80 | opcode));
    // Length encoding: under 126 fits in the second byte; up to 65535 uses 126 plus two big-endian
    // bytes (300 gives 7E 01 2C); larger uses 127 plus eight bytes. Server frames carry no mask.
    if (data.Length < 126) frame.WriteByte((byte)data.Length);
    else if (data.Length < 65536) { frame.WriteByte(126); frame.WriteByte((byte)(data.Length >> 8)); frame.WriteByte((byte)data.Length); }
    else { frame.WriteByte(127); for (var i = 7; i >= 0; i--) frame.WriteByte((byte)((long)data.Length >> (8 * i))); }
    frame.Write(data);
    var gate = WriteGates.GetValue(stream, _ => new SemaphoreSlim(1, 1));
    await gate.WaitAsync(token);
    try { await stream.WriteAsync(frame.ToArray(), token); }
    finally { gate.Release(); }
}
    public void Dispose() { _cancellation?.Cancel(); _listener?.Stop(); foreach (var c in _clients.Keys) c.Dispose(); _cancellation?.Dispose(); }
}
