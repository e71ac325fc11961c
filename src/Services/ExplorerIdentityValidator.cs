using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TeldaDor.Companion.Models;

namespace TeldaDor.Companion.Services;

/// <summary>
/// Checks that an executable is TeldaDor Explorer and that a process runs that executable.
/// </summary>
public sealed class ExplorerIdentityValidator
{
    private const string ExplorerName = "TeldaDor";

    /// <summary>
    /// Valid only for an existing file whose version information names TeldaDor as product or
    /// internal name.
    /// </summary>
    public ExplorerIdentityResult Validate(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return new ExplorerIdentityResult(false, "未提供 Explorer 路径。");
        }

        if (!File.Exists(path))
        {
            return new ExplorerIdentityResult(false, $"文件不存在：{path}");
        }

        var info = FileVersionInfo.GetVersionInfo(path);
        if (!NamesExplorer(info.ProductName) && !NamesExplorer(info.InternalName))
        {
            return new ExplorerIdentityResult(
                false,
                $"文件版本信息不是 TeldaDor（产品名：{info.ProductName ?? "-"}），已拒绝使用。",
                ProductName: info.ProductName,
                InternalName: info.InternalName);
        }

        var version = string.IsNullOrWhiteSpace(info.ProductVersion) ? info.FileVersion : info.ProductVersion;
        return new ExplorerIdentityResult(
            true,
            $"已验证 TeldaDor 身份，版本 {version ?? "未知"}。",
            string.IsNullOrWhiteSpace(version) ? null : version,
            ReadSignerSubject(path),
            info.ProductName,
            info.InternalName);
    }

    /// <summary>
    /// False when the main module cannot be read, for example after the process exits or across
    /// a privilege boundary.
    /// </summary>
    public bool ProcessMatchesPath(Process process, string path)
    {
        try
        {
            var modulePath = process.MainModule?.FileName;
            return modulePath != null &&
                string.Equals(Path.GetFullPath(modulePath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            return false;
        }
    }

    private static bool NamesExplorer(string? name)
    {
        return string.Equals(name?.Trim(), ExplorerName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Informational only: an unsigned file, or one whose signature cannot be read here, gives null.
    /// </summary>
    private static string? ReadSignerSubject(string path)
    {
        try
        {
#pragma warning disable SYSLIB0057
            return X509Certificate.CreateFromSignedFile(path).Subject;
#pragma warning restore SYSLIB0057
        }
        catch (Exception exception) when (exception is CryptographicException or PlatformNotSupportedException)
        {
            return null;
        }
    }
}
