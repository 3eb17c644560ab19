using System.Security.Cryptography;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenteZo.Data;
using RenteZo.Im;

namespace RenteZo.ViewModels;

/// <summary>
/// 登录 / 注册 / 重置密码。Mode 0 = 账号（邮箱）+ 密码登录，1 = 邮箱验证码注册，2 = 邮箱验证码重置密码。
/// </summary>
public sealed partial class LoginViewModel : ObservableObject
{
    /// <summary>Seconds before another code may be requested when the server names no retryAfter.</summary>
    const int ResendSeconds = 60;

    static readonly string[] ErrKeys =
    {
        "errInvalidEmail", "errEmailTaken", "errEmailNotFound", "errRateLimit", "errCodeWrong",
        "errCodeExpired", "errTooManyTries", "errSendFailed", "errRegisterFailed", "errResetFailed",
    };

    readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    int _countdownRun;

    /// <summary>Raised on the thread that created the view model once the session is saved.</summary>
    public event Action? LoggedIn;

    [ObservableProperty] private string account = "";
    [ObservableProperty] private string email = "";
    [ObservableProperty] private string password = "";
    [ObservableProperty] private string nickname = "";
    [ObservableProperty] private string code = "";
    [ObservableProperty] private string errorText = "";
    [ObservableProperty] private string infoText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoginMode), nameof(IsRegisterMode), nameof(NeedsCode))]
    private int mode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSendCode))]
    private int countdown;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSendCode))]
    private bool isBusy;

    public bool CanSendCode => Countdown <= 0 && !IsBusy;
    public bool IsLoginMode => Mode == 0;
    public bool IsRegisterMode => Mode == 1;
    public bool NeedsCode => Mode != 0;

    [RelayCommand]
    private void GoRegister() => SwitchMode(1);

    [RelayCommand]
    private void GoReset() => SwitchMode(2);

    [RelayCommand]
    private void GoLogin() => SwitchMode(0);

    private void SwitchMode(int m)
    {
        ErrorText = "";
        InfoText = "";
        Code = "";
        Mode = m;
    }

    [RelayCommand]
    private async Task SendCodeAsync()
    {
        ErrorText = "";
        InfoText = "";
        var mail = Email.Trim();
        if (EmailError(mail) is { } bad) { ErrorText = Localization.Localize(bad); return; }
        IsBusy = true;
        try
        {
            await BridgeApi.EmailSendCodeAsync(mail, Mode == 1 ? "register" : "reset");
            InfoText = Localization.Localize("codeSent");
            StartCountdown(ResendSeconds);
        }
        catch (BridgeApi.AuthException ex)
        {
            ErrorText = MessageOf(ex);
            if (ex.RetryAfter > 0) StartCountdown(ex.RetryAfter);
        }
        catch (Exception ex) { ErrorText = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        ErrorText = "";
        InfoText = "";
        var mail = (Mode == 0 ? Account : Email).Trim();
        var vcode = Code.Trim();
        var bad = EmailError(mail)
                  ?? (Password.Length == 0 ? "needPassword"
                  : Mode != 0 && Password.Length < 6 ? "pwdTooShort"
                  : Mode != 0 && vcode.Length == 0 ? "needCode" : null);
        if (bad != null) { ErrorText = Localization.Localize(bad); return; }

        IsBusy = true;
        try
        {
            var md5 = Md5Hex(Password);
            var r = Mode switch
            {
                1 => await BridgeApi.EmailRegisterAsync(mail, vcode, md5, Nickname.Trim()),
                2 => await BridgeApi.EmailResetAsync(mail, vcode, md5),
                _ => await BridgeApi.EmailLoginAsync(mail, md5),
            };
            if (!r.LoggedIn || r.UserId.Length == 0 || r.ImToken.Length == 0)
            {
                // A reset that signs nobody in sends the user back to log in with the new password.
                if (Mode == 2) { SwitchMode(0); Account = mail; Password = ""; InfoText = Localization.Localize("resetDone"); }
                else ErrorText = Localization.Localize(Mode == 1 ? "errRegisterFailed" : "imLoginFailed");
                return;
            }
            await SignInAsync(r);
        }
        catch (BridgeApi.AuthException ex) { ErrorText = MessageOf(ex); }
        catch (Exception ex) { ErrorText = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>The fresh sign-in path, the same steps as MainWindow.AutoLoginAsync plus saving the session.</summary>
    private async Task SignInAsync(BridgeApi.EmailAuthResult r)
    {
        bool ok;
        try { ok = await IMService.Shared.LoginAsync(r.UserId, r.ImToken); }
        catch { ok = false; }
        if (!ok) { ErrorText = Localization.Localize("imLoginFailed"); return; }

        // A new account has the nickname just typed; a sign-in takes the one the IM server holds.
        string nick = Mode == 1 ? Nickname.Trim() : "";
        if (nick.Length == 0)
            try { nick = (string?)(await IMService.Shared.GetSelfUserInfoAsync())?["nickname"] ?? ""; }
            catch { }
        SessionStore.Save(new Credentials(r.UserId, r.ImToken, r.ChatToken, nick));
        E2E.E2E.SetActiveUser(r.UserId);
        // A key setup failure does not undo the sign-in, as on auto-login.
        try { await E2E.E2E.EnsureKeysAsync(r.ImToken, r.UserId); } catch { }
        Password = "";
        Code = "";
        if (_ui != null) _ui.Post(_ => LoggedIn?.Invoke(), null);
        else LoggedIn?.Invoke();
    }

    /// <summary>Counts down once a second; a newer start replaces a running one.</summary>
    private async void StartCountdown(int seconds)
    {
        var run = ++_countdownRun;
        Countdown = seconds;
        while (Countdown > 0)
        {
            await Task.Delay(1000);
            if (run != _countdownRun) return;
            Countdown--;
        }
    }

    /// <summary>The key of what is wrong with an email, or null when it looks like one.</summary>
    private static string? EmailError(string mail)
    {
        if (mail.Length == 0) return "needEmail";
        var at = mail.IndexOf('@');
        return at > 0 && at == mail.LastIndexOf('@') && mail.IndexOf('.', at) > at + 1 && !mail.EndsWith('.')
               && !mail.Any(char.IsWhiteSpace) ? null : "errInvalidEmail";
    }

    /// <summary>
    /// The server's code names an err* key ("code_wrong", "CODE_WRONG" and "errCodeWrong" all name
    /// errCodeWrong, "rate_limited" errRateLimit); a code no key names shows the server's message.
    /// </summary>
    private static string MessageOf(BridgeApi.AuthException ex)
    {
        var c = new string(ex.Code.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        if (c.StartsWith("err")) c = c[3..];
        var key = c.Length == 0 ? null : ErrKeys.FirstOrDefault(k => c.StartsWith(k[3..].ToLowerInvariant()));
        return key != null ? Localization.Localize(key) : ex.Message;
    }

    /// <summary>The password as the bridge expects it: lower-case hex MD5 of its UTF-8 bytes.</summary>
    private static string Md5Hex(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
}
