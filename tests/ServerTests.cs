using Xunit;

namespace ZalmeLix.Tymio.Bridge.Tests;

public sealed class ServerTests
{
    public ServerTests() => Bridge.Reset();

    [Fact]
    public async Task Status_answers_the_ready_json()
    {
        using var bridge = Bridge.Start();
        var status = (await Bridge.Status())!.Value;
        Assert.Equal("ready", status.GetProperty("type").GetString());
        Assert.Equal("ZalmeLix Tymio Bridge", status.GetProperty("app").GetString());
        Assert.Equal("3.5.0", status.GetProperty("version").GetString());
        Assert.False(status.GetProperty("fingerprint").GetBoolean());
        Assert.Equal(0, status.GetProperty("fingers").GetArrayLength());
    }

    [Fact]
    public void WebSocket_gets_ready_on_connect_and_a_pong_to_its_ping()
    {
        using var bridge = Bridge.Start();
        using var client = new Client();
        Assert.Equal("3.5.0", client.Next("ready").GetProperty("version").GetString());
        client.Ping();
        Bridge.Wait(() => client.Pongs == 1, "a pong");
    }
}
