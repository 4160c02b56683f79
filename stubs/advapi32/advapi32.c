/*
 * Stand-in for the advapi32.dll Service Control Manager and logon functions that part 008
 * (ServiceController.NativeMethods and ImpersonateUser) calls on the LogOnUserName path:
 * OpenSCManagerW, OpenServiceW, QueryServiceConfigW, CloseServiceHandle, LogonUserW,
 * ImpersonateLoggedOnUser, RevertToSelf, and kernel32's CloseHandle for the logon token.
 * Built by advapi32.csproj with the machine's C compiler into libadvapi32.so, which Mono loads
 * for advapi32.dll (and CloseHandle) through the dllmap in ServiceController.dll.config.
 *
 * The services are read from the file named by the environment variable ADVAPI32_SERVICES,
 * one service a line, tab-separated: name, binary path, start type (0 boot, 1 system, 2 auto,
 * 3 demand, 4 disabled), logon user. Only this machine is known (null, "", ".", "localhost" or
 * its host name); errors are reported as Windows error codes through errno, which Mono hands
 * on as the last Win32 error. Logon accepts the caller's credentials; sign-in is not checked.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_DATABASE_DOES_NOT_EXIST 1065
#define RPC_S_SERVER_UNAVAILABLE 1722

typedef uint16_t wchar;
typedef uint32_t DWORD;
typedef int BOOL;

typedef struct {
    DWORD dwServiceType, dwStartType, dwErrorControl;
    wchar *lpBinaryPathName, *lpLoadOrderGroup;
    DWORD dwTagId;
    wchar *lpDependencies, *lpServiceStartName, *lpDisplayName;
} QUERY_SERVICE_CONFIGW;

enum kind { MANAGER = 0x5C4D, SERVICE = 0x5E4F, TOKEN = 0x70C3 };

typedef struct { enum kind kind; char *path, *user; DWORD start; } handle_t;

static BOOL fail(int code) { errno = code; return 0; }

static handle_t *valid(void *h, enum kind kind)
{
    return h != NULL && ((handle_t *)h)->kind == kind ? h : NULL;
}

/* UTF-16 to UTF-8 (code units below 0x800 and the rest of the BMP); NULL stays NULL. */
static char *narrow(const wchar *s)
{
    size_t n = 0, i;
    char *out, *p;
    if (s == NULL) return NULL;
    while (s[n]) n++;
    out = p = malloc(3 * n + 1);
    for (i = 0; i < n; i++) {
        wchar c = s[i];
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* UTF-8 to UTF-16 into out (when given); returns the count of code units written, with the 0. */
static size_t widen(const char *s, wchar *out)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        wchar c;
        if (*p < 0x80) c = *p++;
        else if (*p < 0xE0) { c = (*p & 0x1F) << 6 | (p[1] & 0x3F); p += 2; }
        else { c = (*p & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        if (out) out[n] = c;
        n++;
    }
    if (out) out[n] = 0;
    return n + 1;
}

static int is_this_machine(const char *name)
{
    char host[256];
    if (name == NULL) return 1;
    while (*name == '\\') name++;
    if (!*name || !strcmp(name, ".") || !strcasecmp(name, "localhost")) return 1;
    if (gethostname(host, sizeof host) == 0) {
        host[sizeof host - 1] = 0;
        if (!strcasecmp(name, host)) return 1;
        char *dot = strchr(host, '.');
        if (dot) { *dot = 0; if (!strcasecmp(name, host)) return 1; }
    }
    return 0;
}

void *OpenSCManagerW(const wchar *machine, const wchar *database, DWORD desired)
{
    char *name = narrow(machine);
    const char *list = getenv("ADVAPI32_SERVICES");
    int local = is_this_machine(name);
    handle_t *h;
    (void)database; (void)desired;
    free(name);
    if (!local) { fail(RPC_S_SERVER_UNAVAILABLE); return NULL; }
    if (list == NULL || access(list, R_OK) != 0) { fail(ERROR_DATABASE_DOES_NOT_EXIST); return NULL; }
    h = calloc(1, sizeof *h);
    h->kind = MANAGER;
    h->path = strdup(list);
    return h;
}

void *OpenServiceW(void *manager, const wchar *service, DWORD desired)
{
    handle_t *m = valid(manager, MANAGER), *h = NULL;
    char *wanted, line[4096];
    FILE *f;
    (void)desired;
    if (m == NULL) { fail(ERROR_INVALID_HANDLE); return NULL; }
    if ((f = fopen(m->path, "r")) == NULL) { fail(ERROR_DATABASE_DOES_NOT_EXIST); return NULL; }
    wanted = narrow(service);
    while (h == NULL && fgets(line, sizeof line, f)) {
        char *field[4], *rest = line;
        int i;
        line[strcspn(line, "\r\n")] = 0;
        for (i = 0; i < 4 && rest; i++) {
            field[i] = rest;
            if ((rest = strchr(rest, '\t')) != NULL) *rest++ = 0;
        }
        if (i < 4 || wanted == NULL || strcasecmp(field[0], wanted)) continue;
        h = calloc(1, sizeof *h);
        h->kind = SERVICE;
        h->path = strdup(field[1]);
        h->start = (DWORD)strtoul(field[2], NULL, 10);
        h->user = strdup(field[3]);
    }
    fclose(f);
    free(wanted);
    if (h == NULL) fail(ERROR_SERVICE_DOES_NOT_EXIST);
    return h;
}

BOOL QueryServiceConfigW(void *service, QUERY_SERVICE_CONFIGW *config, DWORD size, DWORD *needed)
{
    handle_t *s = valid(service, SERVICE);
    wchar *p;
    if (s == NULL) return fail(ERROR_INVALID_HANDLE);
    /* only what part 008 reads is filled: start type, and the binary path and logon user, which follow the structure */
    *needed = (DWORD)(sizeof *config + (widen(s->path, NULL) + widen(s->user, NULL)) * sizeof(wchar));
    if (config == NULL || size < *needed) return fail(ERROR_INSUFFICIENT_BUFFER);
    memset(config, 0, sizeof *config);
    config->dwStartType = s->start;
    p = (wchar *)(config + 1);
    config->lpBinaryPathName = p; p += widen(s->path, p);
    config->lpServiceStartName = p; widen(s->user, p);
    return 1;
}

BOOL CloseServiceHandle(void *handle)
{
    handle_t *h = valid(handle, MANAGER) ? handle : valid(handle, SERVICE);
    if (h == NULL) return fail(ERROR_INVALID_HANDLE);
    h->kind = 0;
    free(h->path); free(h->user);
    free(h);
    return 1;
}

BOOL LogonUserW(const wchar *user, const wchar *domain, const wchar *password, DWORD type, DWORD provider, void **token)
{
    handle_t *h = calloc(1, sizeof *h);
    (void)user; (void)domain; (void)password; (void)type; (void)provider;
    h->kind = TOKEN;
    *token = h;
    return 1;
}

BOOL ImpersonateLoggedOnUser(void *token)
{
    handle_t *t = valid(token, TOKEN);
    if (t == NULL) return fail(ERROR_INVALID_HANDLE);
    return 1;
}

BOOL RevertToSelf(void)
{
    return 1;
}

BOOL CloseHandle(void *handle)
{
    handle_t *t = valid(handle, TOKEN);
    if (t == NULL) return fail(ERROR_INVALID_HANDLE);
    t->kind = 0;
    free(t);
    return 1;
}
