using System.Net.WebSockets;
using System.Text;

namespace TeldaDor.Companion.Services;

/// <summary>
/// Sends API requests to the Explorer running on this machine over its WebSocket port.
/// </summary>
public sealed class ExplorerApiClient
{
    private readonly int _port;

    public ExplorerApiClient(int port)
    {
        _port = port;
    }

    /// <summary>
    /// Ready only while the attached window still belongs to the matching Explorer process and its
    /// version is known.
    /// </summary>
    public ExplorerApiAvailability CheckAvailability(WindowAttachmentService attachmentService, string? apiVersion)
    {
        if (!attachmentService.IsAttached || attachmentService.Session is not { } session)
        {
            return new ExplorerApiAvailability(false, "尚未附着 Explorer，无法发送命令。");
        }

        if (!attachmentService.IsMatchingProcessRunning(session.ExecutablePath, session.ProcessId))
        {
            return new ExplorerApiAvailability(false, "附着的 Explorer 进程已经变化，无法发送命令。");
        }

        if (string.IsNullOrWhiteSpace(apiVersion))
        {
            return new ExplorerApiAvailability(false, "无法读取 Explorer 版本，无法发送命令。");
        }

        return new ExplorerApiAvailability(true, $"Explorer API 已就绪（端口 {_port}）。");
    }

    /// <summary>
    /// Sends the request as one text message and closes; a failure comes out as an exception.
    /// </summary>
    public async Task SendAsync(string request, CancellationToken cancellationToken = default)
    {
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{_port}/"), cancellationToken);
        await socket.SendAsync(Encoding.UTF8.GetBytes(request), WebSocketMessageType.Text, true, cancellationToken);
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken);
    }
}
