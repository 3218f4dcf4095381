/*
 * Checks the bridge's server side. The HTTP status returns the ready JSON, and a WebSocket
 * receives ready on connect and a pong to its ping. When allowed-origins.txt lists origins, HTTP
 * and WebSocket requests from any other origin are refused.
 */
using System.Net;
using System.Net.WebSockets;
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
        // After `Reset` there is no sensor folder and no templates, so there is no fingerprint
        // support and the finger list is empty.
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
        // Exactly one pong is expected for the one ping.
        Bridge.Wait(() => client.Pongs == 1, "a pong");
    }

    [Fact]
    public async Task Only_a_listed_browser_origin_is_served()
    {
        // The runtime folder is created first because the bridge has not started yet; `Seen`'s
        // folder is that runtime folder.
        var runtime = Directory.CreateDirectory(Path.GetDirectoryName(Bridge.Seen)!).FullName;
        File.WriteAllText(Path.Combine(runtime, "allowed-origins.txt"), "https://app.example\n");
        using var bridge = Bridge.Start();
        using var http = new HttpClient();
        Task<HttpResponseMessage> Get(string origin) => http.SendAsync(new(HttpMethod.Get, "http://localhost:8181/") { Headers = { { "Origin", origin } } });
        Assert.Equal(HttpStatusCode.Forbidden, (await Get("https://other.example")).StatusCode);
        // An allowed origin is echoed exactly once in the CORS header.
        Assert.Equal("https://app.example", Assert.Single((await Get("https://app.example")).Headers.GetValues("Access-Control-Allow-Origin")));
        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Origin", "https://other.example");
        // The WebSocket upgrade from an unlisted origin must be refused, which makes
        // `ConnectAsync` throw.
        await Assert.ThrowsAsync<WebSocketException>(() => socket.ConnectAsync(new Uri("ws://localhost:8181/"), default));
    }
}
