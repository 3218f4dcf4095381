/*
 * Runs the command-line modes against the bridge under wine. Enrolment is fed scans from a
 * parallel task, and registering a duplicate must fail. The background-task commands are run
 * through creation, start, stop and removal, each observed through the task file and the status
 * port.
 */
using Xunit;

namespace ZalmeLix.Tymio.Bridge.Tests;

public sealed class CommandTests
{
    public CommandTests() => Bridge.Reset();

    /// <summary>Runs the command while the given patterns are laid on the sensor one after another.</summary>
    private static (int Code, string Output) Enroll(string finger, params string[] touches)
    {
        // The touches run alongside the blocking command. Each `Touch` waits until its pattern is
        // taken, so the patterns arrive one scan at a time.
        var touching = Task.Run(() => { foreach (var pattern in touches) Bridge.Touch(pattern); });
        var result = Bridge.Run("--enroll", finger);
        // Waiting on the task surfaces any timeout raised inside `Touch`.
        touching.Wait();
        return result;
    }

    [Fact]
    public void Enroll_registers_a_finger_and_refuses_one_already_enrolled()
    {
        // Without a finger folder there is no sensor, and the exception message becomes the output
        // with exit code 1.
        Assert.Equal((1, "Geen vingerafdruklezer gevonden."), Bridge.Run("--enroll", "2"));
        Directory.CreateDirectory(Path.Combine(Bridge.Stubs, "finger"));
        // The mismatched "duim" among the "wijs" scans is expected to produce a bad-scan line, and
        // the enrolment still succeeds.
        var (code, output) = Enroll("2", "wijs", "duim", "wijs", "wijs");
        Assert.Equal(0, code);
        Assert.Contains("Slechte scan — opnieuw", output);
        Assert.Contains("Geregistreerd: Rechterwijsvinger", output);
        Assert.Contains(": Rechterwijsvinger", Bridge.Run().Output);
        using (var bridge = Bridge.Start())
        {
            using var client = new Client();
            Bridge.Touch("wijs");
            var finger = client.Next("finger");
            // Finger 2 is the right index finger, so its key is the local SID with "#2".
            Assert.Equal($"{Bridge.WineSid}#2", finger.GetProperty("key").GetString());
            Assert.Equal("Rechterwijsvinger", finger.GetProperty("finger").GetString());
        }
        (code, output) = Enroll("3", "wijs", "wijs", "wijs");
        Assert.Equal(1, code);
        Assert.Matches(@"Opslaan mislukt \(0x[0-9A-F]{8}\)\. Deze vinger is mogelijk al geregistreerd\.", output);
    }

    [Fact]
    public void Background_task_is_created_started_stopped_and_removed()
    {
        Assert.Contains("Achtergrondtaak: niet aanwezig", Bridge.Run().Output);
        Assert.Equal(0, Bridge.Run("--enable-background").Code);
        Assert.Contains("Achtergrondtaak: aanwezig", Bridge.Run().Output);
        var task = Path.Combine(Bridge.Stubs, "tasks", "ZalmeLix Tymio Bridge (vingerafdrukservice)");
        // The task file's first line must end with the quoted exe path followed by --background.
        Assert.EndsWith("ZalmeLix.Tymio.Bridge.exe\" --background", File.ReadLines(task).First());
        try
        {
            Assert.Equal(0, Bridge.Run("--start-background").Code);
            Bridge.Wait(() => Bridge.Status().Result is not null, "the task's bridge answers");
            Assert.Equal(0, Bridge.Run("--stop-background").Code);
            Bridge.Wait(() => Bridge.Status().Result is null, "the task's bridge is ended");
        }
        finally { Assert.Equal(0, Bridge.Run("--disable-background").Code); }
        Assert.False(File.Exists(task));
        Assert.Contains("Achtergrondtaak: niet aanwezig", Bridge.Run().Output);
        // Once the task is removed, starting it must fail with exit code 1.
        Assert.Equal((1, "Achtergrondtaak starten mislukt."), Bridge.Run("--start-background"));
    }
}
