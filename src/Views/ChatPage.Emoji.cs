/*
 * Holds the chat page's emoji, quick-reaction and sticker character sets, a pattern that spots an
 * unfinished @ mention at the end of typed text, and a helper that merges the cached messages of
 * several groups into one newest-first list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenteZo.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace RenteZo.Views;

/// <summary>ChatPage.xaml 对应的代码隐藏 —— 富文本、@、表情。</summary>
public sealed partial class ChatPage : Page
{
    // 表情
    static readonly string[] Emojis =
    [
        "😀","😁","😂","🤣","😊","😍","😘","😜","🤔","😎","😭","😅","🙄","😴","🤗","🤩","👍","👎","👌",
        "🙏","👏","💪","🤝","✌️","🫶","❤️","💛","💚","💙","💜","🖤","💔","🔥","✨","🎉","🎂","🌹",
        "🌈","☀️","🌙","⭐","⚡","💧","🍀","🍎","🍺","☕","🚀",
    ];
    static readonly string[] QuickReactions = ["👍","❤️","😂","😮","😢","🔥"];
    /// <summary>
    /// Some entries, such as "🤝" and "😎", also appear in Emojis.
    /// </summary>
    static readonly string[] Stickers =
    [
        "😹","🥳","😎","🤯","🥰","😴","🤡","👻","💩","🤖","🎃","👽","🐸","🐼","🦄","🐧","🦊","🐻","🙈",
        "🐳","🦖","🐙","🦉","🐯","🍕","🍔","🌮","🍩","🧋","🍦","⚽","🏀","🎮","🎸","🚗","✈️","💯","🆗",
        "🤝","✌️","🤟","🫶","👊","💤","💣","🎁","🏆","💰",
    ];
    static readonly Regex MentionRe = new(@"@([^\s@]{0,20})$");
    /// <summary>
    /// Non-object entries are skipped, and a missing or null sendTime counts as 0, so those
    /// messages sort last, and ties keep their group order.
    /// </summary>
    internal static List<JsonObject> OrderMessagesNewestFirst(JsonArray groups) => groups.OfType<JsonObject>().SelectMany(CallbackCache.Instance.GetMessageListOrEmpty).OrderByDescending(o => (long?)o["sendTime"] ?? 0).ToList();
}
