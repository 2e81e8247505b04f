/* Stand-in for Windows' wintrust.dll under Mono: WinVerifyTrust for one file, checked by
 * Mono's chktrust (the signed hash matches the file and the signature chains to a trusted
 * root). Built to libwintrust.so beside Setup.exe, where Mono's [DllImport("wintrust.dll")]
 * finds it. */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <unistd.h>

#define TRUST_E_SUBJECT_NOT_TRUSTED ((int32_t)0x800B0004)
#define TRUST_E_NOSIGNATURE         ((int32_t)0x800B0100)

/* UTF-16 (as WINTRUST_FILE_INFO.pcwszFilePath holds it) to UTF-8; the caller frees. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(3 * n + 1), *o = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return out;
}

int32_t WinVerifyTrust(void *hwnd, const void *action, void *data)
{
    (void)hwnd; (void)action;
    if (!data) return TRUST_E_NOSIGNATURE;

    /* WINTRUST_DATA.pFile, then WINTRUST_FILE_INFO.pcwszFilePath: the offsets of the
     * Windows layout for this pointer size. */
    const size_t p = sizeof(void *);
    void *file_info = *(void **)((char *)data + (p == 8 ? 40 : 24));
    if (!file_info) return TRUST_E_NOSIGNATURE;
    const uint16_t *wide = *(const uint16_t **)((char *)file_info + p);
    char *path = wide ? utf8(wide) : NULL;
    if (!path) return TRUST_E_NOSIGNATURE;

    int status = -1;
    pid_t pid = fork();
    if (pid == 0) {
        int quiet = open("/dev/null", O_WRONLY);   /* chktrust prints even with -q */
        if (quiet >= 0) { dup2(quiet, 1); dup2(quiet, 2); }
        execlp("chktrust", "chktrust", "-q", path, (char *)NULL);
        _exit(127);
    }
    if (pid > 0) waitpid(pid, &status, 0);
    free(path);
    return pid > 0 && WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : TRUST_E_SUBJECT_NOT_TRUSTED;
}
