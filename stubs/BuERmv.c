/*
 * Stand-in for the printer driver maker's uninstall libraries BuERmvTS.dll and BuERmvNT.dll,
 * and for the Windows print spooler behind them; built under both names off Windows.
 * The spooler is a plain text file named by the environment variable BUERMV_SPOOLER, one
 * installed printer, driver, print processor or monitor a line. StartUninstall2 removes the
 * four names it is given and returns 0 only when all four were installed, non-zero otherwise.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int StartUninstall2(const char *printer, const char *driver, const char *processor, const char *monitor, int silent)
{
    const char *names[4] = { printer, driver, processor, monitor };
    const char *path = getenv("BUERMV_SPOOLER");
    char line[1024], *kept = NULL;
    size_t kept_len = 0;
    int found = 0, i;
    FILE *f;

    (void)silent;
    if (path == NULL || (f = fopen(path, "r")) == NULL)
        return 1;
    while (fgets(line, sizeof line, f) != NULL) {
        line[strcspn(line, "\r\n")] = '\0';
        for (i = 0; i < 4 && strcmp(line, names[i]) != 0; i++)
            ;
        if (i < 4) {
            found |= 1 << i;
            continue;
        }
        kept = realloc(kept, kept_len + strlen(line) + 2);
        kept_len += sprintf(kept + kept_len, "%s\n", line);
    }
    fclose(f);
    if ((f = fopen(path, "w")) == NULL) {
        free(kept);
        return 1;
    }
    if (kept_len > 0)
        fwrite(kept, 1, kept_len, f);
    fclose(f);
    free(kept);
    return found == 15 ? 0 : 2;
}
