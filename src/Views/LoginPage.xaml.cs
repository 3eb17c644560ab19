/*
 * Login page that owns a LoginViewModel, moves to ShellPage when that view model raises LoggedIn,
 * and lets the user switch the interface language. A language click applies the new language and
 * navigates to a fresh LoginPage, whose constructor then highlights the active language's button.
 * The public helpers turn an integer mode (1 register, 2 reset password, anything else login) and
 * a countdown into localized text.
 */
using RenteZo.Data;
using RenteZo.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace RenteZo.Views
{
    public sealed partial class LoginPage : Page
    {
        public LoginViewModel ViewModel { get; } = new LoginViewModel();

        public LoginPage()
        {
            InitializeComponent();
            Effects.AttachPressScale(SubmitBtn, 0.97f);
            // The handler stays attached for the page's lifetime, so every LoggedIn raised by this
            // view model navigates the frame.
            ViewModel.LoggedIn += () => Frame.Navigate(typeof(ShellPage));
            HighlightLang();
        }

        private void OnLangClick(object sender, RoutedEventArgs e)
        {
            string lang = (sender as FrameworkElement)?.Tag as string;
            // A button with no Tag, or the already active language, returns early so the page is
            // not rebuilt for nothing.
            if (string.IsNullOrEmpty(lang) || lang == Localization.Lang)
            {
                return;
            }
            Localization.Apply(lang, true);
            // Navigating to a new LoginPage rebuilds every string in the new language and reruns
            // HighlightLang.
            Frame?.Navigate(typeof(LoginPage));
        }

        private void HighlightLang()
        {
            Brush accent = (Brush)Application.Current.Resources["EEAccentBrush"];
            Brush onAccent = (Brush)Application.Current.Resources["EEOnAccentBrush"];
            Button current;
            switch (Localization.Lang)
            {
                case Localization.LangEn:
                    current = LangEnBtn;
                    break;
                case Localization.LangZhHk:
                    current = LangHkBtn;
                    break;
                // Any language other than the English and Hong Kong constants falls through to
                // LangZhBtn.
                default:
                    current = LangZhBtn;
                    break;
            }
            // Only the active button gets the accent brushes; the other buttons keep whatever they
            // already had.
            current.Background = accent;
            current.Foreground = onAccent;
        }

        public bool Negate(bool v)
        {
            return !v;
        }

        public string GetSubmitLabel(int mode)
        {
            string key;
            switch (mode)
            {
                case 1:
                    key = "register";
                    break;
                case 2:
                    key = "resetPassword";
                    break;
                default:
                    key = "login";
                    break;
            }
            return Localization.Localize(key);
        }

        public string GetPasswordPlaceholder(int mode)
        {
            return Localization.Localize(mode == 2 ? "newPassword" : "password");
        }

        public string GetBackLabel(int mode)
        {
            return Localization.Localize(mode == 1 ? "hasAccount" : "backToLogin");
        }

        public string GetSendCodeLabel(int countdown)
        {
            // Zero or a negative countdown offers "sendCode"; for example, countdown 30 formats
            // "resendIn" with 30.
            if (countdown <= 0)
            {
                return Localization.Localize("sendCode");
            }
            return Localization.FormatText("resendIn", new object[] { countdown });
        }
    }
}
