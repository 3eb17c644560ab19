/*
 * Downloads a JSON update manifest, from an environment-variable override or a built-in address,
 * and decides whether a newer version is offered and whether installing it is mandatory. A failed
 * download or parse, a field of the wrong type, a missing version or url, or a version not above
 * the hard-coded local one all yield null. Compare provides the numeric segment ordering used for
 * both checks.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace RenteZo.Data;

/// <summary>
/// 拉取官网更新清单。
/// 清单是单一 JSON：
///   { "version": "1.2.3", "minVersion":"1.0.0", "url": "<安装包 URL>", "notes": "..." }
/// 比较本地版本与 version：本地更旧才返回更新信息；本地低于 minVersion 时为强制更新。
/// </summary>
public static class UpdateChecker
{
    static string ManifestUrl => Environment.GetEnvironmentVariable("RENTEZO_UPDATE_URL") ?? "https://zallevia.com/downloads/windows.json";

    public sealed record UpdateInfo(string Version, string Url, string Notes, bool Force);

    /// <summary>返回 null = 当前已是最新（或本地不可比）。</summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            var manifest = JsonNode.Parse(await Net.DownloadBytesAsync(ManifestUrl, ct).ConfigureAwait(false))?.AsObject();
            if (manifest is null) return null;
            var version = manifest["version"]?.GetValue<string>() ?? "";
            var min     = manifest["minVersion"]?.GetValue<string>() ?? "";
            var url     = manifest["url"]?.GetValue<string>() ?? "";
            var notes   = manifest["notes"]?.GetValue<string>() ?? "";
            if (version.Length == 0 || url.Length == 0) return null;

            var local = "1.1.0"; // 与工程 AssemblyVersion 保持一致
            // Only a strictly newer version is returned; an equal or older manifest version means
            // up to date.
            if (Compare(version, local) <= 0) return null;

            // An empty minVersion never forces; otherwise the update is forced when the local
            // version is below it, e.g. min "1.2" against local "1.1.0" compares 2 > 1 and gives
            // true.
            bool force = min.Length > 0 && Compare(min, local) > 0;
            return new UpdateInfo(version, url, notes, force);
        }
        catch { return null; }
    }

    /// <summary>v1.2 vs 1.1-dev 比较：按 '.' 分段取数字，-/+ 截断。</summary>
    public static int Compare(string a, string b)
    {
        // Each segment keeps its leading digits; a segment with none, such as "dev" or an empty
        // one, becomes -1 and ends the list, so "1.1-dev" parses to [1, 1].
        static int[] Parts(string v) => v
            .Split('.', '-', '+')
            .Select(s => { var d = new string(s.TakeWhile(char.IsDigit).ToArray()); return int.TryParse(d, out var n) ? n : -1; })
            .TakeWhile(n => n >= 0)
            .ToArray();
        var pa = Parts(a); var pb = Parts(b);
        // The shorter list is padded with zeros, so "1.1" equals "1.1.0", and the first differing
        // segment decides numerically, so "1.10" is greater than "1.9".
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var x = i < pa.Length ? pa[i] : 0;
            var y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }
}
