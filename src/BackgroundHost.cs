/*
 * Runs the bridge without UI: card and finger reader events become JSON broadcasts on a loopback
 * WebSocket server at port 8181, and Run blocks until process exit or Ctrl+C. Handlers and
 * ReadyPayload are wired before the server and readers start, so the first connections and events
 * already reach them.
 */
#nullable enable
using System.Threading;

namespace ZalmeLix.Tymio.Bridge;

/// <summary>
/// WebSocket broadcast, makkelijke kaartdetectie en vingerdetectie zonder zichtbare UI.
/// </summary>
sealed class BackgroundHost : IDisposable
{
    private readonly BridgeServer _server = new(8181);
    private readonly CardReader _cards = new();
    private readonly FingerReader _fingers = new();
    /// <summary>
    /// Signalled by process exit, Ctrl+C or Dispose; Run blocks on it.
    /// </summary>
    private readonly ManualResetEventSlim _stopped = new(false);
    /// <summary>
    /// Last snapshot from the finger reader, replaced wholesale by RefreshFingers and read by
    /// ReadyPayload for every new connection.
    /// </summary>
    private List<FingerInfo> _fingerList = new();

    internal void Run()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => _stopped.Set();
        // Cancelling the key event keeps the runtime from ending the process, so Run can return
        // normally.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; _stopped.Set(); };
        _server.ReadyPayload = ReadyPayload;
        _cards.StatusChanged += status => _server.Broadcast(new { type = "reader_status", status });
        _cards.CardDetected += _server.BroadcastCard;
        _fingers.StatusChanged += status => _server.Broadcast(new { type = "finger_status", status, supported = _fingers.Available });
        _fingers.Unknown += () => _server.Broadcast(new { type = "finger_unknown" });
        _fingers.Recognised += finger => _server.Broadcast(new { type = "finger", key = finger.Key, sid = finger.Sid, account = finger.Account, factor = finger.SubFactor, finger = finger.Finger });
        _fingers.FingersChanged += RefreshFingers;
        _server.StartAsync().GetAwaiter().GetResult();
        _cards.Start();
        _fingers.Start();
        // Fills the list once at startup and broadcasts it; until then ready payloads carry an
        // empty finger list.
        RefreshFingers();
        Program.Log("Achtergrondscanner 3.5 actief als LocalSystem op localhost:8181.");
        _stopped.Wait();
    }
    private object ReadyPayload() => new { type = "ready", app = "ZalmeLix Tymio Bridge", status = "running", version = "3.5.0", background = true, fingerprint = _fingers.Available, fingers = FingerPayload() };
    private object FingerPayload() => _fingerList.Select(f => new { f.Key, f.Sid, f.Account, factor = f.SubFactor, finger = f.Finger }).ToArray();
    private void RefreshFingers() { _fingerList = _fingers.Fingers(); _server.Broadcast(new { type = "fingers", fingers = FingerPayload() }); }
    public void Dispose() { _stopped.Set(); _fingers.Dispose(); _cards.Dispose(); _server.Dispose(); _stopped.Dispose(); }
}
