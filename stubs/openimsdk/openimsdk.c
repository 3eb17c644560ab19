/*
 * stubs/openimsdk/openimsdk.c -- a STAND-IN for the OpenIM native SDK (libopenimsdk.dll, the OpenIM SDK's
 * C build), for RenteZo's tests and for running on Linux. It is NOT the real SDK and talks to no server.
 *
 * It exports every function src/Im/OpenIMInterop.cs imports, with the same C signatures, and does the work
 * in memory as one process-wide "server": users (a user exists once it has signed in), sign-in and the
 * connection events, friends, friend applications, black list, groups with members, roles, mutes and info,
 * conversations kept from the messages (a copy per user, like each client's local store), messages in the
 * SDK's JSON shape, history paging, revoke, delete, read marks, typing and local search.
 *
 * Like the real SDK, callbacks come from another thread: every call queues its results and one worker
 * thread runs them after the call has returned, in order; the strings handed to a callback are freed once
 * it returns. Functions returning char* hand over a malloc'd UTF-8 string that the caller keeps
 * (OpenIMInterop.Utf8FromNative copies it and frees nothing, as with the real SDK's C strings).
 *
 * Only what the app's IMService calls and listens to is done: listener event ids follow the SDK's C export
 * layer (0 connecting, 1 connect success, 2 connect failed, 4 token expired, 5-15 group, 16-22 friend,
 * 29-30 conversation, 32-56 message); error codes follow the OpenIM server (1001 args, 1002 no permission,
 * 1004 not found, 1101 user, 12xx group, 13xx relation, 14xx message, 1501 token) and SDK (10004 not signed
 * in, 10102 repeated sign-in, 10204 repeated message). Files of messages built from a local path are
 * "uploaded" by pointing their URL at the file itself.
 *
 * Build: gcc -shared -fPIC -fvisibility=hidden openimsdk.c -lcjson -pthread (see openimsdk.targets).
 */
#define _GNU_SOURCE
#include <cjson/cJSON.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef void (*CB_I_S)(int, char *);
typedef void (*CB_S_I_S_S)(char *, int, char *, char *);
typedef void (*CB_S_I_S_S_I)(char *, int, char *, char *, int);

/* ---- event ids ---- */
enum {
    EV_CONNECTING = 0, EV_CONNECT_SUCCESS = 1, EV_CONNECT_FAILED = 2, EV_KICKED_OFFLINE = 3, EV_TOKEN_EXPIRED = 4,
    EV_JOINED_GROUP_ADDED = 5, EV_JOINED_GROUP_DELETED = 6, EV_GROUP_MEMBER_ADDED = 7, EV_GROUP_MEMBER_DELETED = 8,
    EV_GROUP_INFO_CHANGED = 11, EV_GROUP_DISMISSED = 12, EV_GROUP_MEMBER_INFO_CHANGED = 13,
    EV_FRIEND_APPLICATION_ADDED = 16, EV_FRIEND_APPLICATION_ACCEPTED = 18, EV_FRIEND_APPLICATION_REJECTED = 19,
    EV_FRIEND_ADDED = 20, EV_FRIEND_DELETED = 21, EV_NEW_CONVERSATION = 29, EV_CONVERSATION_CHANGED = 30,
    EV_RECV_NEW_MESSAGE = 32, EV_MESSAGE_REVOKED = 35, EV_RECV_NEW_MESSAGES = 41, EV_RECV_ONLINE_ONLY_MESSAGE = 56,
};

/* ---- error codes ---- */
enum {
    E_ARGS = 1001, E_PERM = 1002, E_NOT_FOUND = 1004, E_USER = 1101,
    E_GROUP = 1201, E_NOT_IN_GROUP = 1203, E_DISMISSED = 1204,
    E_SELF = 1301, E_BLOCKED = 1302, E_NOT_FRIEND = 1303, E_ALREADY = 1304,
    E_MUTED = 1402, E_GROUP_MUTED = 1403, E_REVOKED = 1404, E_TOKEN = 1501,
    E_NOT_LOGIN = 10004, E_LOGIN_REPEAT = 10102, E_MSG_REPEAT = 10204,
};

enum { ROLE_OWNER = 100, ROLE_ADMIN = 60, ROLE_MEMBER = 20 };
enum { ST_LOGOUT = 1, ST_LOGGED = 3 };
enum { GROUP_DISMISSED = 2, GROUP_MUTED = 3 };
enum { CT_TEXT = 101, CT_PICTURE = 102, CT_SOUND = 103, CT_VIDEO = 104, CT_FILE = 105, CT_CUSTOM = 110,
       CT_TYPING = 113, CT_QUOTE = 114, CT_REVOKED = 2101 };

/* ======================================================================================================
 * Callback queue: one worker thread runs the callbacks in the order they were queued.
 * ====================================================================================================== */
typedef struct Job {
    CB_I_S evt; CB_S_I_S_S base; CB_S_I_S_S_I prog;
    int ev, code, progress;
    char *op, *msg, *data;
    struct Job *next;
} Job;

static pthread_mutex_t qlock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t qcond = PTHREAD_COND_INITIALIZER;
static Job *qhead, *qtail;
static bool worker_running;

static void *worker_main(void *arg)
{
    (void)arg;
    for (;;) {
        pthread_mutex_lock(&qlock);
        while (!qhead) pthread_cond_wait(&qcond, &qlock);
        Job *j = qhead;
        qhead = j->next;
        if (!qhead) qtail = NULL;
        pthread_mutex_unlock(&qlock);
        if (j->evt) j->evt(j->ev, j->data);
        else if (j->base) j->base(j->op, j->code, j->msg, j->data);
        else if (j->prog) j->prog(j->op, j->code, j->msg, j->data, j->progress);
        free(j->op); free(j->msg); free(j->data); free(j);
    }
    return NULL;
}

static char *dupz(const char *s) { return strdup(s ? s : ""); }

static void push_job(Job *j)
{
    pthread_mutex_lock(&qlock);
    if (!worker_running) {
        pthread_t t;
        if (pthread_create(&t, NULL, worker_main, NULL) == 0) { pthread_detach(t); worker_running = true; }
    }
    if (qtail) qtail->next = j; else qhead = j;
    qtail = j;
    pthread_cond_signal(&qcond);
    pthread_mutex_unlock(&qlock);
}

/* Queues a listener event; takes ownership of data. */
static void emit(CB_I_S cb, int ev, char *data)
{
    if (!cb) { free(data); return; }
    Job *j = calloc(1, sizeof *j);
    j->evt = cb; j->ev = ev; j->data = data ? data : dupz("");
    push_job(j);
}

/* Queues a listener event carrying a JSON value; takes ownership of v. */
static void emit_json(CB_I_S cb, int ev, cJSON *v)
{
    emit(cb, ev, v ? cJSON_PrintUnformatted(v) : NULL);
    cJSON_Delete(v);
}

static void reply(CB_S_I_S_S cb, const char *op, int code, const char *msg, char *data)
{
    if (!cb) { free(data); return; }
    Job *j = calloc(1, sizeof *j);
    j->base = cb; j->op = dupz(op); j->code = code; j->msg = dupz(msg); j->data = data ? data : dupz("");
    push_job(j);
}

static void reply_prog(CB_S_I_S_S_I cb, const char *op, int code, const char *msg, char *data, int progress)
{
    if (!cb) { free(data); return; }
    Job *j = calloc(1, sizeof *j);
    j->prog = cb; j->op = dupz(op); j->code = code; j->msg = dupz(msg); j->data = data ? data : dupz("");
    j->progress = progress;
    push_job(j);
}

/* Success with a JSON result (takes ownership; NULL = empty data). */
static void ok(CB_S_I_S_S cb, const char *op, cJSON *v)
{
    reply(cb, op, 0, "", v ? cJSON_PrintUnformatted(v) : NULL);
    cJSON_Delete(v);
}

static void fail(CB_S_I_S_S cb, const char *op, int code, const char *fmt, ...)
{
    char buf[512];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    reply(cb, op, code, buf, NULL);
}

/* ======================================================================================================
 * JSON helpers.
 * ====================================================================================================== */
static const cJSON *jv(const cJSON *o, const char *k)
{
    const cJSON *v = o ? cJSON_GetObjectItemCaseSensitive(o, k) : NULL;
    return v && !cJSON_IsNull(v) ? v : NULL;
}

static const char *js(const cJSON *o, const char *k)
{
    const cJSON *v = jv(o, k);
    return v && cJSON_IsString(v) && v->valuestring ? v->valuestring : "";
}

static double jnum(const cJSON *o, const char *k, double def)
{
    const cJSON *v = jv(o, k);
    if (v && cJSON_IsNumber(v)) return v->valuedouble;
    if (v && cJSON_IsBool(v)) return cJSON_IsTrue(v) ? 1 : 0;
    return def;
}

static bool jb(const cJSON *o, const char *k) { return jnum(o, k, 0) != 0; }

static void put(cJSON *o, const char *k, cJSON *v)
{
    if (cJSON_GetObjectItemCaseSensitive(o, k)) cJSON_ReplaceItemInObjectCaseSensitive(o, k, v);
    else cJSON_AddItemToObject(o, k, v);
}
static void puts_(cJSON *o, const char *k, const char *v) { put(o, k, cJSON_CreateString(v ? v : "")); }
static void putn(cJSON *o, const char *k, double v) { put(o, k, cJSON_CreateNumber(v)); }
static void putb(cJSON *o, const char *k, bool v) { put(o, k, cJSON_CreateBool(v)); }

/* Parses a JSON array of strings (user or group ids); NULL when it is not one. */
static cJSON *parse_ids(const char *s)
{
    cJSON *a = cJSON_Parse(s ? s : "");
    if (!cJSON_IsArray(a)) { cJSON_Delete(a); return NULL; }
    const cJSON *e;
    cJSON_ArrayForEach(e, a) if (!cJSON_IsString(e)) { cJSON_Delete(a); return NULL; }
    return a;
}

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static uint64_t mix(uint64_t x)
{
    x += 0x9e3779b97f4a7c15ULL;
    x = (x ^ (x >> 30)) * 0xbf58476d1ce4e5b9ULL;
    x = (x ^ (x >> 27)) * 0x94d049bb133111ebULL;
    return x ^ (x >> 31);
}

static uint64_t id_counter;
static uint64_t next_rand(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return mix(((uint64_t)ts.tv_sec << 32) ^ (uint64_t)ts.tv_nsec ^ ((uint64_t)getpid() << 48) ^ mix(++id_counter));
}

/* 32 hex characters, as the SDK's client message ids. */
static void new_hex_id(char out[33]) { snprintf(out, 33, "%016llx%016llx", (unsigned long long)next_rand(), (unsigned long long)next_rand()); }

/* ======================================================================================================
 * The in-memory server (guarded by S).
 * ====================================================================================================== */
static pthread_mutex_t S = PTHREAD_MUTEX_INITIALIZER;

static CB_I_S conn_cb, group_cb, conv_cb, msg_cb, batch_cb, friend_cb;
static bool inited;
static int platform_id = 3;
static char *self_id;            /* the signed-in user, NULL when signed out */

static cJSON *users;     /* userID -> {userID, nickname, faceURL, ex, createTime} */
static cJSON *friends;   /* [{ownerUserID, userID, remark, createTime, addSource, operatorUserID, ex}] */
static cJSON *requests;  /* [{fromUserID, toUserID, handleResult, reqMsg, createTime, handlerUserID, ...}] */
static cJSON *blacks;    /* [{ownerUserID, userID, createTime, addSource, operatorUserID, ex}] */
static cJSON *groups;    /* groupID -> group info (memberCount is computed) */
static cJSON *members;   /* groupID -> [member] */
static cJSON *convs;     /* ownerUserID -> conversationID -> conversation, its messages under "_msgs" */
static cJSON *seqs;      /* conversationID -> last seq */

#define ENTER() do { pthread_mutex_lock(&S); ensure_state(); } while (0)
#define LEAVE() pthread_mutex_unlock(&S)
#define S0(s) ((s) ? (s) : "")
#define NEED_LOGIN(cb, op) \
    if (!self_id) { fail(cb, op, E_NOT_LOGIN, "not logged in"); LEAVE(); return; }

static void ensure_state(void)
{
    if (users) return;
    users = cJSON_CreateObject(); friends = cJSON_CreateArray(); requests = cJSON_CreateArray();
    blacks = cJSON_CreateArray(); groups = cJSON_CreateObject(); members = cJSON_CreateObject();
    convs = cJSON_CreateObject(); seqs = cJSON_CreateObject();
}

static bool is_self(const char *uid) { return self_id && uid && strcmp(self_id, uid) == 0; }

/* ---- users ---- */
static cJSON *user_get(const char *uid) { return uid && *uid ? cJSON_GetObjectItemCaseSensitive(users, uid) : NULL; }
static const char *nick_of(const char *uid) { cJSON *u = user_get(uid); return u ? js(u, "nickname") : ""; }
static const char *face_of(const char *uid) { cJSON *u = user_get(uid); return u ? js(u, "faceURL") : ""; }

static cJSON *user_touch(const char *uid)
{
    cJSON *u = user_get(uid);
    if (u) return u;
    u = cJSON_CreateObject();
    puts_(u, "userID", uid);
    puts_(u, "nickname", uid);   /* the registration's nickname is not known here; the id stands in */
    puts_(u, "faceURL", "");
    puts_(u, "ex", "");
    putn(u, "createTime", (double)now_ms());
    cJSON_AddItemToObject(users, uid, u);
    return u;
}

/* ---- friends, applications, black list ---- */
static int rec_index(cJSON *arr, const char *k1, const char *v1, const char *k2, const char *v2)
{
    int i = 0;
    const cJSON *e;
    cJSON_ArrayForEach(e, arr) {
        if (strcmp(js(e, k1), v1) == 0 && strcmp(js(e, k2), v2) == 0) return i;
        i++;
    }
    return -1;
}
static cJSON *friend_rec(const char *owner, const char *uid)
{
    int i = rec_index(friends, "ownerUserID", owner, "userID", uid);
    return i < 0 ? NULL : cJSON_GetArrayItem(friends, i);
}
static cJSON *black_rec(const char *owner, const char *uid)
{
    int i = rec_index(blacks, "ownerUserID", owner, "userID", uid);
    return i < 0 ? NULL : cJSON_GetArrayItem(blacks, i);
}

/* A friend or black record as the SDK returns it: the user's current name and face added; the id also
   under the older SDK's name (friendUserID / blockUserID). */
static cJSON *relation_out(const cJSON *rec, const char *old_id_key)
{
    cJSON *o = cJSON_Duplicate(rec, 1);
    const char *uid = js(rec, "userID");
    puts_(o, old_id_key, uid);
    puts_(o, "nickname", nick_of(uid));
    puts_(o, "faceURL", face_of(uid));
    return o;
}

static void add_friend_rec(const char *owner, const char *uid, const char *operator_id)
{
    if (friend_rec(owner, uid)) return;
    cJSON *f = cJSON_CreateObject();
    puts_(f, "ownerUserID", owner);
    puts_(f, "userID", uid);
    puts_(f, "remark", "");
    putn(f, "createTime", (double)now_ms());
    putn(f, "addSource", 1);
    puts_(f, "operatorUserID", operator_id);
    puts_(f, "ex", "");
    puts_(f, "attachedInfo", "");
    putb(f, "isPinned", false);
    cJSON_AddItemToArray(friends, f);
}

static cJSON *request_out(const cJSON *r)
{
    cJSON *o = cJSON_Duplicate(r, 1);
    puts_(o, "fromNickname", nick_of(js(r, "fromUserID")));
    puts_(o, "fromFaceURL", face_of(js(r, "fromUserID")));
    puts_(o, "toNickname", nick_of(js(r, "toUserID")));
    puts_(o, "toFaceURL", face_of(js(r, "toUserID")));
    return o;
}

/* ---- groups ---- */
static cJSON *group_get(const char *gid) { return gid && *gid ? cJSON_GetObjectItemCaseSensitive(groups, gid) : NULL; }
static cJSON *group_members(const char *gid) { return cJSON_GetObjectItemCaseSensitive(members, gid); }
static cJSON *member_get(const char *gid, const char *uid)
{
    cJSON *arr = group_members(gid);
    const cJSON *e;
    cJSON_ArrayForEach(e, arr) if (strcmp(js(e, "userID"), S0(uid)) == 0) return (cJSON *)e;
    return NULL;
}
static int member_index(const char *gid, const char *uid)
{
    int i = 0;
    const cJSON *e;
    cJSON_ArrayForEach(e, group_members(gid)) { if (strcmp(js(e, "userID"), uid) == 0) return i; i++; }
    return -1;
}
static int role_of(const cJSON *m) { return m ? (int)jnum(m, "roleLevel", ROLE_MEMBER) : 0; }

static cJSON *group_out(const cJSON *g)
{
    cJSON *o = cJSON_Duplicate(g, 1);
    putn(o, "memberCount", cJSON_GetArraySize(group_members(js(g, "groupID"))));
    return o;
}

/* A member's group nickname and face default to the user's own. */
static cJSON *member_out(const cJSON *m)
{
    cJSON *o = cJSON_Duplicate(m, 1);
    const char *uid = js(m, "userID");
    if (!*js(m, "nickname")) puts_(o, "nickname", nick_of(uid));
    if (!*js(m, "faceURL")) puts_(o, "faceURL", face_of(uid));
    return o;
}

static cJSON *member_new(const char *gid, const char *uid, int role, int source, const char *inviter)
{
    cJSON *m = cJSON_CreateObject();
    puts_(m, "groupID", gid);
    puts_(m, "userID", uid);
    puts_(m, "nickname", "");
    puts_(m, "faceURL", "");
    putn(m, "roleLevel", role);
    putn(m, "joinTime", (double)now_ms());
    putn(m, "joinSource", source);
    puts_(m, "inviterUserID", inviter);
    putn(m, "muteEndTime", 0);
    puts_(m, "operatorUserID", inviter);
    puts_(m, "ex", "");
    puts_(m, "attachedInfo", "");
    return m;
}

/* The common checks of a group operation by the signed-in user: 0, or the error code (with *err set). */
static int group_check(const char *gid, cJSON **g, cJSON **me, const char **err)
{
    *g = group_get(gid);
    if (!*g) { *err = "group not found"; return E_GROUP; }
    if ((int)jnum(*g, "status", 0) == GROUP_DISMISSED) { *err = "group dismissed"; return E_DISMISSED; }
    *me = member_get(gid, self_id);
    if (!*me) { *err = "not in group"; return E_NOT_IN_GROUP; }
    return 0;
}

static void group_event(int ev, cJSON *v) { emit_json(group_cb, ev, v); }

/* ---- conversations ---- */
static void conv_id_single(char *out, size_t n, const char *a, const char *b)
{
    if (strcmp(a, b) > 0) { const char *t = a; a = b; b = t; }
    snprintf(out, n, "si_%s_%s", a, b);
}

static cJSON *conv_table(const char *owner)
{
    cJSON *t = cJSON_GetObjectItemCaseSensitive(convs, owner);
    if (!t) { t = cJSON_CreateObject(); cJSON_AddItemToObject(convs, owner, t); }
    return t;
}

static cJSON *conv_get(const char *owner, const char *cid)
{
    cJSON *t = cJSON_GetObjectItemCaseSensitive(convs, S0(owner));
    return t && cid && *cid ? cJSON_GetObjectItemCaseSensitive(t, cid) : NULL;
}

static cJSON *conv_new(const char *owner, const char *cid, int type, const char *peer, const char *gid)
{
    cJSON *c = cJSON_CreateObject();
    puts_(c, "conversationID", cid);
    putn(c, "conversationType", type);
    puts_(c, "userID", peer);
    puts_(c, "groupID", gid);
    putn(c, "recvMsgOpt", 0);
    putn(c, "unreadCount", 0);
    puts_(c, "draftText", "");
    putn(c, "draftTextTime", 0);
    putb(c, "isPinned", false);
    puts_(c, "ex", "");
    putb(c, "_hidden", false);
    cJSON_AddItemToObject(c, "_msgs", cJSON_CreateArray());
    cJSON_AddItemToObject(conv_table(owner), cid, c);
    return c;
}

/* The owner's conversation with that id, made from the id when it does not exist yet ("si_<a>_<b>" with the
   owner as one of the two, or "sg_<groupID>" of an existing group). */
static cJSON *conv_resolve(const char *owner, const char *cid)
{
    cJSON *c = conv_get(owner, cid);
    if (c || !cid) return c;
    size_t ol = strlen(owner);
    if (strncmp(cid, "sg_", 3) == 0 && group_get(cid + 3)) return conv_new(owner, cid, 3, "", cid + 3);
    if (strncmp(cid, "si_", 3) != 0) return NULL;
    const char *rest = cid + 3;
    size_t rl = strlen(rest);
    char peer[256] = "";
    if (rl > ol && strncmp(rest, owner, ol) == 0 && rest[ol] == '_') snprintf(peer, sizeof peer, "%s", rest + ol + 1);
    else if (rl > ol && strcmp(rest + rl - ol, owner) == 0 && rest[rl - ol - 1] == '_')
        snprintf(peer, sizeof peer, "%.*s", (int)(rl - ol - 1), rest);
    if (!*peer || !user_get(peer)) return NULL;
    char check[600];
    conv_id_single(check, sizeof check, owner, peer);
    return strcmp(check, cid) == 0 ? conv_new(owner, cid, 1, peer, "") : NULL;
}

static cJSON *conv_msgs(cJSON *c) { return cJSON_GetObjectItemCaseSensitive(c, "_msgs"); }

static cJSON *conv_latest(cJSON *c)
{
    cJSON *m = conv_msgs(c);
    int n = cJSON_GetArraySize(m);
    return n ? cJSON_GetArrayItem(m, n - 1) : NULL;
}

static int msg_index(cJSON *c, const char *client_msg_id)
{
    int i = 0;
    const cJSON *e;
    cJSON_ArrayForEach(e, conv_msgs(c)) { if (strcmp(js(e, "clientMsgID"), S0(client_msg_id)) == 0) return i; i++; }
    return -1;
}

/* A conversation as the SDK returns it: the stored fields plus the names, the latest message (as a JSON
   string, like the SDK) and its time. Fields starting with '_' stay inside. */
static cJSON *conv_out(const char *owner, cJSON *c)
{
    cJSON *o = cJSON_CreateObject();
    const cJSON *e;
    cJSON_ArrayForEach(e, c) if (e->string[0] != '_') cJSON_AddItemToObject(o, e->string, cJSON_Duplicate(e, 1));
    const char *peer = js(c, "userID"), *gid = js(c, "groupID");
    if (*gid) {
        cJSON *g = group_get(gid);
        puts_(o, "showName", g ? js(g, "groupName") : "");
        puts_(o, "faceURL", g ? js(g, "faceURL") : "");
        putb(o, "isNotInGroup", member_get(gid, owner) == NULL);
    } else {
        cJSON *f = friend_rec(owner, peer);
        puts_(o, "showName", f && *js(f, "remark") ? js(f, "remark") : nick_of(peer));
        puts_(o, "faceURL", face_of(peer));
        putb(o, "isNotInGroup", false);
    }
    cJSON *latest = conv_latest(c);
    char *s = latest ? cJSON_PrintUnformatted(latest) : NULL;
    puts_(o, "latestMsg", s ? s : "");
    free(s);
    putn(o, "latestMsgSendTime", latest ? jnum(latest, "sendTime", 0) : 0);
    putn(o, "maxSeq", latest ? jnum(latest, "seq", 0) : 0);
    return o;
}

static cJSON *conv_out_list(const char *owner, cJSON *c)
{
    cJSON *a = cJSON_CreateArray();
    cJSON_AddItemToArray(a, conv_out(owner, c));
    return a;
}

static void conv_changed_event(cJSON *c) { emit_json(conv_cb, EV_CONVERSATION_CHANGED, conv_out_list(self_id, c)); }

static double conv_sort_time(const cJSON *c)
{
    cJSON *l = conv_latest((cJSON *)c);
    double t = l ? jnum(l, "sendTime", 0) : 0, d = jnum(c, "draftTextTime", 0);
    return d > t ? d : t;
}

static int conv_cmp(const void *a, const void *b)
{
    const cJSON *x = *(cJSON *const *)a, *y = *(cJSON *const *)b;
    bool px = jb(x, "isPinned"), py = jb(y, "isPinned");
    if (px != py) return px ? -1 : 1;
    double tx = conv_sort_time(x), ty = conv_sort_time(y);
    return tx > ty ? -1 : tx < ty ? 1 : 0;
}

/* ======================================================================================================
 * Messages
 * ====================================================================================================== */
static cJSON *msg_new(int content_type)
{
    cJSON *m = cJSON_CreateObject();
    char id[33];
    new_hex_id(id);
    long long t = now_ms();
    puts_(m, "clientMsgID", id);
    puts_(m, "serverMsgID", "");
    putn(m, "createTime", (double)t);
    putn(m, "sendTime", (double)t);
    putn(m, "sessionType", 0);
    puts_(m, "sendID", S0(self_id));
    puts_(m, "recvID", "");
    putn(m, "msgFrom", 100);
    putn(m, "contentType", content_type);
    putn(m, "senderPlatformID", platform_id);
    puts_(m, "senderNickname", nick_of(self_id));
    puts_(m, "senderFaceUrl", face_of(self_id));
    puts_(m, "groupID", "");
    putn(m, "seq", 0);
    putb(m, "isRead", false);
    putn(m, "status", 1);
    puts_(m, "attachedInfo", "");
    puts_(m, "ex", "");
    puts_(m, "localEx", "");
    return m;
}

static char *msg_ret(cJSON *m)
{
    char *s = m ? cJSON_PrintUnformatted(m) : NULL;
    cJSON_Delete(m);
    return s ? s : dupz("");
}

static long long file_size(const char *p)
{
    struct stat st;
    return p && *p && stat(p, &st) == 0 && S_ISREG(st.st_mode) ? (long long)st.st_size : -1;
}

static const char *base_name(const char *p)
{
    const char *s = strrchr(p, '/'), *b = strrchr(p, '\\');
    if (b > s) s = b;
    return s ? s + 1 : p;
}

static const char *ext_of(const char *p)
{
    const char *b = base_name(p), *d = strrchr(b, '.');
    return d ? d + 1 : "";
}

/* The address a local file is "uploaded" to here: the file itself. */
static char *file_url(const char *path)
{
    size_t n = strlen(path) + 16;
    char *u = malloc(n);
    snprintf(u, n, path[0] == '/' ? "file://%s" : "file:///%s", path);
    for (char *c = u; *c; c++) if (*c == '\\') *c = '/';
    return u;
}

/* Puts the file's URL under key k of o. */
static void put_file_url(cJSON *o, const char *k, const char *path)
{
    char *u = file_url(path);
    puts_(o, k, u);
    free(u);
}

/* Delivers one message to the signed-in user's message listener (batch listener first, as the SDK does). */
static void deliver(const cJSON *m)
{
    if (batch_cb) {
        cJSON *a = cJSON_CreateArray();
        cJSON_AddItemToArray(a, cJSON_Duplicate(m, 1));
        emit_json(batch_cb, EV_RECV_NEW_MESSAGES, a);
    } else {
        emit_json(msg_cb, EV_RECV_NEW_MESSAGE, cJSON_Duplicate(m, 1));
    }
}

/* Every stored copy of a message (one per user holding the conversation) gets f applied. */
typedef void (*CopyFn)(const char *owner, cJSON *conv, int index, void *ctx);
static void for_each_copy(const char *cid, const char *client_msg_id, CopyFn f, void *ctx)
{
    cJSON *t;
    cJSON_ArrayForEach(t, convs) {
        cJSON *c = cJSON_GetObjectItemCaseSensitive(t, cid);
        if (!c) continue;
        int i = msg_index(c, client_msg_id);
        if (i >= 0) f(t->string, c, i, ctx);
    }
}

/* ---- text fields a local search looks into ---- */
static bool has_kw(const cJSON *m, const char *kw)
{
    static const char *fields[][2] = {
        { "textElem", "content" }, { "quoteElem", "text" }, { "fileElem", "fileName" },
        { "customElem", "data" }, { "customElem", "description" }, { "customElem", "extension" },
    };
    for (size_t i = 0; i < sizeof fields / sizeof fields[0]; i++) {
        const cJSON *e = cJSON_GetObjectItemCaseSensitive(m, fields[i][0]);
        if (e && strcasestr(js(e, fields[i][1]), kw)) return true;
    }
    return false;
}

/* ======================================================================================================
 * Exports: listeners and life cycle
 * ====================================================================================================== */
EXPORT void set_group_listener(CB_I_S cb) { ENTER(); group_cb = cb; LEAVE(); }
EXPORT void set_conversation_listener(CB_I_S cb) { ENTER(); conv_cb = cb; LEAVE(); }
EXPORT void set_advanced_msg_listener(CB_I_S cb) { ENTER(); msg_cb = cb; LEAVE(); }
EXPORT void set_batch_msg_listener(CB_I_S cb) { ENTER(); batch_cb = cb; LEAVE(); }
EXPORT void set_user_listener(CB_I_S cb) { (void)cb; }   /* no user events are raised */
EXPORT void set_friend_listener(CB_I_S cb) { ENTER(); friend_cb = cb; LEAVE(); }
EXPORT void set_custom_business_listener(CB_I_S cb) { (void)cb; }

/* config: {platformID, apiAddr, wsAddr, dataDir, ...}; false when it is not a JSON object. */
EXPORT bool init_sdk(CB_I_S cb, char *op, char *config)
{
    (void)op;
    ENTER();
    cJSON *c = cJSON_Parse(S0(config));
    bool good = cJSON_IsObject(c);
    if (good) {
        conn_cb = cb;
        inited = true;
        int p = (int)jnum(c, "platformID", 0);
        if (p > 0) platform_id = p;
    }
    cJSON_Delete(c);
    LEAVE();
    return good;
}

/* Any non-empty token is accepted; an empty one is refused as expired (the events the SDK raises when the
   server rejects a token: connect failed, then token expired). */
EXPORT void login(CB_S_I_S_S cb, char *op, char *uid, char *token)
{
    ENTER();
    if (!inited) { fail(cb, op, E_NOT_LOGIN, "sdk not initialized"); LEAVE(); return; }
    if (!uid || !*uid) { fail(cb, op, E_ARGS, "userID is empty"); LEAVE(); return; }
    if (self_id) { fail(cb, op, E_LOGIN_REPEAT, "login repeat: %s is signed in", self_id); LEAVE(); return; }
    emit(conn_cb, EV_CONNECTING, NULL);
    if (!token || !*token) {
        cJSON *e = cJSON_CreateObject();
        putn(e, "errCode", E_TOKEN);
        puts_(e, "errMsg", "token expired");
        emit_json(conn_cb, EV_CONNECT_FAILED, e);
        emit(conn_cb, EV_TOKEN_EXPIRED, NULL);
        fail(cb, op, E_TOKEN, "token expired: empty token for %s", uid);
        LEAVE();
        return;
    }
    user_touch(uid);
    self_id = strdup(uid);
    emit(conn_cb, EV_CONNECT_SUCCESS, NULL);
    ok(cb, op, NULL);
    LEAVE();
}

EXPORT void logout(CB_S_I_S_S cb, char *op)
{
    ENTER();
    free(self_id);
    self_id = NULL;
    ok(cb, op, NULL);
    LEAVE();
}

/* 1 signed out, 3 signed in. */
EXPORT long long get_login_status(char *op)
{
    (void)op;
    ENTER();
    long long s = self_id ? ST_LOGGED : ST_LOGOUT;
    LEAVE();
    return s;
}

EXPORT char *get_login_user(void)
{
    ENTER();
    char *s = dupz(self_id);
    LEAVE();
    return s;
}

/* ======================================================================================================
 * Exports: building messages (a malloc'd message JSON; "" when the input is unusable)
 * ====================================================================================================== */
EXPORT char *create_text_message(char *op, char *text)
{
    (void)op;
    ENTER();
    cJSON *m = msg_new(CT_TEXT), *e = cJSON_CreateObject();
    puts_(e, "content", S0(text));
    cJSON_AddItemToObject(m, "textElem", e);
    LEAVE();
    return msg_ret(m);
}

EXPORT char *create_custom_message(char *op, char *data, char *extension, char *description)
{
    (void)op;
    ENTER();
    cJSON *m = msg_new(CT_CUSTOM), *e = cJSON_CreateObject();
    puts_(e, "data", S0(data));
    puts_(e, "extension", S0(extension));
    puts_(e, "description", S0(description));
    cJSON_AddItemToObject(m, "customElem", e);
    LEAVE();
    return msg_ret(m);
}

EXPORT char *create_quote_message(char *op, char *text, char *message)
{
    (void)op;
    cJSON *q = cJSON_Parse(S0(message));
    if (!cJSON_IsObject(q)) { cJSON_Delete(q); return dupz(""); }
    ENTER();
    cJSON *m = msg_new(CT_QUOTE), *e = cJSON_CreateObject();
    puts_(e, "text", S0(text));
    cJSON_AddItemToObject(e, "quoteMessage", q);
    cJSON_AddItemToObject(m, "quoteElem", e);
    LEAVE();
    return msg_ret(m);
}

EXPORT char *create_sound_message_from_full_path(char *op, char *path, long long duration)
{
    (void)op;
    long long size = file_size(path);
    if (size < 0) return dupz("");
    ENTER();
    cJSON *m = msg_new(CT_SOUND), *e = cJSON_CreateObject();
    char id[33];
    new_hex_id(id);
    puts_(e, "uuid", id);
    puts_(e, "soundPath", path);
    put_file_url(e, "sourceUrl", path);
    putn(e, "dataSize", (double)size);
    putn(e, "duration", (double)duration);
    puts_(e, "soundType", ext_of(path));
    cJSON_AddItemToObject(m, "soundElem", e);
    LEAVE();
    return msg_ret(m);
}

EXPORT char *create_video_message_from_full_path(char *op, char *path, char *video_type, long long duration, char *snapshot)
{
    (void)op;
    long long size = file_size(path), snap = file_size(snapshot);
    if (size < 0) return dupz("");
    ENTER();
    cJSON *m = msg_new(CT_VIDEO), *e = cJSON_CreateObject();
    char id[33];
    new_hex_id(id);
    puts_(e, "videoPath", path);
    puts_(e, "videoUUID", id);
    put_file_url(e, "videoUrl", path);
    puts_(e, "videoType", *S0(video_type) ? video_type : ext_of(path));
    putn(e, "videoSize", (double)size);
    putn(e, "duration", (double)duration);
    puts_(e, "snapshotPath", snap >= 0 ? snapshot : "");
    putn(e, "snapshotSize", snap >= 0 ? (double)snap : 0);
    if (snap >= 0) put_file_url(e, "snapshotUrl", snapshot); else puts_(e, "snapshotUrl", "");
    cJSON_AddItemToObject(m, "videoElem", e);
    LEAVE();
    return msg_ret(m);
}

/* A new message carrying the content of the given one (its type and element), ready to send elsewhere. */
EXPORT char *create_forward_message(char *op, char *src)
{
    (void)op;
    cJSON *s = cJSON_Parse(S0(src));
    int ct = (int)jnum(s, "contentType", 0);
    if (!cJSON_IsObject(s) || ct == 0 || ct == CT_REVOKED) { cJSON_Delete(s); return dupz(""); }
    ENTER();
    cJSON *m = msg_new(ct);
    cJSON *e;
    cJSON_ArrayForEach(e, s)
        if (strlen(e->string) > 4 && !strcmp(e->string + strlen(e->string) - 4, "Elem"))
            put(m, e->string, cJSON_Duplicate(e, 1));
    cJSON_Delete(s);
    LEAVE();
    return msg_ret(m);
}

EXPORT char *create_image_message_by_url(char *op, char *source_path, char *source_picture, char *big_picture, char *snapshot_picture)
{
    (void)op;
    cJSON *pics[3] = { cJSON_Parse(S0(source_picture)), cJSON_Parse(S0(big_picture)), cJSON_Parse(S0(snapshot_picture)) };
    if (!cJSON_IsObject(pics[0])) { for (int i = 0; i < 3; i++) cJSON_Delete(pics[i]); return dupz(""); }
    for (int i = 1; i < 3; i++)
        if (!cJSON_IsObject(pics[i])) { cJSON_Delete(pics[i]); pics[i] = cJSON_Duplicate(pics[0], 1); }
    ENTER();
    cJSON *m = msg_new(CT_PICTURE), *e = cJSON_CreateObject();
    puts_(e, "sourcePath", S0(source_path));
    cJSON_AddItemToObject(e, "sourcePicture", pics[0]);
    cJSON_AddItemToObject(e, "bigPicture", pics[1]);
    cJSON_AddItemToObject(e, "snapshotPicture", pics[2]);
    cJSON_AddItemToObject(m, "pictureElem", e);
    LEAVE();
    return msg_ret(m);
}

EXPORT char *create_file_message_by_url(char *op, char *file_base_info)
{
    (void)op;
    cJSON *e = cJSON_Parse(S0(file_base_info));
    if (!cJSON_IsObject(e)) { cJSON_Delete(e); return dupz(""); }
    ENTER();
    cJSON *m = msg_new(CT_FILE);
    cJSON_AddItemToObject(m, "fileElem", e);
    LEAVE();
    return msg_ret(m);
}

/* ======================================================================================================
 * Exports: sending and the message store
 * ====================================================================================================== */

/* The checks a send passes before anything is stored: 0 or an error code with *err. */
static int send_check(const char *recv, const char *gid, char *err, size_t n)
{
    if (*gid) {
        cJSON *g, *me;
        const char *e;
        int code = group_check(gid, &g, &me, &e);
        if (code) { snprintf(err, n, "%s: %s", e, gid); return code; }
        if ((int)jnum(g, "status", 0) == GROUP_MUTED && role_of(me) < ROLE_ADMIN) { snprintf(err, n, "group is muted"); return E_GROUP_MUTED; }
        if (jnum(me, "muteEndTime", 0) > (double)now_ms()) { snprintf(err, n, "you are muted in this group"); return E_MUTED; }
        return 0;
    }
    if (!*recv) { snprintf(err, n, "recvID and groupID are both empty"); return E_ARGS; }
    if (!user_get(recv)) { snprintf(err, n, "user not found: %s", recv); return E_USER; }
    if (black_rec(recv, self_id)) { snprintf(err, n, "blocked by %s", recv); return E_BLOCKED; }
    return 0;
}

/* Stores a copy for one owner; returns the owner's conversation; *created tells a new (or unhidden) one. */
static cJSON *store_copy(const char *owner, const char *cid, const cJSON *m, const char *peer, const char *gid, bool *created)
{
    cJSON *c = conv_get(owner, cid);
    *created = !c || jb(c, "_hidden");
    if (!c) c = conv_new(owner, cid, *gid ? 3 : 1, peer, gid);
    putb(c, "_hidden", false);
    cJSON_AddItemToArray(conv_msgs(c), cJSON_Duplicate(m, 1));
    if (strcmp(owner, js(m, "sendID")) != 0) putn(c, "unreadCount", jnum(c, "unreadCount", 0) + 1);
    return c;
}

/* Stores and delivers the message (the app sends nothing online-only, and its files already have URLs): one
   progress report (100), then the sent message. */
EXPORT void send_message(CB_S_I_S_S_I cb, char *op, char *message, char *recv_id, char *group_id, char *offline_push, int online_only)
{
    (void)offline_push; (void)online_only;
    ENTER();
    const char *recv = S0(recv_id), *gid = S0(group_id);
    char err[300];
    if (!self_id) { reply_prog(cb, op, E_NOT_LOGIN, "not logged in", NULL, 0); LEAVE(); return; }
    cJSON *m = cJSON_Parse(S0(message));
    if (!cJSON_IsObject(m) || !*js(m, "clientMsgID") || jnum(m, "contentType", 0) <= 0) {
        cJSON_Delete(m);
        reply_prog(cb, op, E_ARGS, "message is not a message JSON", NULL, 0);
        LEAVE();
        return;
    }
    int code = send_check(recv, gid, err, sizeof err);
    char cid[600];
    if (*gid) snprintf(cid, sizeof cid, "sg_%s", gid);
    else conv_id_single(cid, sizeof cid, self_id, recv);
    cJSON *mine = conv_get(self_id, cid);
    if (!code && mine && msg_index(mine, js(m, "clientMsgID")) >= 0) { snprintf(err, sizeof err, "message already sent"); code = E_MSG_REPEAT; }
    if (code) { cJSON_Delete(m); reply_prog(cb, op, code, err, NULL, 0); LEAVE(); return; }

    char sid[33];
    new_hex_id(sid);
    puts_(m, "serverMsgID", sid);
    puts_(m, "sendID", self_id);
    puts_(m, "recvID", *gid ? "" : recv);
    puts_(m, "groupID", gid);
    putn(m, "sessionType", *gid ? 3 : 1);
    putn(m, "sendTime", (double)now_ms());
    if (jnum(m, "createTime", 0) <= 0) putn(m, "createTime", jnum(m, "sendTime", 0));
    putn(m, "senderPlatformID", platform_id);
    puts_(m, "senderNickname", nick_of(self_id));
    puts_(m, "senderFaceUrl", face_of(self_id));
    putn(m, "status", 2);
    putb(m, "isRead", false);
    reply_prog(cb, op, 0, "", NULL, 100);

    cJSON *seq = cJSON_GetObjectItemCaseSensitive(seqs, cid);
    double next = seq ? seq->valuedouble + 1 : 1;
    if (seq) cJSON_SetNumberValue(seq, next); else cJSON_AddNumberToObject(seqs, cid, next);
    putn(m, "seq", next);
    bool created = false, c2;
    cJSON *my_conv = NULL;
    if (*gid) {
        const cJSON *mem;
        cJSON_ArrayForEach(mem, group_members(gid)) {
            const char *owner = js(mem, "userID");
            cJSON *c = store_copy(owner, cid, m, "", gid, &c2);
            if (is_self(owner)) { my_conv = c; created = c2; }
        }
    } else {
        my_conv = store_copy(self_id, cid, m, recv, "", &created);
        if (strcmp(recv, self_id) != 0) store_copy(recv, cid, m, self_id, "", &c2);
    }
    if (*gid || strcmp(recv, self_id) == 0) deliver(m);
    emit_json(conv_cb, created ? EV_NEW_CONVERSATION : EV_CONVERSATION_CHANGED, conv_out_list(self_id, my_conv));
    reply_prog(cb, op, 0, "", msg_ret(m), 100);
    LEAVE();
}

/* {conversationID, startClientMsgID, count}: the count messages before startClientMsgID ("" = the newest),
   oldest first, with isEnd when nothing older is left. */
EXPORT void get_advanced_history_message_list(CB_S_I_S_S cb, char *op, char *options)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *o = cJSON_Parse(S0(options));
    if (!cJSON_IsObject(o)) { cJSON_Delete(o); fail(cb, op, E_ARGS, "bad options"); LEAVE(); return; }
    cJSON *c = conv_get(self_id, js(o, "conversationID"));
    int count = (int)jnum(o, "count", 20);
    if (count <= 0) count = 20;
    cJSON *list = cJSON_CreateArray();
    int end = c ? cJSON_GetArraySize(conv_msgs(c)) : 0;
    const char *start = js(o, "startClientMsgID");
    if (c && *start) {
        end = msg_index(c, start);
        if (end < 0) {
            cJSON_Delete(list);
            fail(cb, op, E_NOT_FOUND, "startClientMsgID not found: %s", start);
            cJSON_Delete(o);
            LEAVE();
            return;
        }
    }
    int from = end > count ? end - count : 0;
    for (int i = from; i < end; i++) cJSON_AddItemToArray(list, cJSON_Duplicate(cJSON_GetArrayItem(conv_msgs(c), i), 1));
    cJSON *r = cJSON_CreateObject();
    cJSON_AddItemToObject(r, "messageList", list);
    putb(r, "isEnd", from == 0);
    putn(r, "lastMinSeq", from < end ? jnum(cJSON_GetArrayItem(list, 0), "seq", 0) : 0);
    putn(r, "errCode", 0);
    puts_(r, "errMsg", "");
    ok(cb, op, r);
    cJSON_Delete(o);
    LEAVE();
}

/* A revoked copy becomes a revoke notification (2101) whose detail tells who revoked what. */
typedef struct { const char *detail; bool latest_changed_for_me; } RevokeCtx;
static void revoke_copy(const char *owner, cJSON *c, int i, void *ctx)
{
    RevokeCtx *r = ctx;
    cJSON *old = cJSON_GetArrayItem(conv_msgs(c), i), *n = cJSON_CreateObject();
    const cJSON *e;
    cJSON_ArrayForEach(e, old)
        if (!(strlen(e->string) > 4 && !strcmp(e->string + strlen(e->string) - 4, "Elem")))
            cJSON_AddItemToObject(n, e->string, cJSON_Duplicate(e, 1));
    putn(n, "contentType", CT_REVOKED);
    cJSON *ne = cJSON_CreateObject();
    puts_(ne, "detail", r->detail);
    cJSON_AddItemToObject(n, "notificationElem", ne);
    cJSON_ReplaceItemInArray(conv_msgs(c), i, n);
    if (is_self(owner) && i == cJSON_GetArraySize(conv_msgs(c)) - 1) r->latest_changed_for_me = true;
}

EXPORT void revoke_message(CB_S_I_S_S cb, char *op, char *conversation_id, char *client_msg_id)
{
    ENTER();
    NEED_LOGIN(cb, op);
    const char *cid = S0(conversation_id);
    cJSON *c = conv_get(self_id, cid);
    int i = c ? msg_index(c, client_msg_id) : -1;
    if (i < 0) { fail(cb, op, E_NOT_FOUND, "message not found: %s", S0(client_msg_id)); LEAVE(); return; }
    cJSON *m = cJSON_GetArrayItem(conv_msgs(c), i);
    if ((int)jnum(m, "contentType", 0) == CT_REVOKED) { fail(cb, op, E_REVOKED, "message already revoked"); LEAVE(); return; }
    const char *sender = js(m, "sendID"), *gid = js(m, "groupID");
    if (!is_self(sender)) {
        cJSON *me = *gid ? member_get(gid, self_id) : NULL, *them = *gid ? member_get(gid, sender) : NULL;
        if (!me || role_of(me) < ROLE_ADMIN || (them && role_of(them) >= role_of(me))) {
            fail(cb, op, E_PERM, "no permission to revoke this message");
            LEAVE();
            return;
        }
    }
    cJSON *d = cJSON_CreateObject();
    puts_(d, "revokerID", self_id);
    puts_(d, "clientMsgID", js(m, "clientMsgID"));
    putn(d, "sessionType", jnum(m, "sessionType", 0));
    putn(d, "seq", jnum(m, "seq", 0));
    char *detail = cJSON_PrintUnformatted(d);
    char *msg_id = strdup(js(m, "clientMsgID"));
    RevokeCtx r = { detail, false };
    for_each_copy(cid, msg_id, revoke_copy, &r);
    emit_json(msg_cb, EV_MESSAGE_REVOKED, d);
    if (r.latest_changed_for_me) conv_changed_event(conv_get(self_id, cid));
    free(detail);
    free(msg_id);
    ok(cb, op, NULL);
    LEAVE();
}

EXPORT void delete_message(CB_S_I_S_S cb, char *op, char *conversation_id, char *client_msg_id)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *c = conv_get(self_id, S0(conversation_id));
    int i = c ? msg_index(c, client_msg_id) : -1;
    if (i < 0) { fail(cb, op, E_NOT_FOUND, "message not found: %s", S0(client_msg_id)); LEAVE(); return; }
    bool was_latest = i == cJSON_GetArraySize(conv_msgs(c)) - 1;
    cJSON *m = cJSON_DetachItemFromArray(conv_msgs(c), i);
    cJSON_Delete(m);
    if (was_latest) conv_changed_event(c);
    ok(cb, op, NULL);
    LEAVE();
}

/* Read marks: the reader's unread count drops to 0 and the messages others sent become isRead, in the
   reader's copy and (for a one-to-one chat) in the sender's copy too. */
static void mark_read_copy(const char *owner, cJSON *c, int i, void *ctx)
{
    (void)owner; (void)ctx;
    putb(cJSON_GetArrayItem(conv_msgs(c), i), "isRead", true);
}

EXPORT void mark_conversation_message_as_read(CB_S_I_S_S cb, char *op, char *conversation_id)
{
    ENTER();
    NEED_LOGIN(cb, op);
    const char *cid = S0(conversation_id);
    cJSON *c = conv_get(self_id, cid);
    if (!c) { ok(cb, op, NULL); LEAVE(); return; }
    bool single = (int)jnum(c, "conversationType", 1) == 1;
    int had = (int)jnum(c, "unreadCount", 0);
    cJSON *ids = cJSON_CreateArray();
    cJSON *m;
    cJSON_ArrayForEach(m, conv_msgs(c))
        if (!is_self(js(m, "sendID")) && !jb(m, "isRead") && (int)jnum(m, "contentType", 0) != CT_REVOKED)
            cJSON_AddItemToArray(ids, cJSON_CreateString(js(m, "clientMsgID")));
    const cJSON *id;
    cJSON_ArrayForEach(id, ids) {
        if (single) for_each_copy(cid, id->valuestring, mark_read_copy, NULL);
        else { int i = msg_index(c, id->valuestring); if (i >= 0) mark_read_copy(self_id, c, i, NULL); }
    }
    cJSON_Delete(ids);
    putn(c, "unreadCount", 0);
    if (had) conv_changed_event(c);
    ok(cb, op, NULL);
    LEAVE();
}

/* A typing notice is an online-only message of type 113 (typingElem.msgTips); it reaches the receiver's
   message listener when the receiver is the signed-in user, and is never stored. */
EXPORT void typing_status_update(CB_S_I_S_S cb, char *op, char *recv_id, char *msg_tip)
{
    ENTER();
    NEED_LOGIN(cb, op);
    const char *recv = S0(recv_id);
    if (!user_get(recv)) { fail(cb, op, E_USER, "user not found: %s", recv); LEAVE(); return; }
    if (is_self(recv)) {
        cJSON *m = msg_new(CT_TYPING), *e = cJSON_CreateObject();
        puts_(e, "msgTips", S0(msg_tip));
        cJSON_AddItemToObject(m, "typingElem", e);
        puts_(m, "recvID", recv);
        putn(m, "sessionType", 1);
        putn(m, "status", 2);
        emit_json(msg_cb, EV_RECV_ONLINE_ONLY_MESSAGE, m);
    }
    ok(cb, op, NULL);
    LEAVE();
}

/* {conversationID ("" = all), keywordList (any of them), messageTypeList, count} (the other fields IMService
   sends are their "no filter" values) -> {totalCount, searchResultItems: [{conversationID, conversationType,
   showName, faceURL, messageCount, messageList (newest first)}]}. */
EXPORT void search_local_messages(CB_S_I_S_S cb, char *op, char *param)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *p = cJSON_Parse(S0(param));
    const cJSON *kws = cJSON_GetObjectItemCaseSensitive(p, "keywordList");
    const cJSON *types = cJSON_GetObjectItemCaseSensitive(p, "messageTypeList");
    int nkw = cJSON_GetArraySize(kws), ntypes = cJSON_GetArraySize(types);
    if (!cJSON_IsObject(p) || (nkw == 0 && ntypes == 0)) {
        cJSON_Delete(p);
        fail(cb, op, E_ARGS, "keywordList and messageTypeList are both empty");
        LEAVE();
        return;
    }
    int count = (int)jnum(p, "count", 0);
    const char *only = js(p, "conversationID");

    /* every hit, newest first */
    cJSON *hits = cJSON_CreateArray();
    cJSON *c;
    cJSON_ArrayForEach(c, cJSON_GetObjectItemCaseSensitive(convs, self_id)) {
        if (*only && strcmp(only, c->string) != 0) continue;
        cJSON *m;
        cJSON_ArrayForEach(m, conv_msgs(c)) {
            int ct = (int)jnum(m, "contentType", 0);
            bool match = ct != CT_REVOKED;
            if (match && ntypes) {
                match = false;
                const cJSON *ty;
                cJSON_ArrayForEach(ty, types) if ((int)ty->valuedouble == ct) match = true;
            }
            if (match && nkw) {
                match = false;
                const cJSON *k;
                cJSON_ArrayForEach(k, kws) if (cJSON_IsString(k) && has_kw(m, k->valuestring)) match = true;
            }
            if (!match) continue;
            cJSON *h = cJSON_CreateObject();
            cJSON_AddItemReferenceToObject(h, "m", m);
            puts_(h, "cid", c->string);
            int at = 0;
            const cJSON *x;
            cJSON_ArrayForEach(x, hits) { if (jnum(cJSON_GetObjectItemCaseSensitive(x, "m"), "sendTime", 0) < jnum(m, "sendTime", 0)) break; at++; }
            cJSON_InsertItemInArray(hits, at, h);
        }
    }
    int total = cJSON_GetArraySize(hits);
    cJSON *items = cJSON_CreateArray();
    for (int i = 0; i < total && (count <= 0 || i < count); i++) {
        cJSON *h = cJSON_GetArrayItem(hits, i);
        const char *cid = js(h, "cid");
        cJSON *item = NULL, *x;
        cJSON_ArrayForEach(x, items) if (!strcmp(js(x, "conversationID"), cid)) item = x;
        if (!item) {
            cJSON *co = conv_out(self_id, conv_get(self_id, cid));
            item = cJSON_CreateObject();
            puts_(item, "conversationID", cid);
            putn(item, "conversationType", jnum(co, "conversationType", 1));
            puts_(item, "showName", js(co, "showName"));
            puts_(item, "faceURL", js(co, "faceURL"));
            putn(item, "latestMsgSendTime", jnum(co, "latestMsgSendTime", 0));
            putn(item, "messageCount", 0);
            cJSON_AddItemToObject(item, "messageList", cJSON_CreateArray());
            cJSON_AddItemToArray(items, item);
            cJSON_Delete(co);
        }
        cJSON *list = cJSON_GetObjectItemCaseSensitive(item, "messageList");
        cJSON_AddItemToArray(list, cJSON_Duplicate(cJSON_GetObjectItemCaseSensitive(h, "m"), 1));
        putn(item, "messageCount", cJSON_GetArraySize(list));
    }
    cJSON_Delete(hits);
    cJSON *r = cJSON_CreateObject();
    putn(r, "totalCount", total);
    cJSON_AddItemToObject(r, "searchResultItems", items);
    ok(cb, op, r);
    cJSON_Delete(p);
    LEAVE();
}

/* ======================================================================================================
 * Exports: conversations
 * ====================================================================================================== */
EXPORT void get_all_conversation_list(CB_S_I_S_S cb, char *op)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *t = cJSON_GetObjectItemCaseSensitive(convs, self_id);
    int n = 0, k = 0;
    cJSON *c;
    cJSON_ArrayForEach(c, t) n++;
    cJSON **v = calloc(n ? (size_t)n : 1, sizeof *v);
    cJSON_ArrayForEach(c, t) if (!jb(c, "_hidden")) v[k++] = c;
    qsort(v, (size_t)k, sizeof *v, conv_cmp);
    cJSON *a = cJSON_CreateArray();
    for (int i = 0; i < k; i++) cJSON_AddItemToArray(a, conv_out(self_id, v[i]));
    free(v);
    ok(cb, op, a);
    LEAVE();
}

EXPORT void set_conversation_draft(CB_S_I_S_S cb, char *op, char *conversation_id, char *draft)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *c = conv_resolve(self_id, S0(conversation_id));
    if (!c) { fail(cb, op, E_NOT_FOUND, "conversation not found: %s", S0(conversation_id)); LEAVE(); return; }
    puts_(c, "draftText", S0(draft));
    putn(c, "draftTextTime", *S0(draft) ? (double)now_ms() : 0);
    conv_changed_event(c);
    ok(cb, op, NULL);
    LEAVE();
}

/* req: the fields to change (isPinned, recvMsgOpt, ex). */
EXPORT void set_conversation(CB_S_I_S_S cb, char *op, char *conversation_id, char *req)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *r = cJSON_Parse(S0(req));
    if (!cJSON_IsObject(r)) { cJSON_Delete(r); fail(cb, op, E_ARGS, "bad request"); LEAVE(); return; }
    cJSON *c = conv_resolve(self_id, S0(conversation_id));
    if (!c) { cJSON_Delete(r); fail(cb, op, E_NOT_FOUND, "conversation not found: %s", S0(conversation_id)); LEAVE(); return; }
    if (jv(r, "isPinned")) putb(c, "isPinned", jb(r, "isPinned"));
    if (jv(r, "recvMsgOpt")) putn(c, "recvMsgOpt", jnum(r, "recvMsgOpt", 0));
    if (jv(r, "ex")) puts_(c, "ex", js(r, "ex"));
    cJSON_Delete(r);
    conv_changed_event(c);
    ok(cb, op, NULL);
    LEAVE();
}

/* Hidden conversations leave the list (messages kept) until a new message comes in. */
EXPORT void hide_conversation(CB_S_I_S_S cb, char *op, char *conversation_id)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *c = conv_get(self_id, S0(conversation_id));
    if (!c) { fail(cb, op, E_NOT_FOUND, "conversation not found: %s", S0(conversation_id)); LEAVE(); return; }
    putb(c, "_hidden", true);
    ok(cb, op, NULL);
    LEAVE();
}

EXPORT void delete_conversation_and_delete_all_msg(CB_S_I_S_S cb, char *op, char *conversation_id)
{
    ENTER();
    NEED_LOGIN(cb, op);
    if (!conv_get(self_id, S0(conversation_id))) { fail(cb, op, E_NOT_FOUND, "conversation not found: %s", S0(conversation_id)); LEAVE(); return; }
    cJSON_DeleteItemFromObjectCaseSensitive(conv_table(self_id), conversation_id);
    ok(cb, op, NULL);
    LEAVE();
}

/* ======================================================================================================
 * Exports: users
 * ====================================================================================================== */
EXPORT void get_users_info(CB_S_I_S_S cb, char *op, char *user_ids)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *ids = parse_ids(user_ids);
    if (!ids) { fail(cb, op, E_ARGS, "userIDs must be a JSON array of strings"); LEAVE(); return; }
    cJSON *a = cJSON_CreateArray();
    const cJSON *id;
    cJSON_ArrayForEach(id, ids) { cJSON *u = user_get(id->valuestring); if (u) cJSON_AddItemToArray(a, cJSON_Duplicate(u, 1)); }
    cJSON_Delete(ids);
    ok(cb, op, a);
    LEAVE();
}

EXPORT void get_self_user_info(CB_S_I_S_S cb, char *op)
{
    ENTER();
    NEED_LOGIN(cb, op);
    ok(cb, op, cJSON_Duplicate(user_get(self_id), 1));
    LEAVE();
}

/* {nickname, faceURL}: the fields present are changed. */
EXPORT void set_self_info(CB_S_I_S_S cb, char *op, char *user_info)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *r = cJSON_Parse(S0(user_info));
    if (!cJSON_IsObject(r)) { cJSON_Delete(r); fail(cb, op, E_ARGS, "bad user info"); LEAVE(); return; }
    cJSON *u = user_get(self_id);
    if (jv(r, "nickname")) puts_(u, "nickname", js(r, "nickname"));
    if (jv(r, "faceURL")) puts_(u, "faceURL", js(r, "faceURL"));
    cJSON_Delete(r);
    ok(cb, op, NULL);
    LEAVE();
}

/* [{userID, status (1 online = the signed-in user, 0 offline), platformIDs}] */
EXPORT void subscribe_users_status(CB_S_I_S_S cb, char *op, char *user_ids)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *ids = parse_ids(user_ids);
    if (!ids) { fail(cb, op, E_ARGS, "userIDs must be a JSON array of strings"); LEAVE(); return; }
    cJSON *a = cJSON_CreateArray();
    const cJSON *id;
    cJSON_ArrayForEach(id, ids) {
        bool online = is_self(id->valuestring);
        cJSON *s = cJSON_CreateObject(), *p = cJSON_CreateArray();
        puts_(s, "userID", id->valuestring);
        putn(s, "status", online ? 1 : 0);
        if (online) cJSON_AddItemToArray(p, cJSON_CreateNumber(platform_id));
        cJSON_AddItemToObject(s, "platformIDs", p);
        cJSON_AddItemToArray(a, s);
    }
    cJSON_Delete(ids);
    ok(cb, op, a);
    LEAVE();
}

/* ======================================================================================================
 * Exports: friends, applications, black list
 * ====================================================================================================== */
EXPORT void get_friend_list(CB_S_I_S_S cb, char *op, int filter_black)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *a = cJSON_CreateArray();
    const cJSON *f;
    cJSON_ArrayForEach(f, friends)
        if (is_self(js(f, "ownerUserID")) && !(filter_black && black_rec(self_id, js(f, "userID"))))
            cJSON_AddItemToArray(a, relation_out(f, "friendUserID"));
    ok(cb, op, a);
    LEAVE();
}

/* {toUserID, reqMsg, ex}: a pending application the recipient sees in its list. */
EXPORT void add_friend(CB_S_I_S_S cb, char *op, char *req)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *r = cJSON_Parse(S0(req));
    const char *to = js(r, "toUserID");
    int code = 0;
    const char *err = "";
    if (!*to) { code = E_ARGS; err = "toUserID is empty"; }
    else if (is_self(to)) { code = E_SELF; err = "can not add yourself"; }
    else if (!user_get(to)) { code = E_USER; err = "user not found"; }
    else if (friend_rec(self_id, to)) { code = E_ALREADY; err = "already friends"; }
    else if (black_rec(to, self_id)) { code = E_BLOCKED; err = "blocked by the user"; }
    if (code) { fail(cb, op, code, "%s: %s", err, to); cJSON_Delete(r); LEAVE(); return; }
    int i;
    while ((i = rec_index(requests, "fromUserID", self_id, "toUserID", to)) >= 0) cJSON_DeleteItemFromArray(requests, i);
    cJSON *a = cJSON_CreateObject();
    puts_(a, "fromUserID", self_id);
    puts_(a, "toUserID", to);
    putn(a, "handleResult", 0);
    puts_(a, "reqMsg", js(r, "reqMsg"));
    putn(a, "createTime", (double)now_ms());
    puts_(a, "handlerUserID", "");
    puts_(a, "handleMsg", "");
    putn(a, "handleTime", 0);
    puts_(a, "ex", js(r, "ex"));
    puts_(a, "attachedInfo", "");
    cJSON_AddItemToArray(requests, a);
    emit_json(friend_cb, EV_FRIEND_APPLICATION_ADDED, request_out(a));
    cJSON_Delete(r);
    ok(cb, op, NULL);
    LEAVE();
}

/* req: {handleResults: [] (all), offset 0, count}; the applications sent to the user, newest first. */
EXPORT void get_friend_application_list_as_recipient(CB_S_I_S_S cb, char *op, char *req)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *r = cJSON_Parse(S0(req));
    int count = (int)jnum(r, "count", 0);
    cJSON *a = cJSON_CreateArray();
    for (int i = cJSON_GetArraySize(requests) - 1; i >= 0; i--) {
        cJSON *q = cJSON_GetArrayItem(requests, i);
        if (!is_self(js(q, "toUserID"))) continue;
        if (count > 0 && cJSON_GetArraySize(a) >= count) break;
        cJSON_AddItemToArray(a, request_out(q));
    }
    cJSON_Delete(r);
    ok(cb, op, a);
    LEAVE();
}

/* {toUserID (the applicant), handleMsg} */
static void handle_application(CB_S_I_S_S cb, const char *op, const char *req, bool accept)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *r = cJSON_Parse(S0(req));
    const char *from = js(r, "toUserID");
    cJSON *q = NULL;
    const cJSON *e;
    cJSON_ArrayForEach(e, requests)
        if (!strcmp(js(e, "fromUserID"), from) && is_self(js(e, "toUserID")) && (int)jnum(e, "handleResult", 0) == 0) q = (cJSON *)e;
    if (!q) { fail(cb, op, E_NOT_FOUND, "no pending application from %s", from); cJSON_Delete(r); LEAVE(); return; }
    putn(q, "handleResult", accept ? 1 : -1);
    puts_(q, "handlerUserID", self_id);
    puts_(q, "handleMsg", js(r, "handleMsg"));
    putn(q, "handleTime", (double)now_ms());
    emit_json(friend_cb, accept ? EV_FRIEND_APPLICATION_ACCEPTED : EV_FRIEND_APPLICATION_REJECTED, request_out(q));
    if (accept) {
        add_friend_rec(self_id, from, self_id);
        add_friend_rec(from, self_id, self_id);
        emit_json(friend_cb, EV_FRIEND_ADDED, relation_out(friend_rec(self_id, from), "friendUserID"));
    }
    cJSON_Delete(r);
    ok(cb, op, NULL);
    LEAVE();
}

EXPORT void accept_friend_application(CB_S_I_S_S cb, char *op, char *req) { handle_application(cb, op, req, true); }
EXPORT void refuse_friend_application(CB_S_I_S_S cb, char *op, char *req) { handle_application(cb, op, req, false); }

/* Removes the friend from the user's list (one-directional, as OpenIM does). */
EXPORT void delete_friend(CB_S_I_S_S cb, char *op, char *friend_user_id)
{
    ENTER();
    NEED_LOGIN(cb, op);
    int i = rec_index(friends, "ownerUserID", self_id, "userID", S0(friend_user_id));
    if (i < 0) { fail(cb, op, E_NOT_FRIEND, "not a friend: %s", S0(friend_user_id)); LEAVE(); return; }
    cJSON *f = cJSON_DetachItemFromArray(friends, i);
    emit_json(friend_cb, EV_FRIEND_DELETED, relation_out(f, "friendUserID"));
    cJSON_Delete(f);
    ok(cb, op, NULL);
    LEAVE();
}

EXPORT void add_black(CB_S_I_S_S cb, char *op, char *black_user_id, char *ex)
{
    ENTER();
    NEED_LOGIN(cb, op);
    const char *uid = S0(black_user_id);
    if (is_self(uid)) { fail(cb, op, E_ARGS, "can not block yourself"); LEAVE(); return; }
    if (!user_get(uid)) { fail(cb, op, E_USER, "user not found: %s", uid); LEAVE(); return; }
    cJSON *b = black_rec(self_id, uid);
    if (!b) {
        b = cJSON_CreateObject();
        puts_(b, "ownerUserID", self_id);
        puts_(b, "userID", uid);
        putn(b, "createTime", (double)now_ms());
        putn(b, "addSource", 0);
        puts_(b, "operatorUserID", self_id);
        puts_(b, "ex", S0(ex));
        puts_(b, "attachedInfo", "");
        cJSON_AddItemToArray(blacks, b);
    }
    ok(cb, op, NULL);
    LEAVE();
}

EXPORT void remove_black(CB_S_I_S_S cb, char *op, char *remove_user_id)
{
    ENTER();
    NEED_LOGIN(cb, op);
    int i = rec_index(blacks, "ownerUserID", self_id, "userID", S0(remove_user_id));
    if (i < 0) { fail(cb, op, E_NOT_FOUND, "not in black list: %s", S0(remove_user_id)); LEAVE(); return; }
    cJSON_DeleteItemFromArray(blacks, i);
    ok(cb, op, NULL);
    LEAVE();
}

EXPORT void get_black_list(CB_S_I_S_S cb, char *op)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *a = cJSON_CreateArray();
    const cJSON *b;
    cJSON_ArrayForEach(b, blacks) if (is_self(js(b, "ownerUserID"))) cJSON_AddItemToArray(a, relation_out(b, "blockUserID"));
    ok(cb, op, a);
    LEAVE();
}

/* ======================================================================================================
 * Exports: groups
 * ====================================================================================================== */

/* {memberUserIDs, adminUserIDs (IMService sends none), ownerUserID (the creator), groupInfo: {groupName,
   groupType, faceURL}} -> the group info. */
EXPORT void create_group(CB_S_I_S_S cb, char *op, char *req)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *r = cJSON_Parse(S0(req));
    const cJSON *info = cJSON_GetObjectItemCaseSensitive(r, "groupInfo"), *mem = cJSON_GetObjectItemCaseSensitive(r, "memberUserIDs"), *id;
    const char *owner = *js(r, "ownerUserID") ? js(r, "ownerUserID") : self_id;
    int code = 0;
    char err[300] = "";
    if (!cJSON_IsObject(r) || !cJSON_IsObject(info)) { code = E_ARGS; snprintf(err, sizeof err, "groupInfo is missing"); }
    else if (!is_self(owner)) { code = E_PERM; snprintf(err, sizeof err, "the owner must be the creator"); }
    cJSON_ArrayForEach(id, mem)
        if (!code && (!cJSON_IsString(id) || !user_get(id->valuestring))) {
            code = E_USER;
            snprintf(err, sizeof err, "user not found: %s", cJSON_IsString(id) ? id->valuestring : "?");
        }
    if (code) { fail(cb, op, code, "%s", err); cJSON_Delete(r); LEAVE(); return; }

    char gid[16];
    do snprintf(gid, sizeof gid, "%010llu", (unsigned long long)(next_rand() % 10000000000ULL)); while (group_get(gid));
    cJSON *g = cJSON_CreateObject();
    puts_(g, "groupID", gid);
    puts_(g, "groupName", js(info, "groupName"));
    puts_(g, "notification", "");
    puts_(g, "faceURL", js(info, "faceURL"));
    putn(g, "createTime", (double)now_ms());
    putn(g, "status", 0);
    puts_(g, "creatorUserID", self_id);
    putn(g, "groupType", jnum(info, "groupType", 2));
    puts_(g, "ownerUserID", self_id);
    puts_(g, "ex", "");
    cJSON_AddItemToObject(groups, gid, g);
    cJSON *arr = cJSON_CreateArray();
    cJSON_AddItemToObject(members, gid, arr);
    cJSON_AddItemToArray(arr, member_new(gid, self_id, ROLE_OWNER, 2, self_id));
    cJSON_ArrayForEach(id, mem)
        if (!member_get(gid, id->valuestring)) cJSON_AddItemToArray(arr, member_new(gid, id->valuestring, ROLE_MEMBER, 2, self_id));
    group_event(EV_JOINED_GROUP_ADDED, group_out(g));
    ok(cb, op, group_out(g));
    cJSON_Delete(r);
    LEAVE();
}

/* Joins at once (the stand-in has no group applications to approve). */
EXPORT void join_group(CB_S_I_S_S cb, char *op, char *group_id, char *req_msg, int join_source)
{
    (void)req_msg;
    ENTER();
    NEED_LOGIN(cb, op);
    const char *gid = S0(group_id);
    cJSON *g = group_get(gid);
    if (!g) { fail(cb, op, E_GROUP, "group not found: %s", gid); LEAVE(); return; }
    if ((int)jnum(g, "status", 0) == GROUP_DISMISSED) { fail(cb, op, E_DISMISSED, "group dismissed: %s", gid); LEAVE(); return; }
    if (member_get(gid, self_id)) { fail(cb, op, E_ALREADY, "already in group: %s", gid); LEAVE(); return; }
    cJSON *m = member_new(gid, self_id, ROLE_MEMBER, join_source, "");
    cJSON_AddItemToArray(group_members(gid), m);
    group_event(EV_JOINED_GROUP_ADDED, group_out(g));
    group_event(EV_GROUP_MEMBER_ADDED, member_out(m));
    ok(cb, op, NULL);
    LEAVE();
}

EXPORT void quit_group(CB_S_I_S_S cb, char *op, char *group_id)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *g, *me;
    const char *err, *gid = S0(group_id);
    int code = group_check(gid, &g, &me, &err);
    if (!code && role_of(me) == ROLE_OWNER) { code = E_PERM; err = "the owner can not quit; transfer or dismiss the group"; }
    if (code) { fail(cb, op, code, "%s: %s", err, gid); LEAVE(); return; }
    cJSON *m = cJSON_DetachItemFromArray(group_members(gid), member_index(gid, self_id));
    group_event(EV_GROUP_MEMBER_DELETED, member_out(m));
    group_event(EV_JOINED_GROUP_DELETED, group_out(g));
    cJSON_Delete(m);
    ok(cb, op, NULL);
    LEAVE();
}

EXPORT void dismiss_group(CB_S_I_S_S cb, char *op, char *group_id)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *g, *me;
    const char *err, *gid = S0(group_id);
    int code = group_check(gid, &g, &me, &err);
    if (!code && role_of(me) != ROLE_OWNER) { code = E_PERM; err = "only the owner can dismiss the group"; }
    if (code) { fail(cb, op, code, "%s: %s", err, gid); LEAVE(); return; }
    putn(g, "status", GROUP_DISMISSED);
    group_event(EV_GROUP_DISMISSED, group_out(g));
    group_event(EV_JOINED_GROUP_DELETED, group_out(g));
    ok(cb, op, NULL);
    LEAVE();
}

/* Members of the group invite users straight in. */
EXPORT void invite_user_to_group(CB_S_I_S_S cb, char *op, char *group_id, char *reason, char *user_ids)
{
    (void)reason;
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *g, *me;
    const char *err, *gid = S0(group_id);
    int code = group_check(gid, &g, &me, &err);
    if (code) { fail(cb, op, code, "%s: %s", err, gid); LEAVE(); return; }
    cJSON *ids = parse_ids(user_ids);
    if (!ids || !cJSON_GetArraySize(ids)) { cJSON_Delete(ids); fail(cb, op, E_ARGS, "userIDs must be a non-empty JSON array"); LEAVE(); return; }
    const cJSON *id;
    cJSON_ArrayForEach(id, ids)
        if (!user_get(id->valuestring)) { fail(cb, op, E_USER, "user not found: %s", id->valuestring); cJSON_Delete(ids); LEAVE(); return; }
    cJSON_ArrayForEach(id, ids) {
        if (member_get(gid, id->valuestring)) continue;
        cJSON *m = member_new(gid, id->valuestring, ROLE_MEMBER, 3, self_id);
        cJSON_AddItemToArray(group_members(gid), m);
        group_event(EV_GROUP_MEMBER_ADDED, member_out(m));
    }
    cJSON_Delete(ids);
    group_event(EV_GROUP_INFO_CHANGED, group_out(g));
    ok(cb, op, NULL);
    LEAVE();
}

/* The owner kicks anyone else; an admin kicks ordinary members. */
EXPORT void kick_group_member(CB_S_I_S_S cb, char *op, char *group_id, char *reason, char *user_ids)
{
    (void)reason;
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *g, *me;
    const char *err, *gid = S0(group_id);
    int code = group_check(gid, &g, &me, &err);
    if (code) { fail(cb, op, code, "%s: %s", err, gid); LEAVE(); return; }
    cJSON *ids = parse_ids(user_ids);
    if (!ids || !cJSON_GetArraySize(ids)) { cJSON_Delete(ids); fail(cb, op, E_ARGS, "userIDs must be a non-empty JSON array"); LEAVE(); return; }
    const cJSON *id;
    cJSON_ArrayForEach(id, ids) {
        cJSON *t = member_get(gid, id->valuestring);
        if (!t) { code = E_NOT_IN_GROUP; err = "not in group"; }
        else if (role_of(me) < ROLE_ADMIN || role_of(t) >= role_of(me)) { code = E_PERM; err = "no permission to kick"; }
        if (code) { fail(cb, op, code, "%s: %s", err, id->valuestring); cJSON_Delete(ids); LEAVE(); return; }
    }
    cJSON_ArrayForEach(id, ids) {
        cJSON *m = cJSON_DetachItemFromArray(group_members(gid), member_index(gid, id->valuestring));
        group_event(EV_GROUP_MEMBER_DELETED, member_out(m));
        cJSON_Delete(m);
    }
    cJSON_Delete(ids);
    group_event(EV_GROUP_INFO_CHANGED, group_out(g));
    ok(cb, op, NULL);
    LEAVE();
}

/* filter 0 (all, as IMService asks): owner first, then admins, then members, each in joining order. */
EXPORT void get_group_member_list(CB_S_I_S_S cb, char *op, char *group_id, int filter, int offset, int count)
{
    (void)filter;
    ENTER();
    NEED_LOGIN(cb, op);
    const char *gid = S0(group_id);
    if (!group_get(gid)) { fail(cb, op, E_GROUP, "group not found: %s", gid); LEAVE(); return; }
    cJSON *a = cJSON_CreateArray();
    int seen = 0;
    const int roles[3] = { ROLE_OWNER, ROLE_ADMIN, ROLE_MEMBER };
    for (int r = 0; r < 3; r++) {
        const cJSON *m;
        cJSON_ArrayForEach(m, group_members(gid)) {
            if (role_of(m) != roles[r]) continue;
            if (seen++ < offset) continue;
            if (count > 0 && cJSON_GetArraySize(a) >= count) break;
            cJSON_AddItemToArray(a, member_out(m));
        }
    }
    ok(cb, op, a);
    LEAVE();
}

/* {groupID, groupName | notification | ex}: the field present changes; owner or admin only. */
EXPORT void set_group_info(CB_S_I_S_S cb, char *op, char *group_info)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *r = cJSON_Parse(S0(group_info));
    cJSON *g, *me;
    const char *err, *gid = js(r, "groupID");
    int code = group_check(gid, &g, &me, &err);
    if (!code && role_of(me) < ROLE_ADMIN) { code = E_PERM; err = "only the owner or an admin can change the group"; }
    if (code) { fail(cb, op, code, "%s: %s", err, gid); cJSON_Delete(r); LEAVE(); return; }
    static const char *texts[] = { "groupName", "notification", "ex" };
    for (size_t i = 0; i < sizeof texts / sizeof *texts; i++) if (jv(r, texts[i])) puts_(g, texts[i], js(r, texts[i]));
    group_event(EV_GROUP_INFO_CHANGED, group_out(g));
    cJSON_Delete(r);
    ok(cb, op, NULL);
    LEAVE();
}

EXPORT void get_specified_groups_info(CB_S_I_S_S cb, char *op, char *group_ids)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *ids = parse_ids(group_ids);
    if (!ids) { fail(cb, op, E_ARGS, "groupIDs must be a JSON array of strings"); LEAVE(); return; }
    cJSON *a = cJSON_CreateArray();
    const cJSON *id;
    cJSON_ArrayForEach(id, ids) { cJSON *g = group_get(id->valuestring); if (g) cJSON_AddItemToArray(a, group_out(g)); }
    cJSON_Delete(ids);
    ok(cb, op, a);
    LEAVE();
}

EXPORT void get_joined_group_list(CB_S_I_S_S cb, char *op)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *a = cJSON_CreateArray();
    const cJSON *g;
    cJSON_ArrayForEach(g, groups)
        if ((int)jnum(g, "status", 0) != GROUP_DISMISSED && member_get(g->string, self_id)) cJSON_AddItemToArray(a, group_out(g));
    ok(cb, op, a);
    LEAVE();
}

/* The owner hands the group over: the new owner gets 100, the old one becomes a member (20). */
EXPORT void transfer_group_owner(CB_S_I_S_S cb, char *op, char *group_id, char *new_owner)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *g, *me, *t;
    const char *err, *gid = S0(group_id);
    int code = group_check(gid, &g, &me, &err);
    if (!code && role_of(me) != ROLE_OWNER) { code = E_PERM; err = "only the owner can transfer the group"; }
    if (!code && !(t = member_get(gid, S0(new_owner)))) { code = E_NOT_IN_GROUP; err = "the new owner is not in the group"; }
    if (!code && t == me) { code = E_ARGS; err = "already the owner"; }
    if (code) { fail(cb, op, code, "%s: %s", err, gid); LEAVE(); return; }
    putn(me, "roleLevel", ROLE_MEMBER);
    putn(t, "roleLevel", ROLE_OWNER);
    puts_(g, "ownerUserID", new_owner);
    group_event(EV_GROUP_MEMBER_INFO_CHANGED, member_out(me));
    group_event(EV_GROUP_MEMBER_INFO_CHANGED, member_out(t));
    group_event(EV_GROUP_INFO_CHANGED, group_out(g));
    ok(cb, op, NULL);
    LEAVE();
}

/* {groupID, userID, roleLevel}: by the owner only, 20 or 60 (100 goes through transfer). */
EXPORT void set_group_member_info(CB_S_I_S_S cb, char *op, char *info)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *r = cJSON_Parse(S0(info));
    cJSON *g, *me, *t = NULL;
    const char *err, *gid = js(r, "groupID");
    int code = group_check(gid, &g, &me, &err);
    if (!code && !(t = member_get(gid, js(r, "userID")))) { code = E_NOT_IN_GROUP; err = "not in group"; }
    int role = (int)jnum(r, "roleLevel", 0);
    if (!code && role_of(me) != ROLE_OWNER) { code = E_PERM; err = "only the owner can change roles"; }
    else if (!code && t == me) { code = E_PERM; err = "the owner's role changes through a transfer"; }
    else if (!code && role != ROLE_ADMIN && role != ROLE_MEMBER) { code = E_ARGS; err = "roleLevel must be 20 or 60"; }
    if (code) { fail(cb, op, code, "%s: %s", err, *gid ? gid : "?"); cJSON_Delete(r); LEAVE(); return; }
    putn(t, "roleLevel", role);
    puts_(t, "operatorUserID", self_id);
    group_event(EV_GROUP_MEMBER_INFO_CHANGED, member_out(t));
    cJSON_Delete(r);
    ok(cb, op, NULL);
    LEAVE();
}

/* Mutes a member for mutedSeconds (0 unmutes): muteEndTime in Unix ms. Owner or an admin, over lower roles. */
EXPORT void change_group_member_mute(CB_S_I_S_S cb, char *op, char *group_id, char *user_id, int muted_seconds)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *g, *me, *t = NULL;
    const char *err, *gid = S0(group_id);
    int code = group_check(gid, &g, &me, &err);
    if (!code && !(t = member_get(gid, S0(user_id)))) { code = E_NOT_IN_GROUP; err = "not in group"; }
    if (!code && (role_of(me) < ROLE_ADMIN || role_of(t) >= role_of(me))) { code = E_PERM; err = "no permission to mute this member"; }
    if (!code && muted_seconds < 0) { code = E_ARGS; err = "mutedSeconds is negative"; }
    if (code) { fail(cb, op, code, "%s: %s", err, S0(user_id)); LEAVE(); return; }
    putn(t, "muteEndTime", muted_seconds ? (double)now_ms() + muted_seconds * 1000.0 : 0);
    puts_(t, "operatorUserID", self_id);
    group_event(EV_GROUP_MEMBER_INFO_CHANGED, member_out(t));
    ok(cb, op, NULL);
    LEAVE();
}

/* The whole group: status 3 while muted (only the owner and admins speak), 0 otherwise. */
EXPORT void change_group_mute(CB_S_I_S_S cb, char *op, char *group_id, int is_mute)
{
    ENTER();
    NEED_LOGIN(cb, op);
    cJSON *g, *me;
    const char *err, *gid = S0(group_id);
    int code = group_check(gid, &g, &me, &err);
    if (!code && role_of(me) < ROLE_ADMIN) { code = E_PERM; err = "only the owner or an admin can mute the group"; }
    if (code) { fail(cb, op, code, "%s: %s", err, gid); LEAVE(); return; }
    putn(g, "status", is_mute ? GROUP_MUTED : 0);
    group_event(EV_GROUP_INFO_CHANGED, group_out(g));
    ok(cb, op, NULL);
    LEAVE();
}
