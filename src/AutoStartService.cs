/*
 * Turns starting the program at the current user's logon on and off through the registry, and
 * reports whether it is on. Enabling and disabling report failure as false instead of throwing.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CloudMonitor;

/// <summary>
/// Autostart is the value "CloudMonitor" under the current user's Run key, holding the quoted path
/// of the executable.
/// </summary>
public static class AutoStartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "CloudMonitor";

    public static bool IsAutoStartEnabled()
    {
        using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // A missing Run key gives null here, which reads as off.
        return key?.GetValue(ValueName) != null;
    }

    public static bool EnableAutoStart()
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            // The quotes keep a path that contains spaces as one command.
            key.SetValue(ValueName, "\"" + Application.ExecutablePath + "\"");
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool DisableAutoStart()
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            // Passing false makes deleting an absent value a no-op, so disabling twice still
            // returns true.
            key?.DeleteValue(ValueName, false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
