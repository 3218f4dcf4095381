/*
 * Checks card reporting through files under `Stubs/readers`. Each file is a reader, and its
 * content is the UID of the card lying on it; empty content means no card. xUnit builds a new
 * instance for each test, so every test starts from `Reset`.
 */
using Xunit;

namespace ZalmeLix.Tymio.Bridge.Tests;

public sealed class CardTests
{
    public CardTests() => Bridge.Reset();

    [Fact]
    public void Card_is_reported_once_while_it_lies_and_again_when_laid_again()
    {
        // Creating the readers folder before start lets the bridge find the service; the second
        // test shows the status when this folder is missing.
        Directory.CreateDirectory(Path.Combine(Bridge.Stubs, "readers"));
        using var bridge = Bridge.Start();
        using var client = new Client();
        client.Next("reader_status", m => m.GetProperty("status").GetString() == "Geen kaartlezer gevonden");
        Bridge.Write("readers/Lezer A", "");
        Bridge.Write("readers/Lezer B", "");
        // The status joins reader names with ", " in no fixed order, so the test sorts them before
        // comparing.
        var status = client.Next("reader_status", m => m.GetProperty("status").GetString()!.Contains(", ")).GetProperty("status").GetString();
        Assert.Equal(["Lezer A", "Lezer B"], status!.Split(", ").Order());
        // Lowercase hex with a trailing newline is expected back as trimmed uppercase.
        Bridge.Write("readers/Lezer A", "04a1b2c3\n");
        Assert.Equal("04A1B2C3", client.Next("card_detected").GetProperty("uid").GetString());
        // For two seconds the same card stays on the reader without a second report.
        Thread.Sleep(2000);
        Assert.Null(client.Take("card_detected"));
        Bridge.Write("readers/Lezer A", "");
        // Emptying the file lifts the card. The pause lets the bridge see the removal, so laying
        // the card again counts as new.
        Thread.Sleep(1500);
        Bridge.Write("readers/Lezer A", "04a1b2c3");
        Assert.Equal("04A1B2C3", client.Next("card_detected").GetProperty("uid").GetString());
        // A second reader reports on its own, here with an 8-byte UID.
        Bridge.Write("readers/Lezer B", "0102030405060708");
        Assert.Equal("0102030405060708", client.Next("card_detected").GetProperty("uid").GetString());
    }

    [Fact]
    public void Without_smart_card_service_status_tells_and_cards_are_read_once_it_runs()
    {
        // With no readers folder, the status names the unreachable service with a code. `Write`
        // later creates the folder, and cards are then read.
        using var bridge = Bridge.Start();
        using var client = new Client();
        Assert.StartsWith("Windows Smart Card-service niet bereikbaar (code ", client.Next("reader_status").GetProperty("status").GetString());
        Bridge.Write("readers/Lezer", "DEADBEEF");
        Assert.Equal("DEADBEEF", client.Next("card_detected").GetProperty("uid").GetString());
    }
}
