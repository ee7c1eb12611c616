/* Stands in for shell32.dll ShellExecute (Kiosk.cs): the Windows shell is not here, so the command is printed as one line. */
#include <stdio.h>

/* 42: success is above 32 */
void *ShellExecute(void *hwnd, const char *op, const char *file, const char *params, const char *dir, int show)
{
    printf("ShellExecute %s \"%s\" %s (dir \"%s\", show %d)\n", op ? op : "open", file ? file : "", params ? params : "", dir ? dir : "", show);
    fflush(stdout);
    return (void *)42;
}
