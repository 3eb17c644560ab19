using System.Security.Cryptography;
using System.Text;
using RenteZo.Data;
using RenteZo.Stubs;

namespace RenteZo.Tests;

/// <summary>The bridge stand-in (stubs/Bridge) started once in this process; the three host settings point at it.</summary>
static class BridgeEnv
{
    static readonly Lazy<BridgeServer> Started = new(() =>
    {
        var s = BridgeStub.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("RENTEZO_BRIDGE_URL", s.BridgeUrl);
        Environment.SetEnvironmentVariable("RENTEZO_IM_API_URL", s.ImApiUrl);
        Environment.SetEnvironmentVariable("RENTEZO_UPDATE_URL", s.UpdateUrl);
        return s;
    });
    static int _seq;

    public static BridgeServer Server => Started.Value;

    public static string NewEmail() => $"user{Environment.ProcessId}x{Interlocked.Increment(ref _seq)}@mail.test";

    public static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    /// <summary>Registers a new user with the e-mailed code through BridgeApi; returns its credentials.</summary>
    public static async Task<Credentials> SignUpAsync(string nickname, string password = "secret1")
    {
        var email = NewEmail();
        await BridgeApi.EmailSendCodeAsync(email, "register");
        var r = await BridgeApi.EmailRegisterAsync(email, Server.LastCode(email)!, Md5(password), nickname);
        return new Credentials(r.UserId, r.ImToken, r.ChatToken, nickname);
    }
}
