/*
 * Turns launch at Windows sign-in on or off for the current user through an HKCU Run value named
 * M-Storage that holds the executable path. IsEnabled is true only when that value, with
 * surrounding spaces and quotes trimmed, equals this process's path ignoring case, so an entry
 * pointing at another copy reads as off. SetEnabled writes the path, quoted when needed, or
 * deletes the value.
 */
using System;
using System.Diagnostics;

namespace ElroVio.Services;

/// <summary>
/// Windows Başlangıçta çalıştırma — HKCU Run
/// </summary>
public static class WindowsStartupService
{
    private const string RunSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "M-Storage";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunSubKey, writable: false);
            if (key?.GetValue(ValueName) is not string regValue || string.IsNullOrWhiteSpace(regValue))
                return false;
            var exe = GetExecutablePath();
            if (string.IsNullOrEmpty(exe))
                return false;
            // Trimming strips the quotes SetEnabled adds; a value that carries arguments after the
            // path does not match.
            var cmd = regValue.Trim().Trim('"');
            return cmd.Equals(exe, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static void SetEnabled(bool enable)
    {
        // CreateSubKey opens or creates the key. Unlike in IsEnabled, registry exceptions here are
        // not caught and reach the caller.
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunSubKey, writable: true);
        if (key == null)
            return;
        if (!enable)
        {
            try
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            catch
            {
                /* ignore */
            }

            return;
        }

        var exe = GetExecutablePath();
        if (string.IsNullOrEmpty(exe))
            return;
        // A path containing spaces is quoted so that the command is not split at the first space.
        var value = exe.Contains(' ') ? "\"" + exe + "\"" : exe;
        key.SetValue(ValueName, value);
    }

    private static string GetExecutablePath()
    {
        try
        {
            // Environment.ProcessPath is tried first and MainModule is the fallback; an empty
            // result means the path is unknown, and then SetEnabled writes nothing and IsEnabled
            // reports false.
            var p = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(p))
                return p;
        }
        catch
        {
            /* ignore */
        }

        try
        {
            using var process = Process.GetCurrentProcess();
            return process.MainModule?.FileName ?? "";
        }
        catch
        {
            return "";
        }
    }
}
