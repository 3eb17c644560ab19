/*
 * Holds the small helper objects behind ChatPage's callbacks: a singleton with reusable delegate
 * slots for message, JSON and control filters, and per-dialog state objects whose handlers record
 * a choice and then hide the dialog. Picker handlers write into a shared holder, so the code that
 * shows the dialog reads the holder after it closes; a value left null means no option was
 * clicked. The bot dialog context rebuilds its rows from the list the server returns after each
 * toggle. The search dialog reruns a search on Enter, on a click or on a type change, and jumps to
 * the first message of a chosen day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using RenteZo.Data;
using RenteZo.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace RenteZo.Views;

public sealed partial class ChatPage : Page
{
    /// <summary>
    /// Nullable static delegate slots plus a single shared Instance whose methods can fill them; a
    /// slot stays null until something assigns it, so callers must check.
    /// </summary>
    [Serializable]
    private sealed class CallbackCache
    {
        public static Func<string, TextBlock>? TextBlockFactory;
        public static Func<JsonObject, MentionItem>? MentionItemFactory;
        public static Func<JsonObject, bool>? JsonObjectPredicate;
        public static Func<ChatMessage, bool>? SelectedMessageFilter;
        public static Func<ChatMessage, bool>? ChatMessageFilter;
        public static Func<ChatMessage, bool>? ChatMessageCheck;
        public static Func<ChatMessage, long>? MessageSendTimeSelector;
        public static Func<ChatMessage, bool>? MessageMatchFilter;
        public static Func<ChatMessage, bool>? MessageActiveFilter;
        public static Func<string, string>? StringTrimmer;
        public static Func<string, bool>? NonEmptyStringFilter;
        public static Func<(CheckBox, RadioButton), int, int>? CheckedIndexSelector;
        public static Func<int, bool>? NonNegativeFilter;
        public static Func<BridgeApi.ScheduleItem, bool>? ScheduleItemFilter;
        public static Func<(string, int[], bool), string>? TupleFirstSelector;
        public static Func<JsonObject, IEnumerable<JsonObject>>? MessageListSelector;
        public static Func<JsonObject, long>? SendTimeSelector;
        public static Func<JsonObject, bool>? JsonObjectFilter;
        public static Func<JsonObject, IEnumerable<JsonObject>>? MessageListOrEmptySelector;
        public static Func<JsonObject, long>? SendTimeFallbackSelector;
        public static Func<JsonObject, string>? UserIdSelector;
        public static Func<FriendItem, string>? FriendUserIdSelector;
        public static readonly CallbackCache Instance = new CallbackCache();

        internal TextBlock CreateCaptionBlock(string s) =>
            new TextBlock { Text = s, FontSize = 30, Margin = new Thickness(4) };
        internal bool IsMessageSelected(ChatMessage m) => m.IsSelected;
        internal string TrimText(string s) => s.Trim();
        internal bool IsNonEmpty(string s) => s.Length > 0;
        /// <summary>
        /// The CheckBox's IsChecked wins; the RadioButton is consulted only when the CheckBox is
        /// null or its state is indeterminate. For example (null, checked radio) at index 3 gives 3
        /// and an unchecked pair gives -1, which IsNonNegative then filters out.
        /// </summary>
        internal int ResolveCheckedIndex((CheckBox, RadioButton) t, int i) =>
            (t.Item1?.IsChecked ?? t.Item2?.IsChecked) == true ? i : -1;
        internal bool IsNonNegative(int i) => i >= 0;
        /// <summary>
        /// A null Status matches neither pattern, so it is treated as not pending.
        /// </summary>
        internal bool IsPendingOrEmptyStatus(BridgeApi.ScheduleItem x) => x.Status is "" or "pending";
        internal string GetFirstItem((string, int[], bool) t) => t.Item1;
        /// <summary>
        /// A missing "messageList" yields an empty sequence and non-object entries are skipped; a
        /// value that is present but not an array makes AsArray throw.
        /// </summary>
        internal IEnumerable<JsonObject> GetMessageList(JsonObject g) =>
            g["messageList"]?.AsArray().OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();
        /// <summary>
        /// A missing or JSON-null sendTime counts as 0, so such entries sort as the oldest.
        /// </summary>
        internal long GetSendTime(JsonObject o) => (long?)o["sendTime"] ?? 0;
        internal bool ContainsLink(JsonObject o) =>
            ((string?)o["textElem"]?["content"] ?? (string?)o["quoteElem"]?["text"] ?? "")
                .Contains("http", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Behaves exactly like GetMessageList.
        /// </summary>
        internal IEnumerable<JsonObject> GetMessageListOrEmpty(JsonObject g) =>
            g["messageList"]?.AsArray().OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();
        internal string GetUserId(JsonObject o) => (string?)o["userID"] ?? "";
        internal string GetFriendUserId(FriendItem f) => f.UserId;
    }

    private sealed class DestroyedMessageState
    {
        public ChatMessage Message = null!;

        /// <summary>
        /// Turns the message into a plain text placeholder, with MediaUrl cleared so it no longer
        /// points at any media.
        /// </summary>
        internal void MarkAsDestroyed()
        {
            Message.MediaUrl = "";
            Message.Kind = "text";
            Message.Text = Localization.Localize("destroyedLabel");
        }
    }

    /// <summary>
    /// pickedTtl stays null unless an option handler runs, which lets the caller tell a dismissed
    /// dialog from a chosen value.
    /// </summary>
    private sealed class TtlPickerState
    {
        public long? pickedTtl;
        public ContentDialog dialog = null!;
    }

    /// <summary>
    /// Each option button gets its own instance carrying its seconds value, while all of them share
    /// one State.
    /// </summary>
    private sealed class TtlOption
    {
        public long sec;
        public TtlPickerState State = null!;

        internal void OnTtlPicked(object sender, RoutedEventArgs e)
        {
            State.pickedTtl = sec;
            State.dialog.Hide();
        }
    }

    private sealed class ContactPickerHolder
    {
        /// <summary>
        /// Holds (user id, nickname, face URL) of the chosen friend, or null when the dialog closed
        /// without a pick.
        /// </summary>
        public (string, string, string)? picked;
        public ContentDialog dialog = null!;
    }

    private sealed class ContactEntry
    {
        public string UserId = null!;
        public string nick = null!;
        public string face = null!;
        public ContactPickerHolder State = null!;

        internal void OnFriendPicked(object sender, RoutedEventArgs e)
        {
            State.picked = (UserId, nick, face);
            State.dialog.Hide();
        }
    }

    private sealed class EffectPickerHolder
    {
        public string? picked;
        public ContentDialog dialog = null!;
    }

    private sealed class EffectOption
    {
        public string effect = null!;
        public EffectPickerHolder State = null!;

        internal void OnStringPicked(object sender, RoutedEventArgs e)
        {
            State.picked = effect;
            State.dialog.Hide();
        }
    }

    private sealed class ClientMessageMatcher
    {
        public string? ClientMsgId;

        /// <summary>
        /// A null ClientMsgId matches every message whose own ClientMsgId is also null.
        /// </summary>
        internal bool MatchesClientMsgId(ChatMessage x) => x.ClientMsgId == ClientMsgId;
    }

    private sealed class ListItemBackgroundResetter
    {
        public ListViewItem item = null!;

        internal void ResetBackground(object sender, object e) =>
            item.Background = new SolidColorBrush(Colors.Transparent);
    }

    private sealed class BotsDialogContext
    {
        public StackPanel panel = null!;
        public List<BridgeApi.GroupBot> bots = null!;
        public Credentials Me = null!;
        public ChatPage Page = null!;

        /// <summary>
        /// Rows are rebuilt from scratch each call, so the panel always mirrors the current bots
        /// list rather than patching individual buttons.
        /// </summary>
        internal void RebuildBotList()
        {
            panel.Children.Clear();
            foreach (BridgeApi.GroupBot bot in bots)
            {
                // A fresh handler per row keeps that row's bot id and direction separate from the
                // other rows.
                var handler = new GroupBotToggleHandler { Owner = this };
                // Only the id "bot_ai" gets the AI labels; every other bot is labelled as the
                // group butler.
                bool isAi = bot.BotID == "bot_ai";
                var row = new Grid { ColumnSpacing = 10 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var info = new StackPanel { Spacing = 2 };
                info.Children.Add(new TextBlock { Text = Localization.Localize(isAi ? "aiAssistant" : "groupButler"), FontSize = 13.5, FontWeight = FontWeights.SemiBold });
                info.Children.Add(new TextBlock { Text = Localization.Localize(isAi ? "aiBotDesc" : "butlerDesc"), FontSize = 11.5, Foreground = (Brush)Application.Current.Resources["EEInkSoftBrush"] });
                row.Children.Add(info);
                var toggle = new Button
                {
                    Content = Localization.Localize(bot.InGroup ? "remove" : "add"),
                    FontSize = 12,
                    Padding = new Thickness(12, 4, 12, 4)
                };
                Grid.SetColumn(toggle, 1);
                handler.BotId = bot.BotID;
                // The button always requests the opposite of the bot's current membership, adding
                // a bot that is out and removing one that is in.
                handler.enable = !bot.InGroup;
                toggle.Click += handler.OnToggleClicked;
                row.Children.Add(toggle);
                panel.Children.Add(row);
            }
            // The empty-state label is added after the loop, so it appears only when no rows were
            // built.
            if (bots.Count == 0)
                panel.Children.Add(new TextBlock { Text = Localization.Localize("noBots"), FontSize = 13 });
        }
    }

    private sealed class GroupBotToggleHandler
    {
        public string BotId = null!;
        public bool enable;
        public BotsDialogContext Owner = null!;

        internal async void OnToggleClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The server's reply replaces the whole list, and the rebuild then shows the new
                // membership and flips each button label.
                Owner.bots = await BridgeApi.GroupBotSetAsync(Owner.Me.ImToken, Owner.Me.UserId, Owner.Page.ViewModel!.GroupId, BotId, enable);
                Owner.RebuildBotList();
            }
            catch (Exception ex) { Owner.Page.ViewModel!.Toast = Localization.FormatText("opFailed", ex.Message); }
        }
    }

    private sealed class ContactPickerBuilder
    {
        public (string, string)? picked;
        public ContentDialog dialog = null!;
        public StackPanel panel = null!;

        /// <summary>
        /// The name and face are used only for display; the recorded pick is the (recvId, groupId)
        /// pair.
        /// </summary>
        internal void AddContactButton(string name, string faceUrl, string recvId, string groupId)
        {
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 6, 8, 6)
            };
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            content.Children.Add(new PersonPicture { Width = 32, Height = 32, DisplayName = name, ProfilePicture = UiHelper.Img(faceUrl) });
            content.Children.Add(new TextBlock { Text = name, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center });
            button.Content = content;
            button.Click += (_, _) =>
            {
                picked = (recvId, groupId);
                dialog.Hide();
            };
            panel.Children.Add(button);
        }
    }

    private sealed class CancelScheduleHandler
    {
        public string ScheduleId = null!;
        public Button cancel = null!;
        public ChatPage Page = null!;

        internal async void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button is disabled only after the call succeeds, which prevents a second
                // cancel; on failure it stays clickable and the error text is shown.
                await BridgeApi.ScheduleCancelAsync(Page.ViewModel!.MyToken, Page.ViewModel.MyUserId, ScheduleId);
                cancel.IsEnabled = false;
                cancel.Content = Localization.Localize("cancelledLabel");
            }
            catch (Exception ex) { Page.ViewModel!.Toast = ex.Message; }
        }
    }

    private sealed partial class MessageSearchDialog
    {
        public TextBox box = null!;
        public (string, int[], bool)[] typeDefs = null!;
        public ComboBox typeCombo = null!;
        public ChatPage Page = null!;
        public StackPanel results = null!;
        public ContentDialog? Dialog;
        public DatePicker datePick = null!;

        internal async void OnSearchKeyDown(object sender, KeyRoutedEventArgs ke)
        {
            if (ke.Key == Windows.System.VirtualKey.Enter) await SearchAsync();
        }

        internal async void OnTypeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes that fire before Dialog is assigned, for example while the combo
            // is being filled, do not trigger a search.
            if (Dialog != null) await SearchAsync();
        }

        internal async void OnSearchClicked(object sender, RoutedEventArgs e) => await SearchAsync();

        internal void JumpToDate(object sender, RoutedEventArgs e)
        {
            var day = datePick.Date;
            // Local midnight of the picked day, built with the current local offset.
            long startMs = new DateTimeOffset(day.Year, day.Month, day.Day, 0, 0, 0, DateTimeOffset.Now.Offset).ToUnixTimeMilliseconds();
            var messages = Page.ViewModel!.Messages;
            // The first message in list order sent at or after midnight wins. When none is found
            // and the list is not empty, every message is earlier, so the last one is used
            // instead. With messages on days 1, 2 and 5, picking day 3 or day 6 both land on the
            // day-5 message.
            ChatMessage? target = messages.FirstOrDefault(m => m.SendTime >= startMs)
                ?? (messages.Count > 0 && messages[messages.Count - 1].SendTime < startMs ? messages[messages.Count - 1] : null);
            if (target is null) { Page.ViewModel.Toast = Localization.Localize("noMsgOnDate"); return; }
            // The dialog is hidden before the jump starts.
            Dialog?.Hide();
            Page.JumpToMessageAsync(target);
        }
    }
}
