/*
 * Wraps the Windows Biometric Framework (winbio.dll) to identify fingerprints on a background
 * thread, enroll new fingers and list enrolled fingers per local account. Start launches Loop,
 * which repeatedly opens a system-pool session, calls WinBioIdentify, raises Recognised or
 * Unknown, and closes the session again after any break. EnrollAsync sets _paused and cancels
 * Loop's session so the reader is free before it opens its own enrollment session. Recognised and
 * enrolled fingers are merged into _seen and persisted as JSON, and Fingers combines that list
 * with the enrollments it queries per account. Static helpers use schtasks.exe to manage a task
 * that runs the installed executable as SYSTEM with --background, in which mode Loop also acquires
 * biometric focus.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace ZalmeLix.Tymio.Bridge;

internal sealed class FingerReader : IDisposable
{
    /// <summary>
    /// Factor, pool and identity-type values passed to WinBio; IdSid also marks an identity buffer
    /// that holds a SID, which Loop checks at offset 0 and WriteSid writes there.
    /// </summary>
    private const uint Factor = 8u;
    private const uint SystemPool = 1u;
    private const uint IdSid = 3u;
    /// <summary>
    /// Size of every identity buffer allocated here; Zero clears exactly this many bytes.
    /// </summary>
    private const int WINBIO_IDENTITY_SIZE = 128;
    /// <summary>
    /// Compared directly against WinBio return codes; the failure codes are negative ints, while
    /// I_MORE_DATA is the positive code that WinBioEnrollCapture returns while it still needs more
    /// scans.
    /// </summary>
    private const int E_UNKNOWN_ID = -2146861053;
    private const int E_CANCELED = -2146861052;
    private const int E_NO_MATCH = -2146861051;
    private const int E_CAPTURE_ABORTED = -2146861050;
    private const int E_BAD_CAPTURE = -2146861048;
    private const int E_ACCESS = -2147024891;
    private const int I_MORE_DATA = 589825;

    /// <summary>Uitvoeren op de achtergrond als SYSTEM, zodat scannen werkt ook als er niemand ingelogd is.</summary>
    internal const string TaskName = "ZalmeLix Tymio Bridge (vingerafdrukservice)";
    /// <summary>
    /// Only ever deleted, by EnableBackgroundMode, once the current task has been created.
    /// </summary>
    private const string LegacyTaskName = "ZalmeLix Tymio Bridge (achtergrond)";

    [DllImport("winbio.dll")]
    private static extern int WinBioOpenSession(uint factor, uint pool, uint flags, nint units, nuint unitCount, nint database, out uint session);

    [DllImport("winbio.dll")]
    private static extern int WinBioIdentify(uint session, out uint unit, nint identity, out byte sub, out uint reject);

    [DllImport("winbio.dll")]
    private static extern int WinBioCancel(uint session);

    [DllImport("winbio.dll")]
    private static extern int WinBioCloseSession(uint session);

    [DllImport("winbio.dll")]
    private static extern int WinBioEnumBiometricUnits(uint factor, out nint schemas, out nuint count);

    [DllImport("winbio.dll")]
    private static extern int WinBioEnumEnrollments(uint session, uint unit, nint identity, out nint subs, out nuint count);

    [DllImport("winbio.dll")]
    private static extern int WinBioEnrollBegin(uint session, byte sub, uint unit);

    [DllImport("winbio.dll")]
    private static extern int WinBioEnrollCapture(uint session, out uint reject);

    [DllImport("winbio.dll")]
    private static extern int WinBioEnrollCommit(uint session, nint identity, out byte isNew);

    [DllImport("winbio.dll")]
    private static extern int WinBioEnrollDiscard(uint session);

    [DllImport("winbio.dll")]
    private static extern int WinBioFree(nint address);

    [DllImport("winbio.dll")]
    private static extern int WinBioAcquireFocus();

    [DllImport("winbio.dll")]
    private static extern int WinBioReleaseFocus();

    /// <summary>
    /// Any exception while reading the current token is reported as not elevated.
    /// </summary>
    internal static bool IsElevated
    {
        get
        {
            try
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }

    /// <summary>True als het scanproces op de achtergrond draait (bezit van de biometrische focus).
    /// De afdruk wordt dan ook opgestuurd als dit venster niet actief is.</summary>
    internal bool Background { get; private set; }

    /// <summary>
    /// Runs a hidden process, waits up to 20 seconds and returns its exit code; with elevate,
    /// UseShellExecute must be true for the "runas" verb to show the elevation prompt. Callers wrap
    /// it in try/catch, so a start failure becomes false or is ignored.
    /// </summary>
    private static int Run(string file, string args, bool elevate = false)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = elevate, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        if (elevate) psi.Verb = "runas";
        using var p = Process.Start(psi)!;
        p.WaitForExit(20000);
        return p.ExitCode;
    }

    /// <summary>
    /// schtasks /Query exits with 0 only when the task exists; any other code or an exception gives
    /// false.
    /// </summary>
    internal static bool BackgroundTaskExists()
    {
        try { return Run("schtasks.exe", $"/Query /TN \"{TaskName}\"") == 0; }
        catch { return false; }
    }

    internal static bool StartBackgroundTask()
    {
        try { return Run("schtasks.exe", $"/Run /TN \"{TaskName}\"") == 0; }
        catch { return false; }
    }

    /// <summary>
    /// The exit code is ignored, so this returns true whenever schtasks could be started, even if
    /// the task was not running.
    /// </summary>
    internal static bool StopBackgroundTask()
    {
        try { Run("schtasks.exe", $"/End /TN \"{TaskName}\""); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Creates the task (/F overwrites an existing one) to run at system start as SYSTEM at the
    /// highest run level. With an executable at C:\Program Files\Bridge\app.exe the argument
    /// becomes /TR "\"C:\Program Files\Bridge\app.exe\" --background". The legacy task is deleted
    /// only after creation succeeded, and a failed deletion does not change the result.
    /// </summary>
    internal static bool EnableBackgroundMode()
    {
        // /TR met aanhalingstekens voorkomt dat de spatie in de padnaam het commando in stukken breekt.
        var args = $"/Create /F /TN \"{TaskName}\" /SC ONSTART /RU SYSTEM /RL HIGHEST /TR \"\\\"{Program.InstalledExe}\\\" --background\"";
        try
        {
            var ok = Run("schtasks.exe", args, elevate: true) == 0;
            if (ok)
                try { Run("schtasks.exe", $"/Delete /F /TN \"{LegacyTaskName}\"", elevate: true); } catch { }
            return ok;
        }
        catch (Exception ex) { Program.Log("Achtergrondmodus: " + ex.Message); return false; }
    }

    /// <summary>
    /// Stops the running task before deleting it; all errors are swallowed, so the caller learns
    /// nothing about the outcome.
    /// </summary>
    internal static void DisableBackgroundMode()
    {
        try
        {
            StopBackgroundTask();
            Run("schtasks.exe", $"/Delete /F /TN \"{TaskName}\"", elevate: true);
        }
        catch { }
    }

    /// <summary>
    /// Raised on the WinBio thread or on the thread-pool thread of EnrollAsync, never on the
    /// caller's thread.
    /// </summary>
    internal event Action<FingerInfo>? Recognised;
    internal event Action<string>? StatusChanged;
    internal event Action? Unknown;
    internal event Action? FingersChanged;

    /// <summary>
    /// Handle of Loop's currently open session, 0 when none; EnrollAsync and Dispose read it to
    /// cancel a blocking WinBioIdentify.
    /// </summary>
    private uint _session;
    /// <summary>
    /// Volatile because they are written from other threads and polled by Loop.
    /// </summary>
    private volatile bool _running;
    private volatile bool _paused;
    /// <summary>
    /// Guards _seen, which Loop, the enrollment thread and callers of Fingers all touch.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by "sid#sub" as built in Make.
    /// </summary>
    private readonly Dictionary<string, FingerInfo> _seen = LoadSeen();

    internal bool Available { get; private set; }

    private static string SeenPath => Path.Combine(Program.RuntimeDirectory, "fingers-seen.json");

    /// <summary>
    /// Sub-factors 1–5 are the right hand and 6–10 the left; any other value, including the 0 that
    /// ResolveSub returns on failure, gives "Onbekende vinger".
    /// </summary>
    internal static string FingerName(byte sub) => sub switch
    {
        1 => "Rechterduim", 2 => "Rechterwijsvinger", 3 => "Rechtermiddelvinger", 4 => "Rechterringvinger", 5 => "Rechterpink",
        6 => "Linkerduim", 7 => "Linkerwijsvinger", 8 => "Linkermiddelvinger", 9 => "Linkerringvinger", 10 => "Linkerpink",
        _ => "Onbekende vinger"
    };

    /// <summary>
    /// _running is set before the thread starts so Loop's first check passes; the thread is a
    /// background thread and does not keep the process alive.
    /// </summary>
    internal void Start()
    {
        _running = true;
        new Thread(Loop) { IsBackground = true, Name = "WinBio" }.Start();
    }

    /// <summary>
    /// The outer loop reopens a session after every error, cancellation or pause; the inner loop
    /// calls Identify repeatedly on one session.
    /// </summary>
    private void Loop()
    {
        while (_running)
        {
            while (_paused && _running) Thread.Sleep(200);

            // Als dit proces het scanproces is (achtergrondtaak), houden we de
            // biometrische focus: andere sessies kunnen die niet overnemen.
            if (Program.IsBackgroundProcess)
                try { WinBioAcquireFocus(); } catch { }

            // On failure the status distinguishes E_ACCESS from every other code, and the attempt
            // is repeated after 10 seconds.
            var hr = WinBioOpenSession(Factor, SystemPool, 0, IntPtr.Zero, UIntPtr.Zero, IntPtr.Zero, out var session);
            if (hr != 0)
            {
                Available = false;
                StatusChanged?.Invoke(hr == E_ACCESS ? "Geen toegang — zet 'Verbeterde aanmeldbeveiliging' uit in Windows" : "Geen vingerafdruklezer gevonden");
                Program.Log($"WinBioOpenSession 0x{hr:X8}");
                Thread.Sleep(10000);
                continue;
            }
            _session = session;
            Available = true;
            // Reset for each session; it becomes true only when a background process gets focus.
            Background = false;
            if (Program.IsBackgroundProcess)
            {
                var bhr = WinBioAcquireFocus();
                Background = bhr == 0;
                Program.Log($"WinBioAcquireFocus 0x{bhr:X8}");
            }
            StatusChanged?.Invoke(Background ? "Klaar — scant ook op de achtergrond" : "Klaar — scant alleen als dit venster actief is (zet achtergrondmodus aan)");

            // One buffer per session, zeroed before every Identify so a SID from an earlier scan
            // cannot be read back.
            var identity = Marshal.AllocHGlobal(WINBIO_IDENTITY_SIZE);
            try
            {
                while (_running && !_paused)
                {
                    Zero(identity);
                    hr = WinBioIdentify(session, out var unit, identity, out var sub, out _);
                    // A cancel from EnrollAsync or Dispose surfaces here, and the loop ends
                    // without reporting a result.
                    if (!_running || _paused) break;
                    if (hr == E_CANCELED) break;

                    // Only a SID-type identity counts as a match; success with any other identity
                    // type falls through to the Unknown branch.
                    if (hr == 0 && Marshal.ReadInt32(identity) == IdSid)
                    {
                        var sid = ReadSid(identity);
                        Program.Log($"Herkend: {sid} vinger-code {sub}");
                        // With sub 0 and an account that has only finger 2 enrolled, ResolveSub
                        // returns 2 and the name becomes "Rechterwijsvinger"; with two enrolled
                        // fingers it stays 0, "Onbekende vinger".
                        if (sub < 1 || sub > 10)
                            sub = ResolveSub(session, sid, sub);
                        var finger = Make(sid, sub);
                        Remember(finger);
                        Recognised?.Invoke(finger);
                        Thread.Sleep(1200);
                    }
                    else if (hr == 0 || hr == E_UNKNOWN_ID || hr == E_NO_MATCH || hr == E_BAD_CAPTURE)
                    {
                        Unknown?.Invoke();
                        Thread.Sleep(600);
                    }
                    else if (hr == E_ACCESS)
                    {
                        // In a background process, regaining focus retries Identify at once on the
                        // same session; otherwise the status is shown and Identify is retried
                        // after 1.5 seconds.
                        if (Program.IsBackgroundProcess && WinBioAcquireFocus() == 0) { Background = true; continue; }
                        StatusChanged?.Invoke("Achtergrondscanner wordt opnieuw verbonden…");
                        Thread.Sleep(1500);
                        continue;
                    }
                    else if (hr == E_CAPTURE_ABORTED)
                    {
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        // Any other code is logged and ends the inner loop, so the session is
                        // closed and reopened by the outer loop.
                        Program.Log($"WinBioIdentify 0x{hr:X8}");
                        break;
                    }
                }
            }
            finally
            {
                // _session is cleared before closing so EnrollAsync and Dispose do not cancel a
                // closed handle; focus is released only if it was acquired.
                Marshal.FreeHGlobal(identity);
                _session = 0;
                if (Background)
                    try { WinBioReleaseFocus(); } catch { }
                WinBioCloseSession(session);
            }
            // When paused, no delay here; the outer loop waits in its pause check instead.
            if (_running && !_paused) Thread.Sleep(1500);
        }
    }

    // De geïdentificeerde vinger wordt vaak zonder vinger-code teruggegeven;
    // dan zoeken we hem in de registraties van die account.
    private static byte ResolveSub(uint session, string sid, byte sub)
    {
        // Returns 0 when there is no unit, the enumeration fails or anything throws; only an
        // account with exactly one enrollment yields its sub-factor.
        var unit = FirstUnit();
        if (unit == null) return 0;
        var identity = Marshal.AllocHGlobal(WINBIO_IDENTITY_SIZE);
        try
        {
            WriteSid(identity, sid);
            if (WinBioEnumEnrollments(session, unit.Value, identity, out var subs, out var count) != 0) return 0;
            try { return count == 1 ? Marshal.ReadByte(subs, 0) : (byte)0; }
            finally { WinBioFree(subs); }
        }
        catch { return 0; }
        finally { Marshal.FreeHGlobal(identity); }
    }

    /// <summary>Alle geregistreerde vingers: ook buiten dit programma om geregistreerd bij Windows.</summary>
    internal List<FingerInfo> Fingers()
    {
        // Starts from a copy of _seen taken under the lock, then overlays live enrollments; both
        // use the same key, so a finger found in both appears once, with the enumerated entry
        // winning. Without a unit or a session only the remembered fingers are returned.
        var all = new Dictionary<string, FingerInfo>();
        lock (_lock) foreach (var f in _seen.Values) all[f.Key] = f;

        var unit = FirstUnit();
        if (unit == null || WinBioOpenSession(Factor, SystemPool, 0, IntPtr.Zero, UIntPtr.Zero, IntPtr.Zero, out var session) != 0)
            return Sorted(all);

        var identity = Marshal.AllocHGlobal(WINBIO_IDENTITY_SIZE);
        try
        {
            // Uses a separate session from Loop's; an account whose enumeration fails is skipped,
            // and sub-factors outside 1–10 are dropped.
            foreach (var (sid, _) in LocalAccounts())
            {
                WriteSid(identity, sid);
                if (WinBioEnumEnrollments(session, unit.Value, identity, out var subs, out var count) != 0) continue;
                for (var i = 0; i < (int)count; i++)
                {
                    var sub = Marshal.ReadByte(subs, i);
                    if (sub < 1 || sub > 10) continue;
                    var f = Make(sid, sub);
                    all[f.Key] = f;
                }
                WinBioFree(subs);
            }
        }
        catch (Exception ex) { Program.Log("Vingers opsommen: " + ex.Message); }
        finally { Marshal.FreeHGlobal(identity); WinBioCloseSession(session); }

        return Sorted(all);
    }

    /// <summary>
    /// Throws before pausing anything if no unit exists. Otherwise it pauses Loop and cancels its
    /// session, then waits 400 ms so Loop can close it. The finally block always clears _paused and
    /// raises FingersChanged, even when enrollment fails, so Loop resumes.
    /// </summary>
    internal Task<FingerInfo> EnrollAsync(byte sub, Action<string> progress)
    {
        return Task.Run(() =>
        {
            // De scanner heeft één sessie tegelijk: die van ons scanproces eerst vrijgeven,
            // anders ziet de app "De pc-scanner is in gebruik" terwijl er niets draait.
            var unit = FirstUnit() ?? throw new InvalidOperationException("Geen vingerafdruklezer gevonden.");
            _paused = true;
            if (_session != 0) try { WinBioCancel(_session); } catch { }
            Thread.Sleep(400);

            var identity = Marshal.AllocHGlobal(WINBIO_IDENTITY_SIZE);
            // Starts at 0 so the finally block closes only a session that was actually opened.
            var session = 0u;
            try
            {
                var hr = WinBioOpenSession(Factor, SystemPool, 0, IntPtr.Zero, UIntPtr.Zero, IntPtr.Zero, out session);
                if (hr != 0) throw new InvalidOperationException($"Lezer niet beschikbaar (0x{hr:X8}).");

                hr = WinBioEnrollBegin(session, sub, unit);
                if (hr != 0) throw new InvalidOperationException(hr == E_ACCESS
                        ? "Windows weigert registratie. Zet 'Verbeterde aanmeldbeveiliging' uit en houd dit venster op de voorgrond."
                        : $"Registratie kon niet starten (0x{hr:X8}).");

                // 0 ends capturing, I_MORE_DATA counts a scan, a bad capture retries without
                // counting, and any other code discards the enrollment and throws. After three
                // I_MORE_DATA results the prompt reads "Opnieuw leggen… (3 scans)".
                var scans = 0;
                for (; ; )
                {
                    progress(scans == 0 ? "Leg de vinger op de lezer…" : $"Opnieuw leggen… ({scans} scans)");
                    hr = WinBioEnrollCapture(session, out _);
                    if (hr == 0) break;
                    if (hr == I_MORE_DATA) { scans++; continue; }
                    if (hr == E_BAD_CAPTURE) { progress("Slechte scan — opnieuw"); continue; }
                    WinBioEnrollDiscard(session);
                    throw new InvalidOperationException($"Registratie mislukt (0x{hr:X8}).");
                }

                Zero(identity);
                // The commit fills the identity buffer with the enrolled account, which ReadSid
                // turns into the key.
                hr = WinBioEnrollCommit(session, identity, out _);
                if (hr != 0) throw new InvalidOperationException($"Opslaan mislukt (0x{hr:X8}). Deze vinger is mogelijk al geregistreerd.");

                var f = Make(ReadSid(identity), sub);
                Remember(f);
                Program.Log("Vinger geregistreerd: " + f.Account + " " + f.Finger);
                return f;
            }
            finally
            {
                Marshal.FreeHGlobal(identity);
                if (session != 0) WinBioCloseSession(session);
                _paused = false;
                FingersChanged?.Invoke();
            }
        });
    }

    /// <summary>
    /// The entry is always updated in memory, but the file is written and FingersChanged raised
    /// only for a new key; write errors are ignored, so memory can be ahead of the file.
    /// </summary>
    private void Remember(FingerInfo info)
    {
        var isNew = false;
        lock (_lock) { isNew = !_seen.ContainsKey(info.Key); _seen[info.Key] = info; }
        if (!isNew) return;
        try
        {
            lock (_lock) File.WriteAllText(SeenPath, JsonSerializer.Serialize(_seen.Values));
        }
        catch { }
        FingersChanged?.Invoke();
    }

    /// <summary>
    /// A missing or unreadable file, bad JSON, or duplicate keys that make ToDictionary throw all
    /// give an empty dictionary.
    /// </summary>
    private static Dictionary<string, FingerInfo> LoadSeen()
    {
        try
        {
            return (JsonSerializer.Deserialize<List<FingerInfo>>(File.ReadAllText(SeenPath)) ?? [])
                .ToDictionary(f => f.Key);
        }
        catch { return new(); }
    }

    /// <summary>
    /// Orders by Account, then by SubFactor within an account.
    /// </summary>
    private static List<FingerInfo> Sorted(Dictionary<string, FingerInfo> d) =>
        [.. d.Values.OrderBy(f => f.Account).ThenBy(f => f.SubFactor)];

    /// <summary>
    /// The key joins SID and sub-factor, for example "S-1-5-21-…#2", so one finger of one account
    /// maps to one entry.
    /// </summary>
    private static FingerInfo Make(string sid, byte sub) =>
        new($"{sid}#{sub}", sid, AccountName(sid), sub, FingerName(sub));

    private static void Zero(nint p)
    {
        for (var i = 0; i < WINBIO_IDENTITY_SIZE; i++) Marshal.WriteByte(p, i, 0);
    }

    /// <summary>
    /// Reads the SID length at offset 4 and the SID bytes from offset 8; the clamp keeps the copy
    /// within the buffer, since 8 + 68 = 76 is at most 128.
    /// </summary>
    private static string ReadSid(nint identity)
    {
        var size = Math.Clamp(Marshal.ReadInt32(identity, 4), 0, 68);
        var bytes = new byte[size];
        Marshal.Copy(identity + 8, bytes, 0, size);
        return new SecurityIdentifier(bytes, 0).Value;
    }

    /// <summary>
    /// Uses the same layout ReadSid reads; zeroing first leaves no bytes from a longer earlier SID
    /// behind.
    /// </summary>
    private static void WriteSid(nint identity, string sid)
    {
        Zero(identity);
        var id = new SecurityIdentifier(sid);
        var bytes = new byte[id.BinaryLength];
        id.GetBinaryForm(bytes, 0);
        Marshal.WriteInt32(identity, 0, (int)IdSid);
        Marshal.WriteInt32(identity, 4, bytes.Length);
        Marshal.Copy(bytes, 0, identity + 8, bytes.Length);
    }

    /// <summary>
    /// Returns the unit id read as the first int32 of the first schema entry; null when there are
    /// no units, the call fails or throws, and the array is always freed.
    /// </summary>
    private static uint? FirstUnit()
    {
        try
        {
            if (WinBioEnumBiometricUnits(Factor, out var schemas, out var count) != 0) return null;
            try { return count > 0 ? (uint)Marshal.ReadInt32(schemas) : null; }
            finally { WinBioFree(schemas); }
        }
        catch { return null; }
    }

    /// <summary>
    /// Falls back to the SID string when translation throws.
    /// </summary>
    internal static string AccountName(string sid)
    {
        try
        {
            return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
        }
        catch { return sid; }
    }

    /// <summary>
    /// Keeps only ProfileList subkeys with the S-1-5-21- or S-1-12-1- prefix; on error the failure
    /// is logged and the accounts found so far are returned.
    /// </summary>
    internal static List<(string Sid, string Name)> LocalAccounts()
    {
        var list = new List<(string, string)>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            foreach (var s in key?.GetSubKeyNames() ?? [])
                if (s.StartsWith("S-1-5-21-") || s.StartsWith("S-1-12-1-"))
                    list.Add((s, AccountName(s)));
        }
        catch (Exception ex) { Program.Log("Accounts lezen mislukt: " + ex.Message); }
        return list;
    }

    /// <summary>
    /// Clears _running and cancels the open session so a blocking Identify returns; Loop then
    /// closes the session in its finally block. It does not wait for the thread to end.
    /// </summary>
    public void Dispose()
    {
        _running = false;
        if (_session != 0) try { WinBioCancel(_session); } catch { }
    }
}
