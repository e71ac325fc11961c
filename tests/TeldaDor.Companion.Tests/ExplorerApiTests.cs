using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using TeldaDor.Companion.Services;
using Xunit;

namespace TeldaDor.Companion.Tests;

public sealed class ExplorerApiTests
{
    [Fact]
    public void CreateShowExitPanelRequest_WritesTheKeysInOrderAndClampsNegativeCoordinates()
    {
        var request = ExplorerApiProtocol.CreateShowExitPanelRequest("7.1.0", -30, 120, timestamp: 1700000000000);

        Assert.Equal(
            "{\"cmd\":\"EnterFunctionNavigationBar\",\"type\":9,\"args\":[0,120],\"timestamp\":1700000000000," +
            "\"callback_index\":1,\"api_version\":\"7.1.0\",\"apply\":true,\"callback\":\"EnterFunctionNavigationBar\"}",
            request);
        Assert.Throws<ArgumentException>(() => ExplorerApiProtocol.CreateShowExitPanelRequest(" ", 0, 0));
    }

    [Fact]
    public void CheckAvailability_IsNotReadyWhileNothingIsAttached()
    {
        var availability = new ExplorerApiClient(4321).CheckAvailability(new WindowAttachmentService(new ExplorerIdentityValidator()), "7.1.0");

        Assert.False(availability.IsReady);
        Assert.False(string.IsNullOrWhiteSpace(availability.Message));
    }

    [Fact]
    public async Task SendAsync_DeliversTheRequestAsOneTextMessage()
    {
        var port = GetFreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var received = ReceiveOneMessageAsync(listener);
        var request = ExplorerApiProtocol.CreateShowExitPanelRequest("7.1.0", 10, 20);

        await new ExplorerApiClient(port).SendAsync(request);

        Assert.Equal((WebSocketMessageType.Text, request), await received.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task SendAsync_FailsWhereNothingListens()
    {
        await Assert.ThrowsAsync<WebSocketException>(() => new ExplorerApiClient(GetFreePort()).SendAsync("{}"));
    }

    private static async Task<(WebSocketMessageType, string)> ReceiveOneMessageAsync(HttpListener listener)
    {
        var context = await listener.GetContextAsync();
        using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        var buffer = new byte[8192];
        var message = await socket.ReceiveAsync(buffer, CancellationToken.None);
        var text = Encoding.UTF8.GetString(buffer, 0, message.Count);
        // Answers the client's close so that its CloseAsync completes.
        await socket.ReceiveAsync(buffer, CancellationToken.None);
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        return (message.EndOfMessage ? message.MessageType : WebSocketMessageType.Binary, text);
    }

    private static int GetFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
