using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RenteZo.Views;

public sealed partial class ChatPage : Page
{
    // The XAML's handlers, each joined to the method that is its body.
    private void OnAiSummary(object sender, RoutedEventArgs e) => ShowSummaryAsync();
    private void OnChatSearch(object sender, RoutedEventArgs e) => ShowSearchAsync();
    private void OnSharedMedia(object sender, RoutedEventArgs e) => SharedMedia_Click(sender, e);
    private void OnSchedule(object sender, RoutedEventArgs e) => OnScheduleClick(sender, e);
    private void OnGroupMembers(object sender, RoutedEventArgs e) => ShowGroupMembers(sender, e);
    private void OnRenameGroup(object sender, RoutedEventArgs e) => Rename_Click(sender, e);
    private void OnGroupAnnouncement(object sender, RoutedEventArgs e) => OnGroupNoticeAsync();
    private void OnGroupSettings(object sender, RoutedEventArgs e) => ShowGroupSettings(sender, e);
    private void OnQuitGroup(object sender, RoutedEventArgs e) => Quit_Click(sender, e);
    private void OnDismissGroup(object sender, RoutedEventArgs e) => OnDismissGroupClicked(sender, e);
    private void OnBatchDelete(object sender, RoutedEventArgs e) => DeleteSelectedAsync();
    // A bar closed by hand clears its text, so the same toast or safety code opens it again.
    private void OnToastClosed(InfoBar sender, InfoBarClosedEventArgs e) => ViewModel.Toast = "";
    private void OnSafetyCodeClosed(InfoBar sender, InfoBarClosedEventArgs e) => ViewModel.SafetyCode = "";
}
