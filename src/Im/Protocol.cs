/*
 * Turns ids and message JSON into the forms the app needs. IdList wraps one id for SDK calls that
 * take several, and Conversations builds SDK-style conversation ids. For a one-to-one chat, the
 * two user ids are sorted ordinally, so both sides get the same id: signed-in "b" with peer "a"
 * gives "si_a_b". Protocol lists a search item's matched messages and makes one-line previews.
 * Custom messages are parsed as the app's own JSON and mapped to localized texts.
 */
namespace RenteZo.Im;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using RenteZo.Data;
using RenteZo.ViewModels;

/// <summary>A one-item list, for the SDK calls that take several ids.</summary>
public sealed class IdList<T>(T item) : IEnumerable<T>
{
    /// <summary>
    /// Each enumeration yields the single item once, so the list can be read any number of times.
    /// </summary>
    public IEnumerator<T> GetEnumerator() { yield return item; }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Conversation ids as the SDK makes them.</summary>
public static class Conversations
{
    /// <summary>
    /// Group conversations use the group id with the "sg_" prefix, e.g. "g1" gives "sg_g1".
    /// </summary>
    public static string GroupId(string groupId) => "sg_" + groupId;

    /// <summary>The one-to-one conversation of the signed-in user with <paramref name="userId"/>.</summary>
    public static string C2CPeer(string userId) =>
        "si_" + string.Join("_", new[] { IMService.Shared.UserId, userId }.OrderBy(s => s, System.StringComparer.Ordinal));
}

/// <summary>Reading the SDK's message JSON.</summary>
public static class Protocol
{
    /// <summary>The matched messages of one search result item (search_local_messages).</summary>
    public static IEnumerable<JsonNode?> MatchedContentInfoOf(JsonObject searchResultItem) =>
        searchResultItem["messageList"] as JsonArray ?? Enumerable.Empty<JsonNode?>();

    /// <summary>A one-line preview of a message for lists and search hits.</summary>
    public static string BriefOf(JsonObject msg)
    {
        // A missing contentType counts as 0, which falls to the generic preview.
        switch ((int?)msg["contentType"] ?? 0)
        {
            case ChatMessage.CtText: return (string?)msg["textElem"]?["content"] ?? "";
            case ChatMessage.CtImage: return Localization.Localize("previewImage");
            case ChatMessage.CtVoice: return Localization.Localize("previewVoice");
            case ChatMessage.CtVideo: return Localization.Localize("previewVideo");
            // A file with a missing or empty name gets the plain file preview, otherwise the name
            // is formatted in.
            case ChatMessage.CtFile:
                var name = (string?)msg["fileElem"]?["fileName"];
                return string.IsNullOrEmpty(name) ? Localization.Localize("previewFile") : Localization.FormatText("previewFileNamed", name);
            case ChatMessage.CtCustom: return BriefOfCustom((string?)msg["customElem"]?["data"] ?? "");
            // Both 111 and 2101 read as a revoked message.
            case 111 or 2101: return Localization.Localize("msgRevoked");
            case ChatMessage.CtQuote:
                var text = (string?)msg["quoteElem"]?["text"];
                // An empty or missing quote text falls back to the generic quote preview.
                return string.IsNullOrEmpty(text) ? Localization.Localize("previewQuote") : text;
            default: return Localization.Localize("previewMsg");
        }
    }

    // Custom messages carry the app's own JSON: rentezoSignal for calls, rentezoType for the rest.
    private static string BriefOfCustom(string data)
    {
        JsonObject? o = null;
        // Invalid JSON, or JSON that is not an object, leaves o null and gives the generic
        // preview.
        try { o = JsonNode.Parse(data) as JsonObject; } catch { }
        if (o == null) return Localization.Localize("previewMsg");
        // rentezoSignal wins over klyroSignal when both are set. Any unlisted non-empty signal
        // maps to the plain call brief.
        string sig = (string?)o["rentezoSignal"] ?? (string?)o["klyroSignal"] ?? "";
        // Signals are checked before rentezoType, so a message carrying both previews as a call.
        if (sig.Length > 0)
            return Localization.Localize(sig switch
            {
                "hangup" => "briefCallEnded",
                "cancel" => "briefCallCancelled",
                "timeout" => "briefCallMissed",
                "reject" => "briefCallRejected",
                "busy" => "briefCallBusy",
                "ginvite" => "briefGroupCall",
                _ => "briefCall",
            });
        switch ((string?)o["rentezoType"] ?? "")
        {
            case "secret": return Localization.Localize("previewSecret");
            case "poll":
                var q = (string?)o["question"];
                // A poll with a question "Lunch?" is formatted through previewPollQ. Without a
                // question it gets the plain poll text.
                return string.IsNullOrEmpty(q) ? Localization.Localize("previewPoll") : Localization.FormatText("previewPollQ", q);
            case "card":
                var who = (string?)o["nickname"];
                return string.IsNullOrEmpty(who) ? Localization.Localize("previewContact") : Localization.FormatText("previewContactNamed", who);
            case "viewonce": return Localization.Localize("previewViewOnce");
            case "effect": return Localization.Localize("previewEffect");
            case "roundvideo": return Localization.Localize("previewRoundVideo");
            case "sticker": return Localization.Localize("sticker");
            // A missing or unknown rentezoType gets the generic message preview.
            default: return Localization.Localize("previewMsg");
        }
    }
}
