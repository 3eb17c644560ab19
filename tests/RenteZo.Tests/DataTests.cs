/*
 * Checks Localization's fallback and stored language, LocalKv's per-account scoping and its
 * recovery from a half-written file, and UpdateChecker's version ordering. Each test puts the
 * language, scope or stored keys back in a finally block, because these are static and would
 * otherwise carry into later tests.
 */
using System.Reflection;
using RenteZo.Data;
using Xunit;

namespace RenteZo.Tests;

public class DataTests
{
    [Fact]
    public void Localize_falls_back_from_the_language_to_the_key()
    {
        // Apply with persist false only switches the current language. The finally resets it to
        // LangZh so the change does not leak out.
        try
        {
            Localization.Apply(Localization.LangZhHk, persist: false);
            Assert.Equal("確定", Localization.Localize("ok"));
            Localization.Apply(Localization.LangZh, persist: false);
            Assert.Equal("确定", Localization.Localize("ok"));
            Localization.Apply(Localization.LangEn, persist: false);
            Assert.Equal("OK", Localization.Localize("ok"));
            Assert.Equal("noSuchKey", Localization.Localize("noSuchKey"));
        }
        finally { Localization.Apply(Localization.LangZh, persist: false); }
    }

    [Fact]
    public void Apply_turns_an_unknown_code_into_English_and_Load_reads_it_back()
    {
        try
        {
            // zh-CN is not a known code, so Apply falls back to English and, persisting by
            // default, stores LangEn as the global KLang value.
            Localization.Apply("zh-CN");
            Assert.Equal(Localization.LangEn, Localization.Lang);
            Assert.Equal(Localization.LangEn, LocalKv.GetGlobalString(Localization.KLang));
            Localization.Apply(Localization.LangZhHk, persist: false);
            // The language was switched to zh-HK without persisting, so getting English back shows
            // that Load reads the stored value, not the current one.
            Localization.Load();
            Assert.Equal(Localization.LangEn, Localization.Lang);
        }
        finally
        {
            LocalKv.Remove(Localization.KLang);
            Localization.Apply(Localization.LangZh, persist: false);
        }
    }

    [Fact]
    public void LocalKv_scope_prefixes_keys_per_account()
    {
        try
        {
            // Plain keys belong to the current scope. Each account sees only its own d: keys, and
            // KeysWithPrefix returns them without the scope.
            LocalKv.SetScope("u1");
            LocalKv.SetString("d:a", "1");
            LocalKv.SetScope("u2");
            LocalKv.SetString("d:b", "2");
            Assert.Equal(new[] { "d:b" }, LocalKv.KeysWithPrefix("d:"));
            Assert.Null(LocalKv.GetString("d:a"));
            LocalKv.SetScope("u1");
            Assert.Equal(new[] { "d:a" }, LocalKv.KeysWithPrefix("d:"));
            Assert.Equal("1", LocalKv.GetString("d:a"));
        }
        finally { LocalKv.SetScope(null); }
    }

    [Fact]
    public void LocalKv_keeps_the_stored_values_when_the_file_could_not_be_read_at_first()
    {
        var path = Path.Combine(ApplicationDataCompat.LocalFolderPath, "rentezo_kv.json");
        // Resets LocalKv's private cache and read flag through reflection, so the next call reads
        // the file again as at startup.
        static void Unload()
        {
            typeof(LocalKv).GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
            typeof(LocalKv).GetField("_read", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        }
        try
        {
            LocalKv.SetGlobalString("t:kept", "1");
            var whole = File.ReadAllText(path);
            // Dropping the last three characters leaves the JSON unreadable, so the reload finds
            // no stored values.
            File.WriteAllText(path, whole[..^3]);   // half written when it is first read
            Unload();
            Assert.Null(LocalKv.GetGlobalString("t:kept"));
            File.WriteAllText(path, whole);
            // With the file whole again, a write after the failed read must keep what the file
            // holds. Both values survive the next reload.
            LocalKv.SetGlobalString("t:new", "2");
            Unload();
            Assert.Equal(("1", "2"), (LocalKv.GetGlobalString("t:kept"), LocalKv.GetGlobalString("t:new")));
        }
        finally { LocalKv.Remove("t:kept"); LocalKv.Remove("t:new"); }
    }

    /// <summary>
    /// Expected signs of Compare: a missing segment counts as 0, 10 ranks above 9, a -beta suffix
    /// stays below the next patch, and v2.0 ranks below 1.0.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("1.10.0", "1.9.9", 1)]
    [InlineData("1.2.3-beta", "1.2.4", -1)]
    [InlineData("v2.0", "1.0", -1)]
    public void UpdateChecker_compares_numeric_segments(string a, string b, int sign)
        => Assert.Equal(sign, Math.Sign(UpdateChecker.Compare(a, b)));
}
