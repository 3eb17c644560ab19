/*
 * Runs one call at a time, voice or video, over the IM channel. Call signals travel as custom IM
 * messages whose customElem.data holds a JSON payload; OnNewMessage filters incoming ones and
 * queues them onto the UI dispatcher for HandleSignal. The single CallSession in _session is the
 * shared state: every start, accept, signal and close path checks it, replaces it or clears it,
 * and a CallWindow is opened for each session. Init must run with the UI DispatcherQueue first,
 * because signal handling and ring timeouts both depend on _dq. Every ending goes through
 * CloseCall, which may send a final signal, closes the window and raises StateChanged.
 */
using System;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using RenteZo.Data;
using RenteZo.Im;
using RenteZo.ViewModels;
using RenteZo.Views;

namespace RenteZo.Call
{
    /// <summary>
    /// Calling is the caller's state before the room exists; Ringing is set once the invite is sent
    /// (caller) or received (callee); Active once the call is connected.
    /// </summary>
    public enum CallStatus { Calling, Ringing, Active }

    // ===== 通话会话管理器 =====
    public sealed class CallService
    {
        /// <summary>
        /// The private constructor makes this the only instance, so all code shares one call state.
        /// </summary>
        public static readonly CallService Shared = new();
        /// <summary>
        /// The current call, or null when idle; every start path returns early while it is set, so
        /// at most one call exists.
        /// </summary>
        private CallSession? _session;
        private CallWindow? _window;
        private DispatcherQueue? _dq;
        /// <summary>
        /// Only one timeout is pending at a time; StartTimeout stops and replaces any earlier one.
        /// </summary>
        private DispatcherQueueTimer? _timeoutTimer;

        private CallService()
        {
        }

        public bool InCall => _session != null;
        public CallSession? Current => _session;
        /// <summary>
        /// Raised when a window opens, when a call becomes active and when it closes, so listeners
        /// can re-read InCall and Current.
        /// </summary>
        public event Action? StateChanged;

        private void NotifyState() => StateChanged?.Invoke();

        // 把已开的通话窗口提到最前（最小化时先还原）
        public void BringCallToFront()
        {
            if (_window == null) return;
            try
            {
                // Only an overlapped presenter has a minimized state to restore; with any other
                // presenter the window is just activated.
                if (_window.AppWindow.Presenter is OverlappedPresenter op &&
                    op.State == OverlappedPresenterState.Minimized)
                {
                    op.Restore();
                }
                _window.Activate();
            }
            catch { }
        }

        public void Init(DispatcherQueue dq)
        {
            _dq = dq;
            // Signals that arrive before this subscription are never seen.
            IMService.Shared.NewMessage += OnNewMessage;
        }

        // ===== 信令接收分发 =====
        // 监听 contentType 110 的自定义消息，customElem.data 承载信令 JSON 载荷
        private void OnNewMessage(JsonObject m)
        {
            // Only custom-type messages can carry call signals; all others return at once.
            if ((int?)m["contentType"] != ChatMessage.CtCustom) return;
            // A missing data field becomes "" and is dropped by the next check.
            string raw = m["customElem"]?["data"]?.ToString() ?? "";
            if (string.IsNullOrEmpty(raw)) return;
            JsonObject? payload;
            // Data that fails to parse, or is JSON but not an object (AsObject throws), is ignored
            // so the IM event handler does not throw.
            try { payload = JsonNode.Parse(raw)?.AsObject(); }
            catch { return; }
            // Messages that carry a non-empty rentezoType are other custom messages, not call
            // signals.
            if (payload == null || !string.IsNullOrEmpty((string?)payload["rentezoType"])) return;
            // Both keys are accepted. rentezoSignal wins when both are present.
            string sig = (string?)payload["rentezoSignal"] ?? (string?)payload["klyroSignal"] ?? "";
            if (string.IsNullOrEmpty(sig)) return;
            // Without a stored login there is no own user ID to compare against, so the signal is
            // dropped.
            var me = SessionStore.Load();
            if (me == null) return;
            // The IM sendID wins over the payload's from field, which SendSignalAsync also fills
            // on the sending side.
            string from = (string?)m["sendID"] ?? (string?)payload["from"] ?? "";
            if (from == me.UserId) return;   // 忽略自己发出的信令
            // Handling touches the window and timers, so it is queued onto the UI dispatcher; if
            // Init never ran, _dq is null and the signal is silently dropped.
            _dq?.TryEnqueue(() => HandleSignal(sig, from, payload, me));
        }

        /// <summary>
        /// Dispatches by signal name; unknown names match no case and have no effect.
        /// </summary>
        private void HandleSignal(string sig, string from, JsonObject payload, Credentials me)
        {
            // A missing roomID becomes "", and accept and end signals then must match the
            // session's RoomId exactly.
            string roomId = (string?)payload["roomID"] ?? "";
            switch (sig)
            {
                case "ginvite":
                {
                    // 群呼邀请，5 分钟内有效
                    long ts = (long?)payload["ts"] ?? 0;
                    // Example: a ts 400000 ms older than now exceeds 300000, so the invite is
                    // ignored; a missing ts counts as 0, the epoch, which is always stale.
                    if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ts > 300000) break;
                    // During another call a group invite is dropped with no busy reply, unlike a
                    // one-to-one invite.
                    if (_session != null) break;
                    _session = new CallSession {
                        Outgoing = false, IsGroup = true,
                        GroupId = (string?)payload["groupID"] ?? "",
                        PeerId = from,
                        PeerName = (string?)payload["fromName"] ?? from,
                        PeerFace = (string?)payload["fromFace"] ?? "",
                        CallType = (string?)payload["callType"] ?? "video",
                        RoomId = roomId, Status = CallStatus.Ringing
                    };
                    OpenWindow();
                    // If unanswered, the ring closes locally after 60 seconds without sending any
                    // signal.
                    StartTimeout(60, () => CloseCall(null));
                    break;
                }
                case "invite":
                {
                    // 60秒过期
                    long ts = (long?)payload["ts"] ?? 0;
                    // The limit here is 60000 ms, so a one-to-one invite goes stale five times
                    // sooner than a group invite.
                    if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ts > 60000) break;
                    if (_session != null)
                    {
                        // A repeated invite for the room already in progress gets no reply; only
                        // an invite for a different room is answered with busy.
                        if (_session.RoomId != roomId)
                            _ = SendSignalAsync(from, new JsonObject { ["rentezoSignal"] = "busy", ["roomID"] = roomId });
                        break;
                    }
                    // PeerE2ee records whether the caller asked for encryption (e2ee == 1);
                    // AcceptAsync uses it to decide whether to derive a key.
                    _session = new CallSession {
                        Outgoing = false,
                        PeerId = from,
                        PeerName = (string?)payload["fromName"] ?? from,
                        PeerFace = (string?)payload["fromFace"] ?? "",
                        CallType = (string?)payload["callType"] ?? "video",
                        RoomId = roomId, Status = CallStatus.Ringing,
                        PeerE2ee = (int?)payload["e2ee"] == 1
                    };
                    OpenWindow();
                    // The caller's own 45 second timer normally fires first and sends timeout;
                    // this 60 second local close sends nothing back.
                    StartTimeout(60, () => CloseCall(null));
                    break;
                }
                case "accept":
                {
                    var s = _session;
                    // Accept applies only to our own outgoing call in the same room; a one-to-one
                    // call also needs the invited peer as sender, while a group call takes any
                    // sender.
                    if (s == null || !s.Outgoing || s.RoomId != roomId) break;
                    if (!s.IsGroup && s.PeerId != from) break;
                    // The ring timer is stopped before key derivation, so a slow key fetch cannot
                    // trigger the noAnswer close.
                    StopTimeout();
                    // Encryption is used only for one-to-one calls whose callee reports a derived
                    // key; otherwise the call goes active unencrypted at once.
                    if ((int?)payload["e2ee"] == 1 && !s.IsGroup)
                        _ = ActivateWithKeyAsync(s, me);
                    else
                    {
                        s.Status = CallStatus.Active;
                        s.ActiveAt = DateTimeOffset.UtcNow;
                        _window?.OnCallActive();
                        NotifyState();
                    }
                    break;
                }
                case "timeout":
                case "reject":
                case "cancel":
                case "hangup":
                case "busy":
                {
                    var s = _session;
                    // Group sessions ignore these signals; a one-to-one session ends only when
                    // both room and sender match.
                    if (s != null && !s.IsGroup && s.RoomId == roomId && s.PeerId == from)
                    {
                        // Maps the signal to a localized reason; "hangup" and any other name fall
                        // to callEnded.
                        string reasonKey = sig switch {
                            "reject" => "peerRejected", "cancel" => "peerCancelled",
                            "busy" => "peerBusy", "timeout" => "noAnswer",
                            _ => "callEnded"
                        };
                        _window?.ShowEndReason(Localization.Localize(reasonKey));
                        // Passing null sends nothing back, since the peer has already ended the
                        // call.
                        CloseCall(null);
                    }
                    break;
                }
            }
        }

        // 对方接听并启用端到端加密时，先推导通话密钥再进入通话
        private async Task ActivateWithKeyAsync(CallSession s, Credentials me)
        {
            // The await may finish on another thread, so the result is applied through the
            // dispatcher; null means no key could be produced.
            string? key = await E2E.E2E.CallKeyAsync(me.ImToken, me.UserId, s.PeerId, s.RoomId);
            _dq?.TryEnqueue(() =>
            {
                // The session may have closed or been replaced while the key was derived; then the
                // result is discarded.
                if (_session != s || s.RoomId == "") return;
                // The peer encrypts; without a key of our own the call is cancelled, not joined in the clear.
                if (key == null) { End(); return; }
                s.E2eeKey = key;
                s.Status = CallStatus.Active;
                s.ActiveAt = DateTimeOffset.UtcNow;
                _window?.OnCallActive();
                NotifyState();
            });
        }

        // ===== 主叫发起 =====
        public async Task StartOutgoingAsync(string peerId, string peerName, string peerFace, string callType)
        {
            // Ignored while any call exists.
            if (_session != null) return;
            var me = SessionStore.Load();
            if (me == null) return;
            _session = new CallSession
            {
                Outgoing = true,
                PeerId = peerId, PeerName = peerName, PeerFace = peerFace,
                CallType = callType, Status = CallStatus.Calling
            };
            // s holds this exact session, so after each await the code can tell whether it is
            // still current.
            var s = _session;
            OpenWindow();
            try
            {
                // The room ID, media token, server URL and ICE servers come from the bridge before
                // any signal is sent.
                var res = await BridgeApi.InviteAsync(me.ImToken, me.UserId);
                // This handles the case where the caller ended the call (and maybe started another)
                // while the invite request was pending.
                if (_session != s) return;   // 主叫已自挂
                _session.RoomId = res.RoomId;
                _session.LkToken = res.LkToken;
                _session.WsUrl = res.WsUrl;
                _session.IceServers = res.IceServers;
                _session.Status = CallStatus.Ringing;
                var self = await IMService.Shared.GetSelfUserInfoAsync();
                // The invite always asks for e2ee = 1; a send failure throws out of
                // SendSignalAsync into the catch below.
                await SendSignalAsync(peerId, new JsonObject
                {
                    ["rentezoSignal"] = "invite", ["roomID"] = res.RoomId,
                    ["callType"] = callType, ["to"] = peerId,
                    ["fromName"] = (string?)self?["nickname"] ?? "",
                    ["fromFace"] = (string?)self?["faceURL"] ?? "",
                    ["e2ee"] = 1
                });
                // Hung up while the invite went out: no ring timer is armed for a call that is over.
                if (_session != s) return;
                _window?.OnRingingOut();
                // The caller waits 45 seconds; on expiry a timeout signal is sent so the callee's
                // window closes too.
                StartTimeout(45, () =>
                {
                    _window?.ShowEndReason(Localization.Localize("noAnswer"));
                    CloseCall("timeout");
                });
            }
            catch (Exception ex)
            {
                // Any failure from the bridge, the profile lookup or the invite send shows the
                // error and closes without signalling.
                _window?.ShowEndReason(Localization.FormatText("startCallFailed", ex.Message));
                CloseCall(null);
            }
        }

        // ===== 群呼发起 =====
        public async Task StartGroupCallAsync(string groupId, string groupName, string callType)
        {
            if (_session != null) return;
            var me = SessionStore.Load();
            if (me == null) return;
            // A group call has no single peer, so PeerId is empty and the group name, or a
            // localized default, is shown.
            _session = new CallSession
            {
                Outgoing = true, IsGroup = true, GroupId = groupId,
                PeerId = "", PeerName = string.IsNullOrEmpty(groupName) ? Localization.Localize("groupCall") : groupName,
                CallType = callType, Status = CallStatus.Calling
            };
            var s = _session;
            OpenWindow();
            try
            {
                var res = await BridgeApi.GroupInviteAsync(me.ImToken, me.UserId, groupId);
                if (_session != s) return;   // 主叫已自挂
                _session.RoomId = res.RoomId;
                _session.LkToken = res.LkToken;
                _session.WsUrl = res.WsUrl;
                _session.IceServers = res.IceServers;
                var self = await IMService.Shared.GetSelfUserInfoAsync();
                // Sent with an empty receiver and the group ID, so the whole group gets one
                // invite; there is no e2ee field, as group calls are not encrypted.
                await SendSignalAsync("", new JsonObject
                {
                    ["rentezoSignal"] = "ginvite", ["roomID"] = res.RoomId,
                    ["callType"] = callType, ["groupID"] = groupId,
                    ["fromName"] = (string?)self?["nickname"] ?? "",
                    ["fromFace"] = (string?)self?["faceURL"] ?? ""
                }, groupId: groupId);
                if (_session != s) return;   // ended, or another call started, while the invite went out
                // 发起方直接进入通话
                _session.Status = CallStatus.Active;
                // The initiator neither waits for accepts nor arms a ring timer; the call is
                // active once the invite is sent.
                _session.ActiveAt = DateTimeOffset.UtcNow;
                _window?.OnCallActive();
                NotifyState();
            }
            catch (Exception ex)
            {
                _window?.ShowEndReason(Localization.FormatText("startGroupCallFailed", ex.Message));
                CloseCall(null);
            }
        }

        // ===== 被叫接听 =====
        public async Task AcceptAsync()
        {
            var s = _session;
            // Only a ringing incoming call can be accepted; a second press after the call is
            // Active returns here.
            if (s == null || s.Outgoing || s.Status != CallStatus.Ringing) return;
            var me = SessionStore.Load();
            if (me == null) return;
            // The ring timer is stopped first so it cannot close the call while the accept request
            // is pending.
            StopTimeout();
            try
            {
                // The callee reuses the room ID from the invite and fetches only its own token and
                // servers.
                var res = await BridgeApi.AcceptAsync(me.ImToken, me.UserId, s.RoomId);
                s.LkToken = res.LkToken;
                s.WsUrl = res.WsUrl;
                s.IceServers = res.IceServers;
                if (!s.IsGroup && s.PeerE2ee)   // 群呼不加密
                    s.E2eeKey = await E2E.E2E.CallKeyAsync(me.ImToken, me.UserId, s.PeerId, s.RoomId);
                s.Status = CallStatus.Active;
                s.ActiveAt = DateTimeOffset.UtcNow;
                // Group callees send no accept. The e2ee flag is 1 only if a key was actually
                // derived, so when derivation fails the caller goes active unencrypted.
                if (!s.IsGroup)
                    await SendSignalAsync(s.PeerId, new JsonObject
                    {
                        ["rentezoSignal"] = "accept",
                        ["roomID"] = s.RoomId,
                        ["e2ee"] = s.E2eeKey != null ? 1 : 0
                    });
                _window?.OnCallActive();
                NotifyState();
            }
            catch (Exception ex)
            {
                _window?.ShowEndReason(Localization.FormatText("answerFailed", ex.Message));
                CloseCall(null);
            }
        }

        // ===== 结束通话，reason：明示原因 / null→按状态推定（挂断/取消/拒绝）=====
        public void End(string? reason = null)
        {
            // End on an idle service does nothing.
            if (_session == null) return;
            var s = _session;
            // 群呼只关闭本地通话，不发信令
            if (s.IsGroup) { CloseCall(null); return; }
            // Example: with no reason, an outgoing Ringing call sends "cancel", an incoming one
            // sends "reject", and any Active one-to-one call sends "hangup".
            string sig = reason ?? (s.Status == CallStatus.Active ? "hangup" : s.Outgoing ? "cancel" : "reject");
            CloseCall(sig);
        }

        private void CloseCall(string? sendSignal)
        {
            StopTimeout();
            var s = _session;
            // Cleared first, so pending async continuations that compare against their saved
            // session see it is gone and stop.
            _session = null;
            // Nothing is sent for group calls or when no room was ever created, as when the invite
            // request failed, since the peer knows nothing of it.
            if (s != null && sendSignal != null && !s.IsGroup && !string.IsNullOrEmpty(s.RoomId))
            {
                // Reported only for a hangup of a call that became active, rounded to whole
                // seconds with a minimum of 1: 0.4 s gives 1 and 12.6 s gives 13; other signals
                // report 0.
                long duration = sendSignal == "hangup" && s.ActiveAt != null
                    ? Math.Max(1, (long)Math.Round((DateTimeOffset.UtcNow - s.ActiveAt.Value).TotalSeconds))
                    : 0;
                // Not awaited; send failures for end signals are swallowed in SendSignalAsync.
                _ = SendSignalAsync(s.PeerId, new JsonObject
                {
                    ["rentezoSignal"] = sendSignal, ["roomID"] = s.RoomId,
                    ["callType"] = s.CallType, ["duration"] = duration
                });
            }
            // The window is detached from the service before it is told to close.
            var win = _window;
            _window = null;
            win?.CloseFromService();
            NotifyState();
        }

        // 信令经 IM 自定义消息发送，载荷为信令 JSON
        private async Task SendSignalAsync(string recvId, JsonObject payload, string groupId = "")
        {
            var me = SessionStore.Load();
            if (me == null) return;
            // Every signal is stamped with the sender and the send time in milliseconds; receivers
            // check ts against the 60 s and 5 min limits.
            payload["from"] = me.UserId;
            payload["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            try
            {
                string custom = IMService.Shared.CreateCustomMessage(payload.ToJsonString(), "", "rentezo-call");
                var (code, msg, data) = await IMService.Shared.SendMessageAsync(custom, recvId, groupId, null);
                // A non-zero IM result code becomes an exception carrying the server's message.
                if (code != 0) throw new InvalidOperationException(msg);
                string sig = (string?)payload["rentezoSignal"] ?? "";
                // Only end-type signals are echoed into the local message stream, using the sent
                // message data that the IM send returns.
                if (sig == "hangup" || sig == "cancel" || sig == "timeout" || sig == "reject" || sig == "busy")
                {
                    // 结束类信令发送成功后，把发出的消息在本地插入
                    if (JsonNode.Parse(data) is JsonObject n)
                        IMService.Shared.EmitLocal(n);
                }
            }
            // A call-starting signal that does not go out fails its caller, which ends the call;
            // an end or busy signal is sent without being awaited.
            catch when ((string?)payload["rentezoSignal"] is not ("invite" or "ginvite" or "accept")) { }
        }

        private void OpenWindow()
        {
            if (_session == null) return;
            // Creates a new window for the current session and overwrites the _window field.
            _window = new CallWindow(_session, this);
            _window.Activate();
            NotifyState();
        }

        /// <summary>
        /// Called when the user closes the window; _window is cleared first so CloseCall does not
        /// close it again, and End picks the signal from the call state.
        /// </summary>
        internal void OnWindowClosedByUser()
        {
            _window = null;
            End(null);
        }

        private void StartTimeout(int seconds, System.Action action)
        {
            StopTimeout();
            // Without a dispatcher no timer is created, and the call has no timeout.
            if (_dq == null) return;
            _timeoutTimer = _dq.CreateTimer();
            _timeoutTimer.Interval = TimeSpan.FromSeconds(seconds);
            _timeoutTimer.IsRepeating = false;
            // Fires once on the dispatcher thread, since IsRepeating is false.
            _timeoutTimer.Tick += (_, _) => action();
            _timeoutTimer.Start();
        }

        private void StopTimeout()
        {
            // Stopping and dropping the timer keeps a replaced or cancelled action from running.
            _timeoutTimer?.Stop();
            _timeoutTimer = null;
        }
    }
}
