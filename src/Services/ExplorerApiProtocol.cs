using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeldaDor.Companion.Services;

/// <summary>
/// 伴随器发往 TeldaDor 的公开 API 请求协议。
/// </summary>
public static class ExplorerApiProtocol
{
    /// <summary>Explorer 的出口面板类型。</summary>
    public const int ExitPanelType = 9;
    /// <summary>Explorer 的 UI 面板唤出命令。</summary>
    public const string ShowUiPanelCommand = "EnterFunctionNavigationBar";

    /// <summary>
    /// 创建满足 Explorer 参数清洗约束的 ApiSetUIPanelVisible 请求。
    /// </summary>
    /// <param name="apiVersion">Explorer 版本。</param>
    /// <param name="left">拖动栏左缘在隐藏前的屏幕坐标。</param>
    /// <param name="top">拖动栏顶端屏幕坐标。</param>
    /// <param name="callbackIndex">Explorer 回调节点索引。</param>
    /// <param name="timestamp">请求时间戳；为空时使用当前 Unix 毫秒。</param>
    /// <returns>JSON 文本。</returns>
    public static string CreateShowExitPanelRequest(
        string apiVersion,
        int left,
        int top,
        int callbackIndex = 1,
        long? timestamp = null)
    {
        // A null or blank version throws before any request is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(apiVersion);
        // Property names become the JSON keys exactly as written, in declaration order; the
        // callback value repeats the command name.
        var command = new
        {
            cmd = ShowUiPanelCommand,
            type = ExitPanelType,
            args = new[] { Math.Max(0, left), Math.Max(0, top) },
            timestamp = timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            callback_index = callbackIndex,
            api_version = apiVersion,
            apply = true,
            callback = ShowUiPanelCommand
        };
        return JsonSerializer.Serialize(command);
    }
}

/// <summary>
/// API 可用性结论。
/// </summary>
/// <param name="IsReady">可以安全尝试发送命令。</param>
/// <param name="Message">用于状态显示。</param>
public sealed record ExplorerApiAvailability(bool IsReady, string Message);
