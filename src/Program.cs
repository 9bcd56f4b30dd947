/*
 * Keeps the windows of one monitored program usable while it runs. Main finds or launches the
 * process, then polls its top-level windows until it exits. Each poll grows undersized
 * timer-editor windows to a minimum client height. After that, unless a level-1 timer editor is
 * visible, it lifts the OK and Abbrechen buttons of each Ausgänge dialog clear of the client
 * bottom, shrinking the lowest large control above them if needed. The only state kept between
 * polls is the set of dialog handles already logged, and every change or error goes to a log whose
 * own failures are ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal static class RadonTimerWindowGuard
{
    /// <summary>
    /// All sizes here are compared directly with raw pixels from GetClientRect and
    /// ChildRectInClient, with no scaling applied.
    /// </summary>
    private const int MinimumClientHeightAt96Dpi = 600;
    private const int MinimumButtonBottomMargin = 8;
    private const int MinimumTextButtonGap = 6;
    private const int MaximumOutputCorrection = 48;
    private const int SWP_NOMOVE = 0x0002;
    private const int SWP_NOZORDER = 0x0004;
    private const int SWP_NOACTIVATE = 0x0010;
    /// <summary>
    /// Persists across polls, so each dialog's detection is logged once even though it is checked
    /// on every poll.
    /// </summary>
    private static readonly HashSet<IntPtr> SeenOutputDialogs = new HashSet<IntPtr>();
    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr parameter);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern IntPtr GetParent(IntPtr window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr window, StringBuilder text, int capacity);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out Rect rect);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr window, out Rect rect);
    [DllImport("user32.dll")] private static extern int MapWindowPoints(IntPtr from, IntPtr to, ref Rect rect, uint pointCount);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Same field order as the Win32 RECT, so it can be passed by reference to the user32 calls.
    /// </summary>
    private struct Rect { public int Left, Top, Right, Bottom; public int Width { get {
        return Right - Left; } } public int Height { get { return Bottom - Top; } } }

    private static int Main(string[] args)
    {
        const string targetPath = @"C:\Radon-Win11-Test\Radon.exe";
        string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Radon.exe");
        // An executable of that name beside the guard selects installed mode, which may start the
        // program and logs under local application data. Otherwise the fixed path is watched, the
        // program must already be running, and the log sits beside the guard.
        bool installedMode = File.Exists(localPath);
        string monitoredPath = installedMode ? localPath : targetPath;
        // Exit codes: 2 means no executable, 3 no process, 1 an exception, and 0 that the program
        // exited normally.
        if (!File.Exists(monitoredPath)) return 2;
        string reportPath = installedMode
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LorroTro", "Radon", "TimerWindowGuard.log")
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "timer-guard-report.txt");
        Process process = null;
        try
        {
            process = FindExistingRadon(monitoredPath);
            if (process == null && installedMode)
            {
                var start = new ProcessStartInfo(monitoredPath)
                {
                    WorkingDirectory = Path.GetDirectoryName(monitoredPath),
                    UseShellExecute = true
                };
                process = Process.Start(start);
            }
            if (process == null) return 3;
            TryLog(reportPath, DateTime.Now.ToString("s") + " Monitoring PID=" + process.Id);
            // WaitForExit(200) returns as soon as the process ends, so polls run at most every 200
            // ms and the loop leaves promptly.
            while (!process.HasExited)
            {
                ResizeTimerWindows(process.Id, reportPath);
                process.WaitForExit(200);
            }
            TryLog(reportPath, DateTime.Now.ToString("s") + " Radon exited");
            return 0;
        }
        catch (Exception ex)
        {
            TryLog(reportPath, DateTime.Now.ToString("s") + " Guard error: " + ex.Message);
            return 1;
        }
        finally
        {
            // This process is owned here, since FindExistingRadon disposes every candidate it does
            // not return.
            if (process != null) process.Dispose();
        }
    }

    private static void TryLog(string path, string line)
    {
        try
        {
            // Creating the directory first lets the first line land in a folder that does not
            // exist yet, and swallowing errors means logging never stops the guard.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, line + "\r\n");
        }
        catch { }
    }

    private static Process FindExistingRadon(string targetPath)
    {
        // Matching is by full executable path, ignoring case, so a same-named process from another
        // folder is not watched.
        foreach (Process candidate in Process.GetProcessesByName("Radon"))
        {
            try
            {
                if (string.Equals(candidate.MainModule.FileName, targetPath,
                    StringComparison.OrdinalIgnoreCase)) return candidate;
            }
            catch { }
            // Reading MainModule can throw for a process that cannot be inspected; such processes,
            // like non-matching ones, are disposed and skipped.
            candidate.Dispose();
        }
        return null;
    }

    /// <summary>
    /// Returns 2 to 7 for "Timer BE n neu" or "Timer BE n bearbeiten", else 0. For example, "Timer
    /// BE 3 neu" gives 3, while "Timer BE 12 neu" leaves suffix "2 neu" and gives 0.
    /// </summary>
    private static int TimerEditorLevel(string title)
    {
        const string prefix = "Timer BE ";
        if (!title.StartsWith(prefix, StringComparison.Ordinal) || title.Length <= prefix.Length) return 0;
        char levelChar = title[prefix.Length];
        string suffix = title.Substring(prefix.Length + 1);
        if (levelChar < '2' || levelChar > '7' || suffix != " neu" && suffix != " bearbeiten") return 0;
        return levelChar - '0';
    }

    private static void ResizeTimerWindows(int targetPid, string reportPath)
    {
        bool be1TimerVisible = false;
        List<IntPtr> outputDialogs = new List<IntPtr>();
        // The callback always returns true, so every top-level window is visited; hidden windows
        // and those of other processes are skipped.
        EnumWindows((window, ignored) =>
        {
            if (!IsWindowVisible(window)) return true;
            uint pid;
            GetWindowThreadProcessId(window, out pid);
            if ((int)pid != targetPid) return true;
            StringBuilder titleBuffer = new StringBuilder(256);
            GetWindowText(window, titleBuffer, titleBuffer.Capacity);
            string title = titleBuffer.ToString();
            if (title == "Timer BE 1 neu" || title == "Timer BE 1 bearbeiten")
                be1TimerVisible = true;
            // Dialogs are only collected here, because whether to correct them depends on a
            // level-1 timer window that may appear later in the enumeration.
            if (title == "Ausgänge")
            {
                if (SeenOutputDialogs.Add(window))
                    TryLog(reportPath, DateTime.Now.ToString("s") + " Ausgänge detected");
                outputDialogs.Add(window);
                return true;
            }
            int level = TimerEditorLevel(title);
            if (level == 0) return true;
            Rect windowRect, clientRect;
            if (!GetWindowRect(window, out windowRect) ||
                !GetClientRect(window, out clientRect)) return true;
            if (clientRect.Height >= MinimumClientHeightAt96Dpi) return true;
            // The client shortfall is added to the outer height. A 520 px client gives extraHeight
            // 80, so a 560 px window becomes 640, and later polls then skip it.
            int extraHeight = MinimumClientHeightAt96Dpi - clientRect.Height;
            if (!SetWindowPos(window, IntPtr.Zero, 0, 0, windowRect.Width,
                windowRect.Height + extraHeight, SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE)) return true;
            Rect after;
            if (GetClientRect(window, out after))
                TryLog(reportPath, DateTime.Now.ToString("s") + " " + title + " client " +
                    clientRect.Height + " -> " + after.Height + " px");
            return true;
        }, IntPtr.Zero);
        if (!be1TimerVisible)
            foreach (IntPtr dialog in outputDialogs) CorrectOutputDialog(dialog, reportPath);
    }

    /// <summary>
    /// Maps the child's top-left and bottom-right corners from screen coordinates into the parent's
    /// client coordinates.
    /// </summary>
    private static bool ChildRectInClient(IntPtr child, IntPtr parent, out Rect rect)
    {
        if (!GetWindowRect(child, out rect)) { rect = default(Rect); return false; }
        MapWindowPoints(IntPtr.Zero, parent, ref rect, 2);
        return true;
    }

    private static void CorrectOutputDialog(IntPtr dialog, string reportPath)
    {
        Rect client;
        if (!GetClientRect(dialog, out client)) return;
        IntPtr ok = IntPtr.Zero, cancel = IntPtr.Zero, lastText = IntPtr.Zero;
        Rect okRect = new Rect(), cancelRect = new Rect(), lastTextRect = new Rect();
        List<IntPtr> children = new List<IntPtr>();
        // EnumChildWindows also visits nested descendants, so only direct children are kept.
        EnumChildWindows(dialog, (child, ignored) =>
        {
            if (GetParent(child) == dialog) children.Add(child);
            return true;
        }, IntPtr.Zero);
        foreach (IntPtr child in children)
        {
            Rect rect;
            if (!ChildRectInClient(child, dialog, out rect)) continue;
            StringBuilder titleBuffer = new StringBuilder(64);
            GetWindowText(child, titleBuffer, titleBuffer.Capacity);
            // Stripping "&" removes mnemonic markers, so "&OK" still matches.
            string title = titleBuffer.ToString().Replace("&", "");
            if (title == "OK") { ok = child; okRect = rect; }
            else if (title == "Abbrechen") { cancel = child; cancelRect = rect; }
        }
        if (ok == IntPtr.Zero || cancel == IntPtr.Zero) return;
        // With a 400 px client and the lower button bottom at 398, currentMargin is 2 and
        // correction is 6.
        int buttonBottom = Math.Max(okRect.Bottom, cancelRect.Bottom);
        int currentMargin = client.Height - buttonBottom;
        int correction = MinimumButtonBottomMargin - currentMargin;
        if (correction <= 0) return;
        // An oversized correction is only logged, and nothing is moved.
        if (correction > MaximumOutputCorrection)
        {
            TryLog(reportPath, DateTime.Now.ToString("s") + " Ausgänge correction exceeds safe limit: " + correction + " px");
            return;
        }
        // Continuing the example with the buttons' top at 370, the text must end by 370 - 6 - 6 =
        // 358.
        int requiredTextBottom = Math.Min(okRect.Top, cancelRect.Top) - correction - MinimumTextButtonGap;
        foreach (IntPtr child in children)
        {
            if (child == ok || child == cancel) continue;
            Rect candidateRect;
            if (!ChildRectInClient(child, dialog, out candidateRect)) continue;
            // Candidates must be wide, at least 30 px tall, start in the lower half and start
            // above the buttons' new tops; the one with the lowest top wins.
            if (candidateRect.Width < client.Width / 2 || candidateRect.Height < 30 ||
                candidateRect.Top < client.Height / 2 || candidateRect.Top >= requiredTextBottom + MinimumTextButtonGap) continue;
            if (lastText == IntPtr.Zero || candidateRect.Top > lastTextRect.Top)
            {
                lastText = child;
                lastTextRect = candidateRect;
            }
        }
        if (lastText != IntPtr.Zero && lastTextRect.Bottom > requiredTextBottom)
        {
            int height = requiredTextBottom - lastTextRect.Top;
            // If shrinking would leave the control under 30 px, the whole correction is abandoned
            // and the buttons stay put.
            if (height < 30) return;
            if (!SetWindowPos(lastText, IntPtr.Zero, lastTextRect.Left, lastTextRect.Top,
                lastTextRect.Width, height, SWP_NOZORDER | SWP_NOACTIVATE)) return;
        }
        const uint flags = SWP_NOZORDER | SWP_NOACTIVATE;
        // SWP_NOSIZE is not set, so the current size is passed explicitly along with the new
        // client-coordinate position.
        if (!SetWindowPos(ok, IntPtr.Zero, okRect.Left, okRect.Top - correction,
            okRect.Width, okRect.Height, flags)) return;
        // If either move fails, the method returns without logging.
        if (!SetWindowPos(cancel, IntPtr.Zero, cancelRect.Left, cancelRect.Top - correction,
            cancelRect.Width, cancelRect.Height, flags)) return;
        TryLog(reportPath, DateTime.Now.ToString("s") + " Ausgänge buttons moved up " + correction + " px");
    }
}
