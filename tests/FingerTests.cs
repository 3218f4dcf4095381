/*
 * Checks fingerprint recognition. Lines in `finger/templates` read "pattern SID factor", and
 * touching a pattern should produce a finger message for that account and finger. Recognised
 * fingers are remembered in `Bridge.Seen`, so the status lists them even after a restart without
 * templates. Unknown patterns and bad captures must produce `finger_unknown` and remember nothing.
 */
using System.Text.Json;
using Xunit;

namespace ZalmeLix.Tymio.Bridge.Tests;

public sealed class FingerTests
{
    /// <summary>
    /// A SID that belongs to no local account; the bridge reports its raw SID as the account.
    /// </summary>
    private const string Stranger = "S-1-5-21-1-2-3-1001";

    public FingerTests() => Bridge.Reset();

    /// <summary>
    /// Entries in the status and `fingers` arrays use "Key" with a capital K, while a finger
    /// message uses "key".
    /// </summary>
    private static string[] Keys(JsonElement fingers) => [.. fingers.EnumerateArray().Select(f => f.GetProperty("Key").GetString()!)];

    [Fact]
    public async Task Enrolled_finger_is_recognised_remembered_and_listed()
    {
        Bridge.Write("finger/templates", $"duim {Bridge.WineSid} 1\nwijs {Stranger} 2\n");
        using (var bridge = Bridge.Start())
        {
            var status = (await Bridge.Status())!.Value;
            Assert.True(status.GetProperty("fingerprint").GetBoolean());
            // Only local accounts are asked for their fingers, and the stranger's SID has none.
            Assert.Equal([$"{Bridge.WineSid}#1"], Keys(status.GetProperty("fingers")));
            using var client = new Client();
            Bridge.Touch("wijs");
            var finger = client.Next("finger");
            Assert.Equal($"{Stranger}#2", finger.GetProperty("key").GetString());
            Assert.Equal(Stranger, finger.GetProperty("sid").GetString());
            Assert.Equal(Stranger, finger.GetProperty("account").GetString());
            Assert.Equal(2, finger.GetProperty("factor").GetInt32());
            Assert.Equal("Rechterwijsvinger", finger.GetProperty("finger").GetString());
            // After recognition the bridge sends an updated list that now includes the stranger's
            // finger.
            Assert.Contains($"{Stranger}#2", Keys(client.Next("fingers", m => m.GetProperty("fingers").GetArrayLength() == 2).GetProperty("fingers")));
            Assert.Contains($"{Stranger}#2", File.ReadAllText(Bridge.Seen));
            Bridge.Touch("duim");
            // Filtering by factor 1 skips any earlier finger message still buffered.
            finger = client.Next("finger", m => m.GetProperty("factor").GetInt32() == 1);
            Assert.EndsWith("\\" + Environment.UserName, finger.GetProperty("account").GetString(), StringComparison.OrdinalIgnoreCase);
            Assert.Equal("Rechterduim", finger.GetProperty("finger").GetString());
        }
        // With the templates gone, the restarted bridge can list both fingers only from `Seen`,
        // since both were touched above.
        File.Delete(Path.Combine(Bridge.Stubs, "finger", "templates"));
        using (var bridge = Bridge.Start())
            Assert.Equal([$"{Bridge.WineSid}#1", $"{Stranger}#2"], Keys((await Bridge.Status())!.Value.GetProperty("fingers")).Order());
    }

    [Fact]
    public void Unknown_finger_and_bad_capture_are_reported_unknown()
    {
        Bridge.Write("finger/templates", $"duim {Bridge.WineSid} 1\n");
        using var bridge = Bridge.Start();
        using var client = new Client();
        Bridge.Touch("pink");
        client.Next("finger_unknown");
        // An empty pattern stands for a failed capture.
        Bridge.Touch("");
        client.Next("finger_unknown");
        Assert.Null(client.Take("finger"));
        Assert.False(File.Exists(Bridge.Seen));
    }

    [Fact]
    public async Task Without_sensor_the_bridge_keeps_serving_and_finds_one_attached_later()
    {
        using var bridge = Bridge.Start();
        using var client = new Client();
        // Without a finger folder, `ready` reports no fingerprint support, yet the HTTP status
        // still answers.
        Assert.False(client.Next("ready").GetProperty("fingerprint").GetBoolean());
        Assert.Equal("Geen vingerafdruklezer gevonden", client.Next("finger_status").GetProperty("status").GetString());
        Assert.NotNull(await Bridge.Status());
        Directory.CreateDirectory(Path.Combine(Bridge.Stubs, "finger"));
        // Creating the folder while the bridge runs should lead to a `finger_status` with
        // `supported` true.
        var status = client.Next("finger_status", m => m.GetProperty("supported").GetBoolean());
        Assert.Equal("Klaar — scant ook op de achtergrond", status.GetProperty("status").GetString());
    }
}
