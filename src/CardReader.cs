/*
 * Polls every PC/SC reader on a background task about every 450 ms and raises CardDetected with
 * the card's UID as hex when a reader shows a new card. Poll opens a smart-card context, lists
 * readers, reads each one, and keeps the last UID per reader in _presentCards so a card resting on
 * a reader is reported once; removal or a different card resets that. Any error other than
 * cancellation is logged and reported through StatusChanged, the context is released, and the
 * outer loop retries after three seconds.
 */
#nullable enable
using System.Runtime.InteropServices;
using System.Threading;

namespace ZalmeLix.Tymio.Bridge;

/// <summary>
/// Pollt alle PC/SC-kaartlezers zonder de SCardMonitor-API.
/// </summary>
sealed class CardReader : IDisposable
{
    /// <summary>
    /// Reader name to last reported UID; touched only by Poll.
    /// </summary>
    private readonly Dictionary<string, string> _presentCards = new();
    private CancellationTokenSource? _cancellation;
    internal event Action<string>? StatusChanged;
    internal event Action<string>? CardDetected;

    internal void Start()
    {
        _cancellation = new CancellationTokenSource();
        _ = Task.Run(() => Poll(_cancellation.Token));
    }

    private async Task Poll(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var context = IntPtr.Zero;
            try
            {
                var established = Native.SCardEstablishContext(0, IntPtr.Zero, IntPtr.Zero, out context);
                if (established != 0) throw new InvalidOperationException($"Windows Smart Card-service niet bereikbaar (code {established}).");
                StatusChanged?.Invoke("Wachten op kaartlezer…");
                while (!token.IsCancellationRequested)
                {
                    var readers = GetReaders(context);
                    StatusChanged?.Invoke(readers.Count == 0 ? "Geen kaartlezer gevonden" : string.Join(", ", readers));
                    foreach (var reader in readers)
                    {
                        var uid = ReadUid(context, reader);
                        if (!string.IsNullOrEmpty(uid))
                        {
                            // Raises only on change, e.g. 04A1B2 stays silent on later polls until
                            // it is taken away or replaced.
                            if (!_presentCards.TryGetValue(reader, out var last) || last != uid)
                            {
                                _presentCards[reader] = uid; Program.Log("Kaart gelezen via " + reader + ": " + uid); CardDetected?.Invoke(uid);
                            }
                        }
                        else
                        {
                            _presentCards.Remove(reader);
                        }
                    }
                    // Drops entries for readers that vanished from the list.
                    foreach (var removed in _presentCards.Keys.Except(readers).ToArray()) _presentCards.Remove(removed);
                    await Task.Delay(450, token);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception error)
            {
                Program.Log("Kaartlezerfout: " + error.Message);
                StatusChanged?.Invoke(error.Message);
                // ContinueWith swallows the cancellation so this delay never throws; the while
                // condition then ends the loop.
                await Task.Delay(3000, token).ContinueWith(_ => { }, TaskScheduler.Default);
            }
            finally
            {
                if (context != IntPtr.Zero) Native.SCardReleaseContext(context);
            }
        }
    }

    private static List<string> GetReaders(IntPtr context)
    {
        var length = 0;
        // The first call only asks for the buffer size; a length of 1 or less holds no reader
        // name.
        if (Native.SCardListReaders(context, null, null, ref length) != 0 || length <= 1) return new List<string>();
        var buffer = new byte[length];
        if (Native.SCardListReaders(context, null, buffer, ref length) != 0) return new List<string>();
        // The result is a multi-string: names separated by NUL with an extra trailing NUL, which
        // RemoveEmptyEntries discards.
        return System.Text.Encoding.Default.GetString(buffer, 0, length).Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    private static string? ReadUid(IntPtr context, string reader)
    {
        // Share mode 2 is shared access and protocols 3 allow T=0 or T=1; any failed connect, such
        // as an empty reader, returns null.
        if (Native.SCardConnect(context, reader, 2, 3, out var card, out var protocol) != 0) return null;
        try
        {
            var pci = new Native.IoRequest { Protocol = protocol, Length = (uint)Marshal.SizeOf<Native.IoRequest>() };
            // The PC/SC GET DATA command for the card identifier, with Le 0 asking for the full
            // length.
            var command = new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
            var response = new byte[258];
            var responseLength = response.Length;
            // Success needs status word 90 00 in the last two bytes, which are stripped: response
            // 04 A1 B2 90 00 yields "04A1B2".
            if (Native.SCardTransmit(card, ref pci, command, command.Length, IntPtr.Zero, response, ref responseLength) != 0 || responseLength <= 2 || response[responseLength - 2] != 0x90 || response[responseLength - 1] != 0x00) return null;
            return Convert.ToHexString(response.AsSpan(0, responseLength - 2));
        }
        finally { Native.SCardDisconnect(card, 0); }
    }

    private static class Native
    {
        [DllImport("winscard.dll")]
        internal static extern int SCardEstablishContext(uint scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);
        [DllImport("winscard.dll")]
        internal static extern int SCardReleaseContext(IntPtr context);
        [DllImport("winscard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
        internal static extern int SCardListReaders(IntPtr context, byte[]? groups, byte[]? readers, ref int length);
        [DllImport("winscard.dll", EntryPoint = "SCardConnectA", CharSet = CharSet.Ansi)]
        internal static extern int SCardConnect(IntPtr context, string reader, uint shareMode, uint preferredProtocols, out IntPtr card, out uint activeProtocol);
        [DllImport("winscard.dll")]
        internal static extern int SCardDisconnect(IntPtr card, uint disposition);
        [DllImport("winscard.dll")]
        internal static extern int SCardTransmit(IntPtr card, ref IoRequest sendPci, byte[] sendBuffer, int sendLength, IntPtr receivePci, byte[] receiveBuffer, ref int receiveLength);
        internal struct IoRequest { internal uint Protocol; internal uint Length; }
    }
    public void Dispose() { _cancellation?.Cancel(); _cancellation?.Dispose(); }
}
