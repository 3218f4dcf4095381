/*
 * Runs the bridge in one of three modes, chosen by the first argument. With `--background` it runs
 * `BackgroundHost` until it ends. With `--enroll <1-10>` it registers one finger through
 * `FingerReader`, printing its prompts. The remaining switches create, remove, start or stop the
 * scheduled background task, and `Outcome` turns each result into a message and exit code. Any
 * other input prints the version, task presence, elevation, enrolled fingers and usage. `Log` is
 * the shared sink that writes each line to the console and to bridge.log under `RuntimeDirectory`.
 */
#nullable enable

namespace ZalmeLix.Tymio.Bridge;

/// <summary>
/// Start: --background voor de geplande taak, anders registratie en beheer van de achtergrondtaak.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Serialises `Log` calls from different threads, so a line's console write and file append
    /// stay together.
    /// </summary>
    private static readonly object LogLock = new();
    /// <summary>
    /// True when "--background" appears anywhere in the arguments, not only first: "--enroll 2
    /// --background" sets it, yet still takes the enroll branch.
    /// </summary>
    internal static bool IsBackgroundProcess { get; private set; }
    /// <summary>
    /// Computed once, when the type initialises. `CreateDirectory` returns the folder whether or
    /// not it already exists. The tests place fingers-seen.json and allowed-origins.txt in this
    /// same folder.
    /// </summary>
    internal static string RuntimeDirectory { get; } = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalmeLix", "Tymio Bridge")).FullName;
    /// <summary>
    /// Falls back to an empty string when the runtime cannot report the executable path.
    /// </summary>
    internal static string InstalledExe => Environment.ProcessPath ?? "";

    internal static void Log(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}";
        // Any failure while writing is swallowed, such as an unwritable log file or a closed
        // console, so logging never throws into its caller.
        try { lock (LogLock) { Console.WriteLine(line); File.AppendAllText(Path.Combine(RuntimeDirectory, "bridge.log"), line + Environment.NewLine); } }
        catch { }
    }

    private static int Main(string[] args)
    {
        IsBackgroundProcess = args.Contains("--background");
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        // Only the first argument selects a command. An unknown first argument falls through to
        // the status listing and exits with 1.
        switch (args.FirstOrDefault())
        {
            case "--background":
                using (var host = new BackgroundHost()) host.Run();
                return 0;
            // The guard accepts finger numbers 1 to 10 only. "--enroll 0", "--enroll 11",
            // "--enroll x" or a bare "--enroll" skip this case and end in the listing with exit
            // code 1.
            case "--enroll" when args.Length > 1 && byte.TryParse(args[1], out var sub) && sub is >= 1 and <= 10:
                using (var reader = new FingerReader())
                    try
                    {
                        // Blocks on the async enrolment and passes `Console.WriteLine` as the
                        // progress callback. Any exception, such as a missing sensor or a failed
                        // save, prints its message in the catch and returns 1.
                        var finger = reader.EnrollAsync(sub, Console.WriteLine).GetAwaiter().GetResult();
                        Console.WriteLine($"Geregistreerd: {finger.Finger} van {finger.Account}.");
                        return 0;
                    }
                    catch (Exception error) { Console.WriteLine(error.Message); return 1; }
            case "--enable-background": return Outcome(FingerReader.EnableBackgroundMode(), "Achtergrondtaak aangemaakt.", "Achtergrondtaak aanmaken mislukt.");
            // `DisableBackgroundMode` reports nothing, so success is judged by checking afterwards
            // that the task is gone.
            case "--disable-background": FingerReader.DisableBackgroundMode(); return Outcome(!FingerReader.BackgroundTaskExists(), "Achtergrondtaak verwijderd.", "Achtergrondtaak verwijderen mislukt.");
            case "--start-background": return Outcome(FingerReader.StartBackgroundTask(), "Achtergrondtaak gestart.", "Achtergrondtaak starten mislukt.");
            case "--stop-background": return Outcome(FingerReader.StopBackgroundTask(), "Achtergrondtaak gestopt.", "Achtergrondtaak stoppen mislukt.");
        }
        Console.WriteLine("ZalmeLix Tymio Bridge 3.5.0");
        Console.WriteLine("Achtergrondtaak: " + (FingerReader.BackgroundTaskExists() ? "aanwezig" : "niet aanwezig"));
        Console.WriteLine("Beheerdersrechten: " + (FingerReader.IsElevated ? "ja" : "nee"));
        Console.WriteLine("Geregistreerde vingers:");
        using (var reader = new FingerReader())
            foreach (var finger in reader.Fingers()) Console.WriteLine($"  {finger.Account}: {finger.Finger}");
        Console.WriteLine("""
            Opdrachten:
              --background          bridge op localhost:8181 draaien
              --enroll <1-10>       vinger registreren (1 = rechterduim ... 10 = linkerpink)
              --enable-background   achtergrondtaak aanmaken
              --disable-background  achtergrondtaak verwijderen
              --start-background    achtergrondtaak starten
              --stop-background     achtergrondtaak stoppen
            """);
        // With no arguments the listing is the intended output and exits 0. Arguments that matched
        // no case exit 1 after the usage text.
        return args.Length == 0 ? 0 : 1;
    }

    /// <summary>
    /// Prints `done` and returns 0 when `ok`; otherwise prints `failed` and returns 1.
    /// </summary>
    private static int Outcome(bool ok, string done, string failed)
    {
        Console.WriteLine(ok ? done : failed);
        return ok ? 0 : 1;
    }
}
