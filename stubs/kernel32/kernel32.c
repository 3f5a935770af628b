/*
 * Stand-in for MoveFileExW of Windows' kernel32.dll, which Mono lacks. Loaded with LD_PRELOAD, it
 * only reports the request on standard error and returns true.
 */
#include <stdio.h>
#include <stdint.h>

static void yoz(const uint16_t *s) {
    if (!s) { fputs("(null)", stderr); return; }
    for (; *s; s++) fputc(*s < 128 ? *s : '?', stderr);
}

int MoveFileExW(const uint16_t *eski, const uint16_t *yangi, unsigned bayroq) {
    fputs("MoveFileEx: ", stderr);
    yoz(eski);
    fputs(" -> ", stderr);
    yoz(yangi);
    fprintf(stderr, " (%u)\n", bayroq);
    return 1;
}
