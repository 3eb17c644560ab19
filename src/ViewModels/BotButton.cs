namespace RenteZo.ViewModels;

/// <summary>机器人卡片按钮。</summary>
public sealed record BotButton(string Text, string Data, string BotId);
