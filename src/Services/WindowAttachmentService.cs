/*
 * Attaches to a top-level window of a running process whose executable matches a validated path,
 * restyles it into an overlapped frame, and then moves, resizes, maximizes, minimizes and raises
 * it on request, together with a registered toolbar window where one exists. TryAttachExisting
 * scans for the process and window, and AttachVerifiedWindow records the original style, extended
 * style, bounds and topmost flag in Session before changing anything. DetachAndRestore writes
 * those originals back and clears all shared state. Most public operations go through
 * RequireValidSession, which re-checks that the handle still exists and still belongs to the same
 * process and path. A drag is a three-call sequence: BeginAttachedWindowDrag captures sizes into a
 * DragMoveState, MoveAttachedWindowGroupTo moves both windows in one deferred batch, and
 * EndAttachedWindowDrag drops that state.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using TeldaDor.Companion.Interop;
using TeldaDor.Companion.Models;

namespace TeldaDor.Companion.Services;

/// <summary>
/// Holds no locks; every member reads and writes the instance fields below directly.
/// </summary>
public sealed class WindowAttachmentService
{
    /// <summary>
    /// Added to most SetWindowPos calls here, so those calls also show the window; the toolbar
    /// reset in UnregisterToolbarWindow and the deferred drag moves leave it out.
    /// </summary>
    private const uint SwpShowWindow = 0x0040;
    /// <summary>
    /// On attach the WsPopup bit is cleared and WsOverlappedWindow and WsVisible are set; the
    /// original style is kept in Session so DetachAndRestore can write it back.
    /// </summary>
    private const long WsPopup = 0x80000000L;
    private const long WsOverlappedWindow = 0x00CF0000L;
    private const long WsVisible = 0x10000000L;

    private readonly ExplorerIdentityValidator _identityValidator;
    /// <summary>
    /// The Process handed over by FindMatchingProcessWithAttachableWindow; owned here and disposed
    /// wherever Session is cleared.
    /// </summary>
    private Process? _attachedProcess;
    /// <summary>
    /// Bounds saved just before ToggleMaximizeAttachedWindow fills the work area; every other
    /// placement change nulls it, so a later restore falls back to Session.OriginalBounds.
    /// </summary>
    private WindowBounds? _restoreBoundsBeforeMaximize;
    /// <summary>
    /// Zero while no toolbar is registered; set by RegisterToolbarWindow and cleared by
    /// UnregisterToolbarWindow and DetachAndRestore.
    /// </summary>
    private nint _toolbarWindowHandle;
    /// <summary>
    /// Non-null only between BeginAttachedWindowDrag and the end of the drag; attaching,
    /// unregistering the toolbar, detaching, or a move that finds a window gone also clear it.
    /// </summary>
    private DragMoveState? _dragMoveState;

    public WindowAttachmentService(ExplorerIdentityValidator identityValidator)
    {
        _identityValidator = identityValidator;
    }

    public WindowSessionSnapshot? Session { get; private set; }

    /// <summary>
    /// Checks only that the handle still names a window, not who owns it; RequireValidSession
    /// performs the stronger ownership and path check.
    /// </summary>
    public bool IsAttached => Session != null && NativeMethods.IsWindow(Session.WindowHandle);

    public bool IsMinimized => IsAttached && Session != null && NativeMethods.IsIconic(Session.WindowHandle);

    /// <summary>
    /// Returns true at once when already attached, even if executablePath differs from the attached
    /// one; returns false when no matching process has an attachable window, and throws when path
    /// validation or the attach itself fails.
    /// </summary>
    public bool TryAttachExisting(
        string executablePath,
        WindowBounds? requestedBounds,
        bool topmost,
        int? excludedProcessId = null)
    {
        if (IsAttached)
        {
            return true;
        }

        // A session whose window has closed is dropped as GetStatus does, so it cannot refuse
        // the new attachment.
        if (Session != null)
        {
            Session = null;
            _attachedProcess?.Dispose();
            _attachedProcess = null;
        }

        // Validation runs before the process scan, so an invalid path throws rather than returning
        // false.
        EnsureIdentity(executablePath);
        var candidate = FindMatchingProcessWithAttachableWindow(executablePath, excludedProcessId);
        if (candidate == null)
        {
            return false;
        }

        // Ownership of process passes to AttachVerifiedWindow, which either keeps it in
        // _attachedProcess or disposes it on each failure path.
        var (process, windowHandle) = candidate.Value;
        AttachVerifiedWindow(process, executablePath, windowHandle, requestedBounds, topmost);
        return true;
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id, which becomes false;
    /// other exceptions propagate, and the Process object is disposed on exit.
    /// </summary>
    public bool IsMatchingProcessRunning(string executablePath, int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited && _identityValidator.ProcessMatchesPath(process, executablePath);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public void ApplyPlacement(WindowBounds requestedBounds, bool topmost)
    {
        var snapshot = RequireValidSession();
        // The monitor is chosen from the requested rectangle, not from where the window sits now,
        // so a request on another monitor is clamped to that monitor's work area.
        var monitorWorkArea = GetMonitorWorkArea(requestedBounds);
        var adjusted = WindowLayout.ClampToWorkArea(requestedBounds, monitorWorkArea);
        // Any explicit placement ends a maximized state, so the next toggle maximizes instead of
        // restoring.
        _restoreBoundsBeforeMaximize = null;

        // SwpFrameChanged makes a changed window style take effect together with the new bounds.
        if (!NativeMethods.SetWindowPos(
                snapshot.WindowHandle,
                topmost ? NativeMethods.HwndTopmost : NativeMethods.HwndNoTopmost,
                adjusted.Left,
                adjusted.Top,
                adjusted.Width,
                adjusted.Height,
                NativeMethods.SwpFrameChanged | SwpShowWindow))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法更新 TeldaDor 窗口位置。");
        }

        // The result of bringing the window to the foreground is not checked.
        NativeMethods.SetForegroundWindow(snapshot.WindowHandle);
    }

    /// <summary>
    /// Requires a live registered toolbar; toolbarHeight is floored at 1 and overlap at 0, and the
    /// window's width and height are fixed for the whole drag so later moves only translate it. The
    /// caller receives the starting bounds.
    /// </summary>
    public WindowBounds BeginAttachedWindowDrag(int toolbarHeight, int overlap)
    {
        var snapshot = RequireValidSession();
        if (_toolbarWindowHandle == IntPtr.Zero || !NativeMethods.IsWindow(_toolbarWindowHandle))
        {
            throw new InvalidOperationException("Explorer 工具栏窗口尚未就绪。");
        }

        var explorerBounds = TryGetCurrentBounds() ?? throw new InvalidOperationException("无法读取 TeldaDor 当前窗口位置。");
        _dragMoveState = new DragMoveState(
            snapshot.WindowHandle,
            _toolbarWindowHandle,
            explorerBounds.Width,
            explorerBounds.Height,
            Math.Max(1, toolbarHeight),
            Math.Max(0, overlap));
        return explorerBounds;
    }

    public WindowBounds MoveAttachedWindowGroupTo(int left, int top)
    {
        var state = _dragMoveState ?? throw new InvalidOperationException("Explorer 窗口拖动尚未开始。");
        // The session must still hold the handle captured at drag start and both windows must
        // still exist; otherwise the drag state is dropped, so further moves also throw until a
        // new drag begins.
        if (Session == null || Session.WindowHandle != state.ExplorerWindowHandle ||
            !NativeMethods.IsWindow(state.ExplorerWindowHandle) || !NativeMethods.IsWindow(state.ToolbarWindowHandle))
        {
            _dragMoveState = null;
            throw new InvalidOperationException("Explorer 窗口或工具栏在拖动期间已经失效。");
        }

        var explorerBounds = new WindowBounds(left, top, state.Width, state.Height);
        // The work area is cached in state and re-read only when the rectangle maps to a different
        // monitor.
        var monitorWorkArea = GetDragMonitorWorkArea(explorerBounds, state);
        var placement = WindowLayout.PlaceAttachedGroup(explorerBounds, monitorWorkArea, state.ToolbarHeight, state.Overlap);
        MoveWindowGroupDeferred(state, placement);
        _restoreBoundsBeforeMaximize = null;
        // Returns the attached window's part of the placement actually applied, not the raw left
        // and top.
        return placement.Explorer;
    }

    public void EndAttachedWindowDrag()
    {
        _dragMoveState = null;
    }

    /// <summary>
    /// Keeps the current top-left corner and clamps the requested size into the work area of the
    /// monitor under the current bounds, minus a reserved strip at its top.
    /// </summary>
    public WindowBounds ResizeAttachedWindowTo(int width, int height, int reservedHeaderHeight, bool topmost)
    {
        var snapshot = RequireValidSession();
        var currentBounds = TryGetCurrentBounds() ?? throw new InvalidOperationException("无法读取 TeldaDor 当前窗口位置。");
        var monitorWorkArea = GetMonitorWorkArea(currentBounds);
        // The strip is clamped to 0 through height minus 1, so at least one row remains: with a
        // work area at top 0 and height 1040, a value of 40 gives an area at top 40 and height
        // 1000, 5000 gives height 1, and a negative value reserves nothing.
        var reservedHeader = Math.Clamp(reservedHeaderHeight, 0, Math.Max(0, monitorWorkArea.Height - 1));
        var availableWorkArea = new WindowBounds(
            monitorWorkArea.Left,
            monitorWorkArea.Top + reservedHeader,
            monitorWorkArea.Width,
            monitorWorkArea.Height - reservedHeader);
        var requestedBounds = new WindowBounds(currentBounds.Left, currentBounds.Top, width, height);
        var adjusted = WindowLayout.ClampToWorkArea(requestedBounds, availableWorkArea);
        _restoreBoundsBeforeMaximize = null;

        if (!NativeMethods.SetWindowPos(
                snapshot.WindowHandle,
                topmost ? NativeMethods.HwndTopmost : NativeMethods.HwndNoTopmost,
                adjusted.Left,
                adjusted.Top,
                adjusted.Width,
                adjusted.Height,
                NativeMethods.SwpNoActivate | SwpShowWindow))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法调整 TeldaDor 窗口尺寸。");
        }

        return adjusted;
    }

    /// <summary>
    /// A window counts as maximized only when its bounds exactly equal the reserved work area.
    /// Example: with a work area of (0,0,1920,1040) and a 40-pixel header the target is
    /// (0,40,1920,1000); a window at (100,100,800,600) is saved and filled to the target, and the
    /// next toggle sees equality and returns it to (100,100,800,600).
    /// </summary>
    public (WindowBounds Bounds, bool IsMaximized) ToggleMaximizeAttachedWindow(
        int reservedHeaderHeight,
        bool topmost)
    {
        var snapshot = RequireValidSession();
        var currentBounds = TryGetCurrentBounds() ?? throw new InvalidOperationException("无法读取 TeldaDor 当前窗口位置。");
        var targetBounds = GetReservedWorkArea(currentBounds, reservedHeaderHeight);
        if (currentBounds == targetBounds)
        {
            // The restore target is the saved bounds, else the bounds recorded at attach, else the
            // current bounds; it is clamped to the reserved work area of the monitor under that
            // target.
            var targetBeforeMaximize = _restoreBoundsBeforeMaximize ?? Session?.OriginalBounds ?? currentBounds;
            var restoreWorkArea = GetReservedWorkArea(targetBeforeMaximize, reservedHeaderHeight);
            var restored = WindowLayout.ClampToWorkArea(targetBeforeMaximize, restoreWorkArea);
            SetWindowBounds(snapshot.WindowHandle, restored, topmost);
            _restoreBoundsBeforeMaximize = null;
            return (restored, false);
        }

        // Any one-pixel difference from the target means not maximized, so the current bounds are
        // saved and the window is filled again.
        _restoreBoundsBeforeMaximize = currentBounds;
        SetWindowBounds(snapshot.WindowHandle, targetBounds, topmost);
        return (targetBounds, true);
    }

    /// <summary>
    /// Uses the same exact-equality test as ToggleMaximizeAttachedWindow; a missing session or a
    /// failed monitor lookup gives false.
    /// </summary>
    public bool IsMaximizedToWorkArea(int reservedHeaderHeight)
    {
        var currentBounds = TryGetCurrentBounds();
        if (currentBounds == null)
        {
            return false;
        }

        try
        {
            return currentBounds.Value == GetReservedWorkArea(currentBounds.Value, reservedHeaderHeight);
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    public void MinimizeAttachedWindow()
    {
        var snapshot = RequireValidSession();
        // ShowWindow returns the previous visibility rather than success, so false counts as
        // failure only when the window is still not iconic afterwards.
        if (!NativeMethods.ShowWindow(snapshot.WindowHandle, NativeMethods.SwMinimize) && !NativeMethods.IsIconic(snapshot.WindowHandle))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法最小化 TeldaDor 窗口。");
        }
    }

    /// <summary>
    /// Sets the toolbar's owner to the attached window through the parent slot, so the system keeps
    /// the owned toolbar above its owner; the handle is stored only after that succeeds.
    /// </summary>
    public void RegisterToolbarWindow(nint toolbarWindowHandle, bool topmost)
    {
        if (toolbarWindowHandle == IntPtr.Zero || !NativeMethods.IsWindow(toolbarWindowHandle))
        {
            throw new InvalidOperationException("工具栏窗口尚未就绪。");
        }

        var snapshot = RequireValidSession();
        SetWindowLongChecked(
            toolbarWindowHandle,
            NativeMethods.GwlpHwndParent,
            snapshot.WindowHandle);
        _toolbarWindowHandle = toolbarWindowHandle;
        BringAttachedGroupToFront(topmost);
    }

    public void UnregisterToolbarWindow(nint toolbarWindowHandle)
    {
        // The drag state is dropped first, so no drag keeps moving a toolbar that is being
        // released.
        _dragMoveState = null;

        // Clears the owner and drops the topmost flag without moving, sizing or activating; the
        // SetWindowPos result is not checked, and no attached session is needed.
        if (toolbarWindowHandle != IntPtr.Zero && NativeMethods.IsWindow(toolbarWindowHandle))
        {
            SetWindowLongChecked(toolbarWindowHandle, NativeMethods.GwlpHwndParent, IntPtr.Zero);
            NativeMethods.SetWindowPos(
                toolbarWindowHandle,
                NativeMethods.HwndNoTopmost,
                0,
                0,
                0,
                0,
                NativeMethods.SwpNoMove | NativeMethods.SwpNoSize | NativeMethods.SwpNoActivate);
        }

        // The stored handle is cleared only when it matches the argument, so unregistering some
        // other handle leaves the current registration intact.
        if (_toolbarWindowHandle == toolbarWindowHandle)
        {
            _toolbarWindowHandle = IntPtr.Zero;
        }
    }

    /// <summary>
    /// The attached window is raised first and the toolbar second with the same insert-after value,
    /// which leaves the toolbar just above it; HwndTop is used when not topmost.
    /// </summary>
    public void BringAttachedGroupToFront(bool topmost)
    {
        var snapshot = RequireValidSession();
        var zOrder = topmost ? NativeMethods.HwndTopmost : NativeMethods.HwndTop;
        const uint flags = NativeMethods.SwpNoMove | NativeMethods.SwpNoSize | NativeMethods.SwpNoActivate | SwpShowWindow;
        if (!NativeMethods.SetWindowPos(snapshot.WindowHandle, zOrder, 0, 0, 0, 0, flags))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法唤起 TeldaDor 窗口组。");
        }

        // The toolbar step is skipped when none is registered or its window is gone.
        if (_toolbarWindowHandle != IntPtr.Zero && NativeMethods.IsWindow(_toolbarWindowHandle) &&
            !NativeMethods.SetWindowPos(_toolbarWindowHandle, zOrder, 0, 0, 0, 0, flags))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法唤起 TeldaDor 工具栏。");
        }
    }

    public void SetTopmost(bool topmost)
    {
        var snapshot = RequireValidSession();
        // The current rectangle is read and sent back unchanged, so only the topmost state and
        // visibility change.
        if (!NativeMethods.GetWindowRect(snapshot.WindowHandle, out var rect))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法读取 TeldaDor 窗口位置。");
        }

        if (!NativeMethods.SetWindowPos(
                snapshot.WindowHandle,
                topmost ? NativeMethods.HwndTopmost : NativeMethods.HwndNoTopmost,
                rect.Left,
                rect.Top,
                rect.Right - rect.Left,
                rect.Bottom - rect.Top,
                NativeMethods.SwpNoActivate | SwpShowWindow))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法更新置顶状态。");
        }

        // A live registered toolbar follows the same topmost flag, without being moved, sized or
        // activated.
        if (_toolbarWindowHandle != IntPtr.Zero && NativeMethods.IsWindow(_toolbarWindowHandle))
        {
            const uint flags = NativeMethods.SwpNoMove | NativeMethods.SwpNoSize | NativeMethods.SwpNoActivate | SwpShowWindow;
            if (!NativeMethods.SetWindowPos(
                    _toolbarWindowHandle,
                    topmost ? NativeMethods.HwndTopmost : NativeMethods.HwndNoTopmost,
                    0,
                    0,
                    0,
                    0,
                    flags))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "无法更新工具栏置顶状态。");
            }
        }
    }

    /// <summary>
    /// Null when not attached or the rectangle cannot be read; converts edges to a size, so a
    /// rectangle of left 10, top 20, right 810, bottom 620 becomes (10, 20, 800, 600).
    /// </summary>
    public WindowBounds? TryGetCurrentBounds()
    {
        if (!IsAttached || Session == null || !NativeMethods.GetWindowRect(Session.WindowHandle, out var rect))
        {
            return null;
        }

        return new WindowBounds(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
    }

    /// <summary>
    /// Uses the monitor nearest the window; a failed monitor lookup gives null instead of throwing.
    /// </summary>
    public WindowBounds? TryGetCurrentMonitorWorkArea()
    {
        if (!IsAttached || Session == null)
        {
            return null;
        }

        try
        {
            return GetMonitorWorkArea(Session.WindowHandle);
        }
        catch (Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A minimized, detached or unreadable window is never reported as fullscreen; the comparison
    /// uses the full monitor rectangle, not its work area.
    /// </summary>
    public bool IsExplorerFullscreen()
    {
        if (!IsAttached || IsMinimized || Session == null)
        {
            return false;
        }

        var bounds = TryGetCurrentBounds();
        if (bounds == null)
        {
            return false;
        }

        try
        {
            return WindowLayout.CoversMonitor(bounds.Value, GetMonitorBounds(Session.WindowHandle), 2);
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    public AttachmentStatus GetStatus()
    {
        if (Session == null)
        {
            return new AttachmentStatus(false, "未附着");
        }

        // Reading status drops a session whose window has closed and disposes its process, so
        // status calls change state.
        if (!NativeMethods.IsWindow(Session.WindowHandle))
        {
            Session = null;
            _attachedProcess?.Dispose();
            _attachedProcess = null;
            return new AttachmentStatus(false, "Explorer 窗口已经关闭");
        }

        var bounds = TryGetCurrentBounds();
        uint? dpi = null;
        try
        {
            // GetDpiForWindow may be missing from the system library; the resulting
            // EntryPointNotFoundException leaves dpi null.
            dpi = NativeMethods.GetDpiForWindow(Session.WindowHandle);
        }
        catch (EntryPointNotFoundException)
        {
        }
        return new AttachmentStatus(
            true,
            "已附着，可通过 Explorer 上方工具栏管理窗口",
            Session.ProcessId,
            NativeMethods.GetWindowTitle(Session.WindowHandle),
            NativeMethods.GetWindowClass(Session.WindowHandle),
            bounds?.ToString(),
            dpi);
    }

    /// <summary>
    /// Returns true with no session, and false without restoring when the window is gone or now
    /// belongs to another process or path.
    /// </summary>
    public bool DetachAndRestore(out string message)
    {
        if (Session == null)
        {
            message = "当前没有附着的窗口。";
            return true;
        }

        var snapshot = Session;
        try
        {
            if (!WindowStillBelongsToSnapshot(snapshot))
            {
                message = "原窗口已经关闭或身份发生变化，没有执行恢复。";
                return false;
            }

            // The style and extended style are written back before the position call, whose
            // SwpFrameChanged applies them together with the original bounds and topmost state.
            SetWindowLongChecked(
                snapshot.WindowHandle,
                NativeMethods.GwlStyle,
                snapshot.OriginalStyle);
            SetWindowLongChecked(
                snapshot.WindowHandle,
                NativeMethods.GwlExStyle,
                snapshot.OriginalExtendedStyle);

            if (!NativeMethods.SetWindowPos(
                    snapshot.WindowHandle,
                    snapshot.WasTopmost ? NativeMethods.HwndTopmost : NativeMethods.HwndNoTopmost,
                    snapshot.OriginalBounds.Left,
                    snapshot.OriginalBounds.Top,
                    snapshot.OriginalBounds.Width,
                    snapshot.OriginalBounds.Height,
                    NativeMethods.SwpFrameChanged | SwpShowWindow))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "无法恢复 TeldaDor 窗口。");
            }

            message = "已恢复 Explorer 原始窗口样式和位置。";
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            message = "窗口恢复失败：" + exception.Message;
            return false;
        }
        finally
        {
            // Runs on every path, so the session, toolbar handle, drag state and process are
            // dropped even when the restore failed.
            Session = null;
            _restoreBoundsBeforeMaximize = null;
            _toolbarWindowHandle = IntPtr.Zero;
            _dragMoveState = null;
            _attachedProcess?.Dispose();
            _attachedProcess = null;
        }
    }

    /// <summary>
    /// Re-checks the path and the window because either can change between the scan and this call;
    /// the process is disposed on each rejection before throwing.
    /// </summary>
    private void AttachVerifiedWindow(
        Process process,
        string executablePath,
        nint windowHandle,
        WindowBounds? requestedBounds,
        bool topmost)
    {
        if (Session != null)
        {
            process.Dispose();
            throw new InvalidOperationException("请先解除当前附着窗口。");
        }

        if (!_identityValidator.ProcessMatchesPath(process, executablePath))
        {
            process.Dispose();
            throw new InvalidOperationException("进程路径与选择的 TeldaDor 不一致，已拒绝附着。");
        }

        if (!IsAttachableExplorerWindow(windowHandle))
        {
            process.Dispose();
            throw new InvalidOperationException("目标窗口不是可附着的 AirCityExplorer 主窗口。");
        }

        // The originals are read before any change so DetachAndRestore can put them back.
        var originalStyle = NativeMethods.GetWindowLongPointer(windowHandle, NativeMethods.GwlStyle);
        var originalExtendedStyle = NativeMethods.GetWindowLongPointer(windowHandle, NativeMethods.GwlExStyle);
        if (!NativeMethods.GetWindowRect(windowHandle, out var originalRect))
        {
            process.Dispose();
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法读取 Explorer 原始窗口位置。");
        }

        var originalBounds = new WindowBounds(
            originalRect.Left,
            originalRect.Top,
            originalRect.Right - originalRect.Left,
            originalRect.Bottom - originalRect.Top);
        // Session is set before restyling, which lets ApplyPlacement pass RequireValidSession and
        // lets the catch below restore the originals; the path is stored in full form for later
        // ownership checks.
        Session = new WindowSessionSnapshot(
            windowHandle,
            process.Id,
            Path.GetFullPath(executablePath),
            originalStyle,
            originalExtendedStyle,
            originalBounds,
            (originalExtendedStyle.ToInt64() & NativeMethods.WsExTopmost) != 0);
        _attachedProcess = process;
        _restoreBoundsBeforeMaximize = null;
        _dragMoveState = null;

        try
        {
            // A minimized window is restored before its style and bounds are changed.
            if (NativeMethods.IsIconic(windowHandle))
            {
                NativeMethods.ShowWindow(windowHandle, NativeMethods.SwRestore);
            }

            // Clears the WsPopup bit, adds WsOverlappedWindow and WsVisible, and keeps every other
            // bit of the original style.
            var newStyle = originalStyle.ToInt64() & ~WsPopup;
            newStyle |= WsOverlappedWindow | WsVisible;
            SetWindowLongChecked(
                windowHandle,
                NativeMethods.GwlStyle,
                new IntPtr(newStyle));
            if (requestedBounds != null)
            {
                ApplyPlacement(requestedBounds.Value, topmost);
            }
            else
            {
                // Keep Explorer's real resolution exactly as it was launched.
                RefreshWindowFramePreservingBounds(windowHandle, originalBounds, topmost);
            }
        }
        catch
        {
            DetachAndRestore(out _);
            throw;
        }
    }

    /// <summary>
    /// Enumerates every top-level window and keeps the attachable one owned by processId with the
    /// largest area; returns zero when none qualifies.
    /// </summary>
    private static nint FindLargestTopLevelWindow(int processId)
    {
        var bestWindow = IntPtr.Zero;
        long bestArea = 0;

        NativeMethods.EnumWindows((windowHandle, _) =>
        {
            NativeMethods.GetWindowThreadProcessId(windowHandle, out var ownerProcessId);
            if (ownerProcessId != processId ||
                !IsAttachableExplorerWindow(windowHandle) ||
                !NativeMethods.GetWindowRect(windowHandle, out var rect))
            {
                return true;
            }

            // The area is computed in long because width times height can pass the int range, for
            // example 50000 by 50000 is 2.5 billion; negative sizes count as 0.
            var area = (long)Math.Max(0, rect.Right - rect.Left) * Math.Max(0, rect.Bottom - rect.Top);
            // The strict comparison keeps the first window found on ties, and since bestArea
            // starts at 0 a zero-area window is never chosen.
            if (area > bestArea)
            {
                bestArea = area;
                bestWindow = windowHandle;
            }

            return true;
        }, IntPtr.Zero);

        return bestWindow;
    }

    /// <summary>
    /// The class must match exactly; the title is trimmed and compared without case, so surrounding
    /// spaces or a different case still match but any extra word does not.
    /// </summary>
    public static bool IsAttachableWindowDescriptor(string windowClass, string windowTitle)
    {
        // Classify by Unreal's main-window class plus complete trimmed title.
        return string.Equals(windowClass, "UnrealWindow", StringComparison.Ordinal) &&
            string.Equals(windowTitle.Trim(), "AirCityExplorer", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAttachableExplorerWindow(nint windowHandle)
    {
        // Hidden windows and owned windows such as dialogs are rejected before class and title are
        // read.
        if (!NativeMethods.IsWindowVisible(windowHandle) ||
            NativeMethods.GetWindow(windowHandle, NativeMethods.GwOwner) != IntPtr.Zero)
        {
            return false;
        }

        return IsAttachableWindowDescriptor(
            NativeMethods.GetWindowClass(windowHandle),
            NativeMethods.GetWindowTitle(windowHandle));
    }

    /// <summary>
    /// Processes are tried in ascending id order, and the first with an attachable window wins even
    /// if a later one has a larger window; excluded or path-mismatched processes are skipped, and
    /// every Process not returned is disposed.
    /// </summary>
    private (Process Process, nint WindowHandle)? FindMatchingProcessWithAttachableWindow(
        string executablePath,
        int? excludedProcessId = null)
    {
        var processes = Process.GetProcessesByName("TeldaDor").OrderBy(process => process.Id).ToList();
        foreach (var process in processes)
        {
            if (process.Id == excludedProcessId || !_identityValidator.ProcessMatchesPath(process, executablePath))
            {
                process.Dispose();
                continue;
            }

            var windowHandle = FindLargestTopLevelWindow(process.Id);
            if (windowHandle != IntPtr.Zero)
            {
                // The processes not yet looked at are disposed as well.
                processes.SkipWhile(item => item != process).Skip(1).ToList().ForEach(item => item.Dispose());
                return (process, windowHandle);
            }

            process.Dispose();
        }

        return null;
    }

    /// <summary>
    /// Throws the validator's own message when the path is rejected.
    /// </summary>
    private void EnsureIdentity(string executablePath)
    {
        var identity = _identityValidator.Validate(executablePath);
        if (!identity.IsValid)
        {
            throw new InvalidOperationException(identity.Message);
        }
    }

    /// <summary>
    /// Every state-changing operation calls this first, so a stale or reassigned handle throws
    /// instead of touching another window.
    /// </summary>
    private WindowSessionSnapshot RequireValidSession()
    {
        if (Session == null || !WindowStillBelongsToSnapshot(Session))
        {
            throw new InvalidOperationException("TeldaDor 窗口未附着或身份已经变化。");
        }

        return Session;
    }

    /// <summary>
    /// Three checks in order: the handle exists, its owning process id equals the recorded one, and
    /// the process with that id still matches the stored path; handles and process ids can be
    /// reused after a window or process ends.
    /// </summary>
    private bool WindowStillBelongsToSnapshot(WindowSessionSnapshot snapshot)
    {
        if (!NativeMethods.IsWindow(snapshot.WindowHandle))
        {
            return false;
        }

        NativeMethods.GetWindowThreadProcessId(snapshot.WindowHandle, out var ownerProcessId);
        if (ownerProcessId != snapshot.ProcessId)
        {
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(snapshot.ProcessId);
            return _identityValidator.ProcessMatchesPath(process, snapshot.ExecutablePath);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static WindowBounds GetMonitorWorkArea(nint windowHandle)
    {
        var monitor = NativeMethods.MonitorFromWindow(windowHandle, NativeMethods.MonitorDefaultToNearest);
        return ReadMonitorWorkArea(monitor);
    }

    private static WindowBounds GetMonitorBounds(nint windowHandle)
    {
        var monitor = NativeMethods.MonitorFromWindow(windowHandle, NativeMethods.MonitorDefaultToNearest);
        var info = ReadMonitorInfo(monitor);
        return new WindowBounds(
            info.Monitor.Left,
            info.Monitor.Top,
            info.Monitor.Right - info.Monitor.Left,
            info.Monitor.Bottom - info.Monitor.Top);
    }

    /// <summary>
    /// MonitorFromRect picks the monitor with the largest overlap with the rectangle, or the
    /// nearest one when none overlaps.
    /// </summary>
    private static WindowBounds GetMonitorWorkArea(WindowBounds requestedBounds)
    {
        var rect = new NativeMethods.Rect
        {
            Left = requestedBounds.Left,
            Top = requestedBounds.Top,
            Right = requestedBounds.Right,
            Bottom = requestedBounds.Bottom
        };
        var monitor = NativeMethods.MonitorFromRect(ref rect, NativeMethods.MonitorDefaultToNearest);
        return ReadMonitorWorkArea(monitor);
    }

    /// <summary>
    /// On the first call MonitorWorkArea is null, forcing a read; after that the cached work area
    /// is reused while the rectangle stays on the same monitor handle.
    /// </summary>
    private static WindowBounds GetDragMonitorWorkArea(WindowBounds requestedBounds, DragMoveState state)
    {
        var rect = new NativeMethods.Rect
        {
            Left = requestedBounds.Left,
            Top = requestedBounds.Top,
            Right = requestedBounds.Right,
            Bottom = requestedBounds.Bottom
        };
        var monitor = NativeMethods.MonitorFromRect(ref rect, NativeMethods.MonitorDefaultToNearest);
        if (monitor == state.MonitorHandle && state.MonitorWorkArea != null)
        {
            return state.MonitorWorkArea.Value;
        }

        var workArea = ReadMonitorWorkArea(monitor);
        state.MonitorHandle = monitor;
        state.MonitorWorkArea = workArea;
        return workArea;
    }

    private static WindowBounds ReadMonitorWorkArea(nint monitorHandle)
    {
        var info = ReadMonitorInfo(monitorHandle);
        return new WindowBounds(
            info.Work.Left,
            info.Work.Top,
            info.Work.Right - info.Work.Left,
            info.Work.Bottom - info.Work.Top);
    }

    /// <summary>
    /// Size must be set before GetMonitorInfo reads the structure; a zero handle throws without
    /// calling it.
    /// </summary>
    private static NativeMethods.MonitorInfo ReadMonitorInfo(nint monitorHandle)
    {
        var info = new NativeMethods.MonitorInfo { Size = Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        if (monitorHandle == IntPtr.Zero || !NativeMethods.GetMonitorInfo(monitorHandle, ref info))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法读取目标显示器信息。");
        }

        return info;
    }

    /// <summary>
    /// Both windows move in one EndDeferWindowPos batch so they are repositioned together;
    /// SwpNoZOrder makes the zero insert-after value ignored and keeps the stacking order.
    /// </summary>
    private static void MoveWindowGroupDeferred(DragMoveState state, WindowGroupPlacement placement)
    {
        const uint flags = NativeMethods.SwpNoActivate | NativeMethods.SwpNoZOrder;
        var deferral = NativeMethods.BeginDeferWindowPos(2);
        if (deferral == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法开始同步拖动 Explorer 窗口组。");
        }

        var deferred = NativeMethods.DeferWindowPos(
            deferral,
            state.ExplorerWindowHandle,
            IntPtr.Zero,
            placement.Explorer.Left,
            placement.Explorer.Top,
            placement.Explorer.Width,
            placement.Explorer.Height,
            flags);
        if (deferred == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法安排 Explorer 窗口同步移动。");
        }

        // Each DeferWindowPos call returns the handle to pass to the next call and to
        // EndDeferWindowPos.
        deferred = NativeMethods.DeferWindowPos(
            deferred,
            state.ToolbarWindowHandle,
            IntPtr.Zero,
            placement.Toolbar.Left,
            placement.Toolbar.Top,
            placement.Toolbar.Width,
            placement.Toolbar.Height,
            flags);
        if (deferred == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法安排 Explorer 工具栏同步移动。");
        }

        if (!NativeMethods.EndDeferWindowPos(deferred))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法提交 Explorer 窗口组同步移动。");
        }
    }

    /// <summary>
    /// Applies the same header clamp as ResizeAttachedWindowTo to the work area of the monitor
    /// under bounds; monitor lookup failures throw Win32Exception.
    /// </summary>
    private static WindowBounds GetReservedWorkArea(WindowBounds bounds, int reservedHeaderHeight)
    {
        var monitorWorkArea = GetMonitorWorkArea(bounds);
        var reservedHeader = Math.Clamp(reservedHeaderHeight, 0, Math.Max(0, monitorWorkArea.Height - 1));
        return new WindowBounds(
            monitorWorkArea.Left,
            monitorWorkArea.Top + reservedHeader,
            monitorWorkArea.Width,
            monitorWorkArea.Height - reservedHeader);
    }

    private static void SetWindowBounds(nint windowHandle, WindowBounds bounds, bool topmost)
    {
        if (!NativeMethods.SetWindowPos(
                windowHandle,
                topmost ? NativeMethods.HwndTopmost : NativeMethods.HwndNoTopmost,
                bounds.Left,
                bounds.Top,
                bounds.Width,
                bounds.Height,
                NativeMethods.SwpNoActivate | SwpShowWindow))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法更新 TeldaDor 窗口尺寸。");
        }
    }

    /// <summary>
    /// Sends the original rectangle with SwpFrameChanged so the new style takes effect while the
    /// position and size stay as they were.
    /// </summary>
    private static void RefreshWindowFramePreservingBounds(
        nint windowHandle,
        WindowBounds originalBounds,
        bool topmost)
    {
        if (!NativeMethods.SetWindowPos(
                windowHandle,
                topmost ? NativeMethods.HwndTopmost : NativeMethods.HwndNoTopmost,
                originalBounds.Left,
                originalBounds.Top,
                originalBounds.Width,
                originalBounds.Height,
                NativeMethods.SwpNoActivate | NativeMethods.SwpFrameChanged | SwpShowWindow))
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "无法在保留 Explorer 原始分辨率时刷新窗口样式。");
        }
    }

    /// <summary>
    /// A zero return can be a real previous value, so the last error is cleared first and failure
    /// is reported only when the result is zero and an error code was set.
    /// </summary>
    private static void SetWindowLongChecked(nint windowHandle, int index, nint value)
    {
        Marshal.SetLastPInvokeError(0);
        var previous = NativeMethods.SetWindowLongPointer(windowHandle, index, value);
        var error = Marshal.GetLastPInvokeError();
        if (previous == IntPtr.Zero && error != 0)
        {
            throw new Win32Exception(error, "无法更新 TeldaDor 窗口样式。");
        }
    }

    /// <summary>
    /// Handles and size are fixed when the drag begins; MonitorHandle and MonitorWorkArea form a
    /// cache that GetDragMonitorWorkArea fills and replaces when the drag crosses monitors.
    /// </summary>
    private sealed class DragMoveState
    {
        public DragMoveState(
            nint explorerWindowHandle,
            nint toolbarWindowHandle,
            int width,
            int height,
            int toolbarHeight,
            int overlap)
        {
            ExplorerWindowHandle = explorerWindowHandle;
            ToolbarWindowHandle = toolbarWindowHandle;
            Width = width;
            Height = height;
            ToolbarHeight = toolbarHeight;
            Overlap = overlap;
        }

        public nint ExplorerWindowHandle { get; }

        public nint ToolbarWindowHandle { get; }

        public int Width { get; }

        public int Height { get; }

        public int ToolbarHeight { get; }

        public int Overlap { get; }

        public nint MonitorHandle { get; set; }

        public WindowBounds? MonitorWorkArea { get; set; }
    }
}
