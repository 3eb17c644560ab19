using Microsoft.UI.Xaml.Controls;

namespace RenteZo.Views;

/// <summary>One entry of the "/" bot-command menu: the command typed into the draft and what it does.</summary>
public sealed record SlashCommandItem(string Cmd, string Hint)
{
    public string Glyph => "\uE99A";
    public string Name => Cmd.Trim();
}

public sealed partial class ChatPage
{
    /// <summary>The member-row menu that MemberListContext.AddMenuItem fills.</summary>
    private struct MemberMenuContext
    {
        public MenuFlyout menu;
    }
}
