/*
 * Holds the state of one call, either direction, one-to-one or group: the peer's identity and
 * display details, call type and status, the room, token, socket address and ICE servers used to
 * connect, when it became active, and end-to-end encryption flags and key.
 */
using System;
using System.Collections.Generic;

namespace RenteZo.Call;

public sealed class CallSession
{
    public required bool Outgoing { get; init; }
    public required string PeerId { get; init; }
    public string PeerName { get; set; } = "";
    public string PeerFace { get; set; } = "";
    public required string CallType { get; init; }              // video, or voice (1:1) / audio (group)
    public CallStatus Status { get; set; }
    public string RoomId { get; set; } = "";
    public string LkToken { get; set; } = "";
    public string WsUrl { get; set; } = "";
    public List<Data.BridgeApi.IceServerDef> IceServers { get; set; } = new();
    public DateTimeOffset? ActiveAt { get; set; }
    public bool IsGroup { get; init; }
    // 群通话时为群 id；非群通话时为空串。
    public string GroupId { get; init; } = "";
    public bool PeerE2ee { get; set; }
    public string? E2eeKey { get; set; }
}
