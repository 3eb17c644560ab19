using System;
using System.IO;
using System.Text.Json;

namespace RenteZo.Data;

/// <summary>保存的登录凭证（明文落盘）。</summary>
public sealed record Credentials(string UserId, string ImToken, string ChatToken, string Nickname);

/// <summary>
/// Session files are overwritten whole on save, and every read or delete failure is swallowed, so
/// callers only ever see "signed in" or "not".
/// </summary>
public static class SessionStore
{
    const string FileName = "rentezo_session.json";

    static string FilePath => Path.Combine(ApplicationDataCompat.LocalFolderPath, FileName);

    public static void Save(Credentials c)
    {
        // Creates the folder before the first write; this is a no-op when it already exists.
        Directory.CreateDirectory(ApplicationDataCompat.LocalFolderPath);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(c));
    }

    public static Credentials? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // A missing, unreadable or malformed file all give null, which reads as signed out.
            return JsonSerializer.Deserialize<Credentials>(File.ReadAllText(FilePath));
        }
        catch { return null; }
    }

    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }
}

/// <summary>本地数据目录：packaged 下走 ApplicationData，非 packaged 降级到 %LOCALAPPDATA%\RenteZo。</summary>
internal static class ApplicationDataCompat
{
    public static string LocalFolderPath
    {
        get
        {
            // Throws outside a packaged app, which drops to the per-user folder below. Off Windows WinRT is not touched:
            // the failed activation leaves an object whose finalizer would crash the process.
            try { return OperatingSystem.IsWindows() ? Windows.Storage.ApplicationData.Current.LocalFolder.Path : throw new PlatformNotSupportedException(); }
            catch
            {
                var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenteZo");
                Directory.CreateDirectory(p);
                return p;
            }
        }
    }
}
