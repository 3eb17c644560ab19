/*
 * Turns launch at sign-in on or off for the current user by adding or deleting a named value under
 * the per-user Run registry key, and reports whether a non-empty value is present; every registry
 * exception is swallowed and reported as false.
 */
using System;
using Microsoft.Win32;

namespace RenteZo.Data;

/// <summary>
/// 开机自启，写 HKCU\Software\Microsoft\Windows\CurrentVersion\Run。
/// </summary>
public static class Startup
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "RenteZo";

    public static bool IsEnabled()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            return k?.GetValue(ValueName) is string s && s.Length > 0;
        }
        catch { return false; }
    }

    /// <returns>true 成功；false 写注册表失败</returns>
    public static bool SetEnabled(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            if (k == null) return false;
            if (on)
            {
                var exe = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exe)) return false;
                // The executable path is wrapped in quotes so a folder containing spaces is still
                // read as a single command.
                k.SetValue(ValueName, "\"" + exe + "\"");
            }
            else k.DeleteValue(ValueName, throwOnMissingValue: false);
            return true;
        }
        catch { return false; }
    }
}
