using RenteZo.Data;
using RenteZo.Im;
using RenteZo.Stubs;
using RenteZo.ViewModels;
using Xunit;

namespace RenteZo.Tests;

public class LoginViewModelTests
{
    static BridgeServer Server => BridgeEnv.Server;

    /// <summary>
    /// Switches the view model to registration, requests a code for the email and checks the
    /// codeSent notice before returning the view model.
    /// </summary>
    static async Task<LoginViewModel> CodeSentAsync(string email)
    {
        var vm = new LoginViewModel();
        vm.GoRegisterCommand.Execute(null);
        vm.Email = email;
        await vm.SendCodeCommand.ExecuteAsync(null);
        Assert.Equal(Localization.Localize("codeSent"), vm.InfoText);
        return vm;
    }

    [Fact]
    public Task RegisterWithEmailedCode_ThenSignIn_SavesSessionAndPublishesKey() => UiThread.RunAsync(async () =>
    {
        SessionStore.Clear();
        var email = BridgeEnv.NewEmail();
        var vm = await CodeSentAsync(email);
        vm.Password = "secret1";
        vm.Nickname = "Ann";
        vm.Code = Server.LastCode(email)!;
        var registered = TestEnv.Tcs<bool>();
        vm.LoggedIn += () => registered.TrySetResult(true);
        await vm.SubmitCommand.ExecuteAsync(null);
        await TestEnv.Within(registered);

        var s = SessionStore.Load()!;
        Assert.Equal(IMService.Shared.UserId, s.UserId);
        Assert.NotEmpty(s.ImToken);
        Assert.NotEmpty(s.ChatToken);
        Assert.Equal("Ann", s.Nickname);
        // Registration must have published at least one key for the new user.
        var keys = await BridgeApi.KeysDevicesAsync(s.ImToken, s.UserId, [s.UserId]);
        Assert.NotEmpty(keys[s.UserId]);

        SessionStore.Clear();
        // With the session cleared, signing in needs only the email as Account and the password.
        var login = new LoginViewModel { Account = email, Password = "secret1" };
        var signedIn = TestEnv.Tcs<bool>();
        login.LoggedIn += () => signedIn.TrySetResult(true);
        await login.SubmitCommand.ExecuteAsync(null);
        await TestEnv.Within(signedIn);
        Assert.Equal(s.UserId, SessionStore.Load()?.UserId);
        Assert.Equal(s.UserId, IMService.Shared.UserId);
    });

    [Fact]
    public Task WrongCode_ShowsErrCodeWrong_AndSavesNothing() => UiThread.RunAsync(async () =>
    {
        SessionStore.Clear();
        var email = BridgeEnv.NewEmail();
        var vm = await CodeSentAsync(email);
        vm.Password = "secret1";
        // Picks whichever of the two codes differs from the one issued, so the code entered is
        // always wrong.
        vm.Code = Server.LastCode(email) == "000000" ? "111111" : "000000";
        vm.LoggedIn += () => Assert.Fail("signed in with a wrong code");
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal(Localization.Localize("errCodeWrong"), vm.ErrorText);
        Assert.Null(SessionStore.Load());
    });

    [Fact]
    public Task SecondCodeRequestInsideRateLimit_SetsCountdownFromRetryAfter() => UiThread.RunAsync(async () =>
    {
        var was = Server.ResendAfterSeconds;
        Server.ResendAfterSeconds = 45;
        try
        {
            var vm = await CodeSentAsync(BridgeEnv.NewEmail());
            await vm.SendCodeCommand.ExecuteAsync(null);
            Assert.Equal(Localization.Localize("errRateLimit"), vm.ErrorText);
            // The second request within 45 seconds is refused. The countdown comes from the
            // server's retry-after value and may already have dropped by a second.
            Assert.InRange(vm.Countdown, 44, 45);
            Assert.False(vm.CanSendCode);
        }
        finally { Server.ResendAfterSeconds = was; }
    });
}
