using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using Microsoft.Win32.SafeHandles;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    private const ushort VK_RETURN = 0x0D;
    private const uint MouseEventWheel = 0x0800;
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventUnicode = 0x0004;
    private const uint MouseEventLeftDown = 0x0002;
    private const uint MouseEventLeftUp = 0x0004;

    private static class NativeMethods
    {
        internal const ushort VkControl = 0x11;
        internal const ushort VkA = 0x41;
        internal const ushort VkV = 0x56;
    }

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out int processId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(nint hWnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, int dx, int dy, uint data, UIntPtr extraInfo);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint inputCount, NativeInput[] inputs, int inputSize);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(
        SafeProcessHandle process,
        out ProcessFileTime creationTime,
        out ProcessFileTime exitTime,
        out ProcessFileTime kernelTime,
        out ProcessFileTime userTime);

    /// <summary>Zero when the handle names no window or its owner cannot be read.</summary>
    private static int GetNativeWindowProcessId(long nativeWindowHandle)
        => GetWindowThreadProcessId(new nint(nativeWindowHandle), out var processId) == 0 ? 0 : processId;

    /// <summary>
    /// Posts WM_CLOSE only while the boundary guard is Clear and the handle is still a live window.
    /// A guard result other than Clear is handed back, so the caller can tell why nothing was
    /// posted; a true result means the message was queued, not that the window closed.
    /// </summary>
    private static bool WmCloseWindowCommandHandle(
        nint handle,
        Func<GtsStalledLoaderActionBoundaryResult> closeDispatchBoundaryGuard,
        out GtsStalledLoaderActionBoundaryResult wmCloseActionBoundary)
    {
        wmCloseActionBoundary = closeDispatchBoundaryGuard();
        return wmCloseActionBoundary == GtsStalledLoaderActionBoundaryResult.Clear
               && IsWindow(handle)
               && PostMessage(handle, 0x0010, nint.Zero, nint.Zero);
    }

    /// <summary>
    /// Reads the creation time from this very handle, so a process that exited and had its id
    /// reused never matches the recorded start.
    /// </summary>
    private static bool IsExactProcessHandle(Process process, int processId, long processStartedAtUtcTicks)
    {
        try
        {
            return process.Id == processId
                   && !process.HasExited
                   && GetProcessTimes(process.SafeHandle, out var creationTime, out _, out _, out _)
                   && DateTime.FromFileTimeUtc(((long)creationTime.HighDateTime << 32) | creationTime.LowDateTime).Ticks
                      == processStartedAtUtcTicks;
        }
        catch
        {
            return false;
        }
    }

    private static bool PressKey(ushort virtualKey)
        => SendKeyboardInput(KeyInput(virtualKey, 0), KeyInput(virtualKey, KeyEventKeyUp));

    /// <summary>Presses the modifier, taps the key, then releases the modifier.</summary>
    private static bool PressModifiedKey(ushort modifier, ushort virtualKey)
        => SendKeyboardInput(
            KeyInput(modifier, 0),
            KeyInput(virtualKey, 0),
            KeyInput(virtualKey, KeyEventKeyUp),
            KeyInput(modifier, KeyEventKeyUp));

    /// <summary>
    /// Types each UTF-16 unit as a Unicode keystroke into whatever has focus; true only when every
    /// input was accepted.
    /// </summary>
    private static bool TypeTextViaSendInput(string value)
        => SendKeyboardInput(value
            .SelectMany(character => new[]
            {
                UnicodeInput(character, KeyEventUnicode),
                UnicodeInput(character, KeyEventUnicode | KeyEventKeyUp)
            })
            .ToArray());

    private static NativeInput KeyInput(ushort virtualKey, uint flags)
        => new() { Type = InputKeyboard, Data = new InputDataUnion { Keyboard = new KeyboardInputData { VirtualKey = virtualKey, Flags = flags } } };

    private static NativeInput UnicodeInput(char character, uint flags)
        => new() { Type = InputKeyboard, Data = new InputDataUnion { Keyboard = new KeyboardInputData { ScanCode = character, Flags = flags } } };

    private static NativeInput MouseInput(uint flags)
        => new() { Type = InputMouse, Data = new InputDataUnion { Mouse = new MouseInputData { Flags = flags } } };

    private static bool SendKeyboardInput(params NativeInput[] inputs)
        => TryRunMutationWhenSensitiveUiaAvailable(
            () => SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeInput>()) == inputs.Length);

    /// <summary>
    /// Native left click at the element's clickable point, or the centre of its rectangle when it
    /// reports none.
    /// </summary>
    private static bool TryClickElement(AutomationElement element)
    {
        System.Windows.Point point;
        try
        {
            if (!element.TryGetClickablePoint(out point))
            {
                if (!HasUsableBoundingRectangle(element))
                {
                    return false;
                }

                var bounds = element.Current.BoundingRectangle;
                point = new System.Windows.Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
            }
        }
        catch
        {
            return false;
        }

        var inputs = new[] { MouseInput(MouseEventLeftDown), MouseInput(MouseEventLeftUp) };
        return TryRunMutationWhenSensitiveUiaAvailable(
            () => SetCursorPos((int)point.X, (int)point.Y)
                   && SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeInput>()) == inputs.Length);
    }

    /// <summary>True only when the window's own handle is the foreground window afterwards.</summary>
    private static bool TryBringWindowToForeground(AutomationElement window)
    {
        nint handle;
        try
        {
            handle = new nint(window.Current.NativeWindowHandle);
        }
        catch
        {
            return false;
        }

        return handle != nint.Zero
               && (GetForegroundWindow() == handle
                   || (TryRunMutationWhenSensitiveUiaAvailable(() => SetForegroundWindow(handle))
                       && GetForegroundWindow() == handle));
    }

    /// <summary>
    /// Records the foreground window and its focused child, which must belong to the given
    /// process, with that process's start time.
    /// </summary>
    private static bool TryCaptureNativeInputTargetReceipt(int processId, out NativeInputTargetReceipt? receipt)
    {
        receipt = null;
        try
        {
            var foreground = GetForegroundWindow();
            var threadId = GetWindowThreadProcessId(foreground, out var foregroundProcessId);
            var info = new GuiThreadInfo { Size = (uint)Marshal.SizeOf<GuiThreadInfo>() };
            if (foreground == nint.Zero
                || threadId == 0
                || foregroundProcessId != processId
                || !GetGUIThreadInfo(threadId, ref info)
                || info.FocusWindow == nint.Zero)
            {
                return false;
            }

            using var process = Process.GetProcessById(processId);
            receipt = new NativeInputTargetReceipt(
                foreground,
                info.FocusWindow,
                processId,
                process.StartTime.ToUniversalTime().Ticks);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsNativeInputTargetReceiptCurrent(NativeInputTargetReceipt receipt)
        => TryCaptureNativeInputTargetReceipt(receipt.ProcessId, out var current) && current == receipt;

    /// <summary>
    /// Pastes through the clipboard with Ctrl+V and then puts the user's clipboard back. The
    /// target is prepared first and must still be current just before the paste; a clipboard
    /// holding virtual content that cannot be copied back is left untouched and nothing is pasted.
    /// </summary>
    private static bool PasteValueViaClipboard(
        string value,
        Func<bool>? prepareTarget = null,
        Func<bool>? isCommandTargetCurrent = null)
    {
        if (!GtsResumeActionScopePolicy.CanUseNativeInputFallback(CurrentGtsResumeActionScope.Value is not null)
            || IsSensitiveUiaActionSessionUnavailable()
            || (prepareTarget is not null && !prepareTarget()))
        {
            return false;
        }

        System.Windows.DataObject? saved = null;
        if (!RunClipboardOperation(() =>
            {
                var existing = System.Windows.Clipboard.GetDataObject();
                var formats = existing?.GetFormats(false) ?? [];
                if (ContainsUnsupportedVirtualClipboardFormat(formats))
                {
                    return false;
                }

                saved = new System.Windows.DataObject();
                foreach (var format in formats)
                {
                    if (existing!.GetData(format, false) is { } data)
                    {
                        saved.SetData(format, data, false);
                    }
                }

                System.Windows.Clipboard.SetText(value);
                return true;
            }))
        {
            return false;
        }

        var pasted = false;
        try
        {
            pasted = (isCommandTargetCurrent?.Invoke() ?? true)
                     && PressModifiedKey(NativeMethods.VkControl, NativeMethods.VkV);
            return pasted;
        }
        finally
        {
            // The target reads the clipboard while it handles Ctrl+V, so the restore waits for it.
            if (pasted)
            {
                Thread.Sleep((int)UiSettleDelay.TotalMilliseconds);
            }

            RunClipboardOperation(() =>
            {
                if (saved!.GetFormats(false).Length > 0)
                {
                    System.Windows.Clipboard.SetDataObject(saved, true);
                }
                else
                {
                    System.Windows.Clipboard.Clear();
                }

                return true;
            });
        }
    }

    /// <summary>Virtual-file content is produced on demand by its source and cannot be copied back.</summary>
    private static bool ContainsUnsupportedVirtualClipboardFormat(params string[] formats)
        => formats.Any(format => new[] { "FileGroupDescriptor", "FileGroupDescriptorW", "FileContents" }
            .Contains(format, StringComparer.OrdinalIgnoreCase));

    /// <summary>The clipboard needs an STA thread; a call that does not finish in time counts as failed.</summary>
    private static bool RunClipboardOperation(Func<bool> operation)
    {
        var succeeded = false;
        var thread = new Thread(() =>
        {
            try
            {
                succeeded = operation();
            }
            catch
            {
                succeeded = false;
            }
        })
        {
            IsBackground = true
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread.Join(ClipboardOperationTimeout) && succeeded;
    }
}
