/*
 * kernel32.c - stand-in for Windows' kernel32.dll, so that the project can run under Mono on
 * Linux (built as libkernel32.so; an assembly .config dllmap sends kernel32.dll to it, because
 * Mono's global config maps kernel32.dll to its own runtime).
 *
 * Implements FormatMessageW (the system texts of the error codes the advapi32 stand-in returns)
 * and LocalFree (free(), as everything the advapi32 stand-in hands out is malloc'ed).
 */
#include <stdint.h>
#include <stdlib.h>

static const struct { int code; const char *text; } messages[] = {
    {0, "The operation completed successfully."},
    {2, "The system cannot find the file specified."},
    {5, "Access is denied."},
    {6, "The handle is invalid."},
    {87, "The parameter is incorrect."},
    {234, "More data is available."},
    {259, "No more data is available."},
    {1018, "Illegal operation attempted on a registry key that has been marked for deletion."},
};

/* writes the text of msgId + "\r\n" + NUL into buffer (nSize characters); returns its length
   without the NUL, or 0 for an unknown code or a too small buffer */
int FormatMessageW(int flags, void *source, int msgId, int langId, uint16_t *buffer, int nSize, void *args)
{
    for (size_t i = 0; i < sizeof messages / sizeof *messages; i++) {
        const char *t = messages[i].text;
        int n = 0;
        if (messages[i].code != msgId) continue;
        while (t[n]) n++;
        if (!buffer || nSize < n + 3) return 0;
        for (int j = 0; j < n; j++) buffer[j] = (uint16_t)(unsigned char)t[j];
        buffer[n] = '\r';
        buffer[n + 1] = '\n';
        buffer[n + 2] = 0;
        return n + 2;
    }
    return 0;
}

void *LocalFree(void *p)
{
    free(p);
    return NULL;
}
