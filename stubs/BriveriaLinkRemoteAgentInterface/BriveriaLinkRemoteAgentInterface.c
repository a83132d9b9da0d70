/* Stand-in for the maker's native BriveriaLinkRemoteAgentInterface.dll: trace log, ZA account service (ZaCmdFunc) and Galteno agent service RPC. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

/* ZaCmdFunc commands: CmdFunc.kCreateKnock, ZaCmd.ZaRegisterV1_5, ZaCmd.ZaLogout, Core.CHECK_AUTHORIZATION */
enum { ZA_CREATE_KNOCK = 0, ZA_REGISTER_V1_5 = 10001, ZA_LOGOUT = 10002, ZA_CHECK_AUTHORIZATION = 10004 };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char *registered; /* "<uuid>\n<cusid>" of the device registered last, NULL after logout */

static char *utf16_to_utf8(const uint16_t *s, size_t n)
{
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* A BSTR as Mono frees it on Linux (mono_free_bstr: g_free, i.e. free, of the pointer less its 4-byte byte count). */
static uint16_t *utf8_to_bstr(const char *s)
{
    uint32_t *ret = malloc(4 + (strlen(s) + 1) * 2);
    uint16_t *b = (uint16_t *)(ret + 1);
    size_t k = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p;) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? 0x3F >> extra : 0x7F;
        for (; extra && (*p & 0xC0) == 0x80; extra--) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { b[k++] = 0xD800 + ((c - 0x10000) >> 10); b[k++] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
        else b[k++] = c;
    }
    b[k] = 0;
    *ret = k * 2;
    return b;
}

/* One line to the file named by TELSANO_TRACE_LOG, else to stderr. */
static void trace(const char *tag, const char *text)
{
    const char *path = getenv("TELSANO_TRACE_LOG");
    int fd = path && *path ? open(path, O_WRONLY | O_CREAT | O_APPEND, 0644) : 2;
    char *line;
    int n = asprintf(&line, "%s%s\n", tag, text);
    if (fd >= 0 && n > 0 && write(fd, line, n) < 0) perror("trace");
    if (fd > 2) close(fd);
    free(line);
}

static void trace16(const char *tag, int len, const uint16_t *ptr)
{
    char *s = utf16_to_utf8(ptr, len > 0 && ptr ? len / 2 : 0);
    trace(tag, s);
    free(s);
}

EXPORT void TraceOutput(int len, const uint16_t *ptr) { trace16("", len, ptr); }

EXPORT void TraceOutputCritical(int len, const uint16_t *ptr) { trace16("[CRITICAL] ", len, ptr); }

/* The raw text of the string value of "key" in a flat JSON object, "" if absent. */
static char *json_str(const char *json, const char *key)
{
    size_t k = strlen(key);
    for (const char *p = json; (p = strchr(p, '"')); p++) {
        if (strncmp(p + 1, key, k) || p[k + 1] != '"') continue;
        const char *v = p + k + 2;
        v += strspn(v, " \t\r\n");
        if (*v++ != ':') continue;
        v += strspn(v, " \t\r\n");
        if (*v++ != '"') continue;
        const char *e = v;
        while (*e && *e != '"') e += *e == '\\' && e[1] ? 2 : 1;
        return strndup(v, e - v);
    }
    return strdup("");
}

static uint64_t fnv1a(const char *s)
{
    uint64_t h = 0xcbf29ce484222325ULL;
    for (; *s; s++) h = (h ^ (unsigned char)*s) * 0x100000001b3ULL;
    return h;
}

/* Base64 of a 1024-bit RSA modulus made from the seed. */
static void pubkey(const char *seed, char out[173])
{
    static const char b64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    unsigned char m[128];
    uint64_t h = fnv1a(seed);
    for (int i = 0; i < 128; i++) m[i] = (h = (h ^ i) * 0x100000001b3ULL) >> 56;
    m[0] |= 0x80;
    m[127] |= 1;
    for (int i = 0; i < 128; i += 3) {
        uint32_t v = m[i] << 16 | (i + 1 < 128 ? m[i + 1] << 8 : 0) | (i + 2 < 128 ? m[i + 2] : 0);
        for (int j = 0; j < 4; j++) *out++ = i + j <= 128 ? b64[v >> (18 - 6 * j) & 63] : '=';
    }
    *out = 0;
}

static char *za_answer(int return_code, int http_status_code, const char *http_status_reason, const char *fields)
{
    char *s;
    if (asprintf(&s, "{\"return_code\":%d,\"http_status_code\":%d,\"http_status_reason\":\"%s\"%s}",
                 return_code, http_status_code, http_status_reason, fields) < 0) return NULL;
    return s;
}

/* Registers the device (uuid) of the account (cusid) and answers with its link on the server it was sent to (srvadr). */
static char *za_register(const char *req)
{
    char *uuid = json_str(req, "uuid"), *cusid = json_str(req, "cusid"), *srvadr = json_str(req, "srvadr");
    char *answer, *fields, *device, *link, key[173];
    if (!*cusid || !*srvadr) {
        answer = za_answer(-1, 400, "Bad Request: cusid and srvadr are required", "");
    } else {
        asprintf(&device, "%s\n%s", uuid, cusid);
        asprintf(&link, "%s_%s", cusid, uuid);
        pubkey(link, key);
        pthread_mutex_lock(&lock);
        int again = registered && !strcmp(registered, device);
        free(registered);
        registered = device;
        pthread_mutex_unlock(&lock);
        asprintf(&fields, ",\"response\":\"%s %s\",\"result\":%d,\"linkName\":\"%s\",\"linkHash\":\"%016llx\",\"pubKey\":\"%s\",\"azureVMDNS\":\"%s\",\"transferDNS\":\"%s\"",
                 again ? "re-registered" : "registered", link, again ? 2 : 1, link, (unsigned long long)fnv1a(link), key, srvadr, srvadr);
        answer = za_answer(0, 200, "OK", fields);
        free(fields);
        free(link);
    }
    free(uuid);
    free(cusid);
    free(srvadr);
    return answer;
}

/* result 1: the device (uuid) is the one registered for the account (cusid); 0: it is not. */
static char *za_check_authorization(const char *req)
{
    char *uuid = json_str(req, "uuid"), *cusid = json_str(req, "cusid"), *device, fields[16];
    asprintf(&device, "%s\n%s", uuid, cusid);
    pthread_mutex_lock(&lock);
    snprintf(fields, sizeof fields, ",\"result\":%d", registered && !strcmp(registered, device));
    pthread_mutex_unlock(&lock);
    free(device);
    free(uuid);
    free(cusid);
    return za_answer(0, 200, "OK", fields);
}

static char *za_logout(void)
{
    pthread_mutex_lock(&lock);
    free(registered);
    registered = NULL;
    pthread_mutex_unlock(&lock);
    return za_answer(0, 200, "OK", "");
}

/* The ticket code for the CreateWebSocket ticket's extension data. */
static char *za_create_knock(const char *extension_data)
{
    char fields[48];
    if (!*extension_data) return za_answer(-1, 400, "Bad Request: no extension data", "");
    snprintf(fields, sizeof fields, ",\"ticketcode\":\"%016llx\"", (unsigned long long)fnv1a(extension_data));
    return za_answer(0, 200, "OK", fields);
}

EXPORT uint16_t *ZaCmdFunc(int cmd, int target, const uint16_t *request)
{
    char *req = utf16_to_utf8(request, request ? ((const uint32_t *)request)[-1] / 2 : 0), *answer;
    (void)target;
    switch (cmd) {
    case ZA_REGISTER_V1_5: answer = za_register(req); break;
    case ZA_CHECK_AUTHORIZATION: answer = za_check_authorization(req); break;
    case ZA_LOGOUT: answer = za_logout(); break;
    case ZA_CREATE_KNOCK: answer = za_create_knock(req); break;
    default: answer = za_answer(-1, 501, "Not Implemented", "");
    }
    free(req);
    uint16_t *bstr = answer ? utf8_to_bstr(answer) : NULL;
    free(answer);
    return bstr;
}

EXPORT void *InitializeFunc(void) { return malloc(1); }

EXPORT int64_t CloseRpcFunc(void *rpc)
{
    free(rpc);
    return 0;
}

/* Accepts every request and logs what it carries: cmd 2/3 (Realtek WiFi/Ethernet WoW conf) an int32 byte count
   and UTF-16 arguments, 0x0E (SetFilePermissionForAgent) a NUL-terminated UTF-16 path. */
EXPORT int RpcGaltenoAgentRequest(void *rpc, int cmd, int len, const uint16_t *buf, uint32_t *result)
{
    size_t n = buf && len > 0 ? len / 2 : 0;
    char *text, *line;
    if (!rpc) return 0;
    if ((cmd == 2 || cmd == 3) && n >= 2) { buf += 2; n -= 2; }
    while (n && !buf[n - 1]) n--;
    text = utf16_to_utf8(buf, n);
    if (asprintf(&line, "[GaltenoAgentService] request %d: %s", cmd, text) > 0) {
        trace("", line);
        free(line);
    }
    free(text);
    *result = 0;
    return 1;
}
