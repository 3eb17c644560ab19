/*
 * Exposes the native IM SDK library's C functions to managed code through P/Invoke, with every
 * call using cdecl and every string argument converted to UTF-8. Results come back in two ways.
 * Listener, lifecycle, query and mutation calls return nothing and report through a managed
 * delegate that the library invokes later. The message builders instead return a native pointer to
 * a JSON string, which callers turn into a managed string with Utf8FromNative. Apart from the
 * listener setters and get_login_user, each call takes an operationId string, either first or
 * right after the callback, and structured inputs such as lists, options and requests cross the
 * boundary as strings.
 */
namespace RenteZo.Im;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// openim_sdk_c 动态库的 P/Invoke（UTF-8 字符串导出）。回调函数指针需在进程生命周期内保持不被 GC 回收。
/// </summary>
internal static class OpenIMInterop
{
    /// <summary>
    /// The runtime's native loader resolves this library on the first call to any entry point
    /// below, not when the class loads. If the library cannot be found, that first call throws
    /// DllNotFoundException. Each extern name must match an exported symbol exactly, or its first
    /// call throws EntryPointNotFoundException.
    /// </summary>
    private const string DllName = "libopenimsdk.dll";

    // ----- 监听回调注册 -----
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_group_listener(ListenerCallback cCallback);

    /// <summary>
    /// Like the other listener setters, this takes only the delegate and returns nothing, so there
    /// is no result showing whether registration took effect.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_conversation_listener(ListenerCallback cCallback);

    /// <summary>
    /// Uses the same ListenerCallback signature as every other setter here, so one handler shape
    /// serves all event sources.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_advanced_msg_listener(ListenerCallback cCallback);

    /// <summary>
    /// Registration is a single native call with no unregister counterpart in this class.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_batch_msg_listener(ListenerCallback cCallback);

    /// <summary>
    /// The delegate instance handed over here is the one the library calls back on, so it must be
    /// the referenced instance, not a temporary lambda.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_user_listener(ListenerCallback cCallback);

    /// <summary>
    /// Same shape as the other setters: one delegate in, nothing out.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_friend_listener(ListenerCallback cCallback);

    /// <summary>
    /// The last listener setter; the lifecycle calls follow.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_custom_business_listener(ListenerCallback cCallback);

    // ----- SDK 生命周期 -----
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool init_sdk(ListenerCallback cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string config);

    /// <summary>
    /// init_sdk above is the only lifecycle call with a direct result. Its bool is marshalled as
    /// one byte (U1) rather than the default four-byte Win32 BOOL, so any nonzero byte reads as
    /// true. This teardown call takes no callback and returns nothing, so the caller gets no signal
    /// of when or whether it finished.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void un_init_sdk([MarshalAs(UnmanagedType.LPUTF8Str)] string operationId);

    /// <summary>
    /// uid and token are passed through unchanged as UTF-8, and the outcome arrives only through
    /// the CbSISS callback, never as a return value.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void login(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string uid,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string token);

    /// <summary>
    /// Takes only the callback and operationId. Completion is known only when the callback fires.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void logout(CbSISS cCallback, [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId);

    /// <summary>
    /// Carries no status argument of its own; only the callback and operationId cross the boundary.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void network_status_changed(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId);

    /// <summary>
    /// Synchronous, unlike login and logout: the status is the return value, a 64-bit integer whose
    /// codes are defined by the library.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern long get_login_status([MarshalAs(UnmanagedType.LPUTF8Str)] string operationId);

    /// <summary>
    /// Takes no operationId and returns a raw pointer; read it with Utf8FromNative, which turns a
    /// null pointer into "".
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr get_login_user();

    // ----- 消息构造（返回 JSON 字符串指针；调用方用 Utf8FromNative 读取）-----
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr create_text_message(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    /// <summary>
    /// data, extension and description are three separate UTF-8 strings. A null string reaches the
    /// library as a null pointer, while an empty one arrives as a pointer to just a terminator.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr create_custom_message(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string data,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string extension,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string description);

    /// <summary>
    /// The quoted message travels as a string parameter, not a struct, so its content is whatever
    /// text the caller supplies.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr create_quote_message(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string text,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string message);

    /// <summary>
    /// The path is sent as UTF-8 text, so non-ASCII path characters survive the crossing intact.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr create_image_message_from_full_path(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string imageFullPath);

    /// <summary>
    /// durationMs is a 64-bit long, so the native side must declare a 64-bit integer for this
    /// argument.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr create_sound_message_from_full_path(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string soundPath,
        long durationMs);

    /// <summary>
    /// Five positional arguments with durationMs between strings. Swapping the three string paths
    /// or types still compiles, so their order must follow the native signature.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr create_video_message_from_full_path(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string videoFullPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string videoType,
        long durationMs,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string snapshotFullPath);

    /// <summary>
    /// fileName is sent separately from fileFullPath, so the name shown need not match the file on
    /// disk.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr create_file_message_from_full_path(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string fileFullPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string fileName);

    /// <summary>
    /// The message to forward is passed as the single string m.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr create_forward_message(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string m);

    // ----- 会话 -----
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void get_all_conversation_list(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId);

    /// <summary>
    /// All history query options travel in one string, getMessageOptions, rather than as separate
    /// arguments.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void get_advanced_history_message_list(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string getMessageOptions);

    // ----- 消息发送 -----
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void send_message(CbSISSI cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string message,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string recvId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string groupId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string offlinePushInfo,
        int isOnlineOnly);

    /// <summary>
    /// send_message above is the one call using CbSISSI instead of CbSISS, and its isOnlineOnly is
    /// a plain int. Revoking identifies the message by the conversationId and clientMsgId pair, the
    /// same pair delete_message takes.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void revoke_message(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string conversationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string clientMsgId);

    /// <summary>
    /// Acts on a whole conversation by id; no message id is passed.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mark_conversation_message_as_read(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string conversationId);

    /// <summary>
    /// msgTip is free text sent to recvId; the result comes only through the callback.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void typing_status_update(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string recvId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string msgTip);

    // ----- 用户 / 好友 / 群 -----
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void get_users_info(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string userIds);

    /// <summary>
    /// Takes no user id, unlike get_users_info above, whose ids are all packed into the single
    /// userIds string.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void get_self_user_info(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId);

    /// <summary>
    /// filterBlack is a plain int, not a marshalled bool, so the exact value passed reaches the
    /// library unchanged.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void get_friend_list(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId, int filterBlack);

    /// <summary>
    /// Needs only the callback and operationId; the list comes back through the callback.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void get_joined_group_list(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId);

    /// <summary>
    /// Same identifying pair as revoke_message, conversationId then clientMsgId, and the two
    /// strings can be swapped without a compile error.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void delete_message(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string conversationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string clientMsgId);

    /// <summary>
    /// The whole user list is packed into one string, userIdList.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void subscribe_users_status(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string userIdList);

    /// <summary>
    /// The draft text is stored against conversationId; the outcome is reported only through the
    /// callback.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_conversation_draft(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string conversationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string draftText);

    /// <summary>
    /// Target user and request text are combined in the single userIdReqMsg string.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void add_friend(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string userIdReqMsg);

    /// <summary>
    /// Takes just the friend's user id.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void delete_friend(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string friendUserId);

    /// <summary>
    /// ex is an extra string sent alongside blackUserId.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void add_black(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string blackUserId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string ex);

    /// <summary>
    /// Counterpart of add_black, taking only the user id to remove.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void remove_black(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string removeUserId);

    /// <summary>
    /// No filter arguments; the whole list comes back through the callback.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void get_black_list(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId);

    /// <summary>
    /// Request parameters travel as one string, req.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void get_friend_application_list_as_recipient(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string req);

    /// <summary>
    /// Has the same signature as refuse_friend_application below, so mixing the two up is not
    /// caught at compile time.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void accept_friend_application(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string userIdHandleMsg);

    /// <summary>
    /// userIdHandleMsg packs the applicant and the reply text into one string, as in
    /// accept_friend_application.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void refuse_friend_application(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string userIdHandleMsg);

    /// <summary>
    /// The profile fields to update travel as one userInfo string.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_self_info(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string userInfo);

    /// <summary>
    /// Takes only the group id.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void quit_group(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string groupId);

    /// <summary>
    /// All group creation data is in the single groupReqInfo string.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void create_group(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string groupReqInfo);

    /// <summary>
    /// joinSource is a plain 32-bit int whose allowed values are defined by the library.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void join_group(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string groupId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string reqMsg,
        int joinSource);

    /// <summary>
    /// Same shape as quit_group: callback, operationId, groupId.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void dismiss_group(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string groupId);

    /// <summary>
    /// Has the same shape as kick_group_member below, including reason before userIdList, so the
    /// two can be confused without any compiler warning.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void invite_user_to_group(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string groupId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string reason,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string userIdList);

    /// <summary>
    /// The userIdList string comes after reason, as in invite_user_to_group.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void kick_group_member(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string groupId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string reason,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string userIdList);

    /// <summary>
    /// filter, offset and count are three ints passed by value in this order after groupId.
    /// Swapping any two still compiles, because all three are int.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void get_group_member_list(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string groupId,
        int filter, int offset, int count);

    /// <summary>
    /// Group fields to change travel in one groupInfo string.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_group_info(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string groupInfo);

    /// <summary>
    /// The second string is the new owner's user id; both are plain UTF-8 ids.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void transfer_group_owner(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string groupId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string newOwnerUserId);

    /// <summary>
    /// Member fields travel in one groupMemberInfo string.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_group_member_info(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string groupMemberInfo);

    /// <summary>
    /// mutedSeconds is a 32-bit int, so its largest value is 2147483647 seconds.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void change_group_member_mute(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string groupId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string userId,
        int mutedSeconds);

    /// <summary>
    /// isMute is a plain int, not a bool, so the value reaches the library exactly as passed.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void change_group_mute(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string groupId,
        int isMute);

    // ----- 搜索 → 会话 / 关闭会话 -----
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void search_local_messages(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string searchParam);

    /// <summary>
    /// Group ids are packed into one string, groupIdList.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void get_specified_groups_info(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string groupIdList);

    /// <summary>
    /// Conversation settings travel in req, keyed by conversationId.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_conversation(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string conversationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string req);

    /// <summary>
    /// Takes only the conversation id.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void hide_conversation(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string conversationId);

    /// <summary>
    /// Takes only the conversation id; its result arrives only through the callback.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void delete_conversation_and_delete_all_msg(CbSISS cCallback,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string conversationId);

    /// <summary>
    /// Four picture strings follow operationId in a fixed order, so swapping any of them still
    /// compiles.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr create_image_message_by_url(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sourcePath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sourcePicture,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string bigPicture,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string snapshotPicture);

    /// <summary>
    /// All file details are packed into the single fileBaseInfo string.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr create_file_message_by_url(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operationId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string fileBaseInfo);

    /// <summary>
    /// Turns a pointer returned by the builders above into a managed string. A null pointer returns
    /// "" without reading memory. Otherwise the bytes up to the first zero byte are decoded as
    /// UTF-8, so bytes "ok" followed by 0 yield "ok". The ?? "" fallback means callers never
    /// receive null.
    /// </summary>
    public static string Utf8FromNative(IntPtr ptr) =>
        ptr == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(ptr) ?? "";
}
