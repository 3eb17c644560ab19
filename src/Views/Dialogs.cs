using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RenteZo.Data;

namespace RenteZo.Views;

/// <summary>Small ContentDialogs: a message, a one-line prompt and a form.</summary>
public static class Dialogs
{
    /// <summary>A message with one close button; <paramref name="selectable"/> 1 lets the text be selected and copied.</summary>
    public static async Task ShowAsync(XamlRoot root, string title, string text, string closeText, int selectable)
    {
        var body = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = selectable == 1 };
        await new ContentDialog { XamlRoot = root, Title = title, Content = body, CloseButtonText = closeText }.ShowAsync();
    }

    /// <summary>One text box; its trimmed text, or null when the dialog is cancelled.</summary>
    public static async Task<string?> PromptAsync(XamlRoot root, string title, string body, string placeholder = "", string? okText = null)
    {
        var box = new TextBox { PlaceholderText = placeholder };
        var panel = new StackPanel { Spacing = 10, MinWidth = 320 };
        if (body.Length > 0) panel.Children.Add(new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(box);
        var dlg = new ContentDialog
        {
            XamlRoot = root, Title = title, Content = panel,
            PrimaryButtonText = okText ?? Localization.Localize("ok"), CloseButtonText = Localization.Localize("cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        return await dlg.ShowAsync() == ContentDialogResult.Primary ? box.Text.Trim() : null;
    }

    /// <summary>
    /// A form: <paramref name="fill"/> adds its fields to the panel; when it adds no input control the form gets one
    /// text box of <paramref name="scope"/>. On OK the input controls come back in panel order under "_0", "_1", ...;
    /// null when the dialog is cancelled. The part of <paramref name="fill"/> after its first await (e.g. a hint
    /// that loads) runs while the dialog shows.
    /// </summary>
    public static async Task<IDictionary<string, object>?> FormAsync(XamlRoot root, string title, string body, string okText,
        InputScopeNameValue scope, Func<Panel, Task> fill)
    {
        var panel = new StackPanel { Spacing = 10, MinWidth = 320 };
        if (body.Length > 0) panel.Children.Add(new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap });
        _ = fill(panel);
        if (!panel.Children.OfType<Control>().Any())
        {
            var box = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, InputScope = new InputScope() };
            box.InputScope.Names.Add(new InputScopeName(scope));
            panel.Children.Insert(body.Length > 0 ? 1 : 0, box);
        }
        var dlg = new ContentDialog
        {
            XamlRoot = root, Title = title, Content = new ScrollViewer { Content = panel, MaxHeight = 480 },
            PrimaryButtonText = okText, CloseButtonText = Localization.Localize("cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return null;
        var i = 0;
        return panel.Children.OfType<Control>().ToDictionary(_ => "_" + i++, c => (object)c);
    }
}
