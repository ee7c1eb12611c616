/* Stands in for TSCLIB.dll, the TSC label printer library (TSCLIB_DLL.cs): each call appends its TSPL to a spool file. */
#include <iconv.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static const char *spool(void) { const char *p = getenv("TSC_SPOOL"); return p && *p ? p : "data/spool/label.tspl"; }

/* Appends one line (CR LF ended); 1 ok, 0 when the spool cannot be written. */
static int put(const char *fmt, ...)
{
    va_list ap;
    FILE *f = fopen(spool(), "ab");
    if (!f) return 0;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputs("\r\n", f);
    fclose(f);
    return 1;
}

/* Creates the spool's folder; 1 when the spool can be written. */
int openport(const char *printername)
{
    char p[1024];
    snprintf(p, sizeof p, "%s", spool());
    for (char *s = p + 1; *s; s++)
        if (*s == '/') { *s = 0; mkdir(p, 0777); *s = '/'; }
    FILE *f = fopen(spool(), "ab");
    if (!f) return 0;
    fclose(f);
    return 1;
}

/* sensor "0": gap, "1": black mark; sizes in mm */
int setup(const char *width, const char *height, const char *speed, const char *density, const char *sensor, const char *vertical, const char *offset)
{
    return put("SIZE %s mm, %s mm\r\nSPEED %s\r\nDENSITY %s\r\n%s %s mm, %s mm", width, height, speed, density,
               strcmp(sensor, "1") ? "GAP" : "BLINE", vertical, offset);
}

int clearbuffer(void) { return put("CLS"); }

/* the command without its trailing line ends */
int sendcommand(const char *cmd)
{
    size_t n = strlen(cmd);
    while (n && (cmd[n - 1] == '\r' || cmd[n - 1] == '\n')) n--;
    return put("%.*s", (int)n, cmd);
}

int windowsfont(int x, int y, int height, int rotation, int style, int underline, const char *face, const char *text)
{
    return put("WINDOWSFONT %d,%d,%d,%d,%d,%d,\"%s\",\"%s\"", x, y, height, rotation, style, underline, face, text);
}

/* text is a Mono byte[] of UTF-16LE without a terminator: Mono passes its data, with the length in the word just before. */
int windowsfontUnicode(int x, int y, int height, int rotation, int style, int underline, const char *face, const char *text)
{
    size_t in = text ? ((const size_t *)text)[-1] : 0, out = in * 2;
    char buf[4096] = "", *src = (char *)text, *dst = buf;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    if (out >= sizeof buf) out = sizeof buf - 1;
    iconv(cd, &src, &in, &dst, &out);
    iconv_close(cd);
    *dst = 0;
    return windowsfont(x, y, height, rotation, style, underline, face, buf);
}

int printlabel(const char *set, const char *copy) { return put("PRINT %s,%s", set, copy); }

int closeport(void) { return 1; }

/* DOWNLOAD "name",size,<the file's bytes>; 0 when the file cannot be read. */
int downloadpcx(const char *filename, const char *image_name)
{
    struct stat st;
    char buf[8192];
    size_t n;
    FILE *in = fopen(filename, "rb"), *f = 0;
    if (!in || fstat(fileno(in), &st) || !(f = fopen(spool(), "ab"))) {
        if (in) fclose(in);
        return 0;
    }
    fprintf(f, "DOWNLOAD \"%s\",%ld,", image_name, (long)st.st_size);
    while ((n = fread(buf, 1, sizeof buf, in))) fwrite(buf, 1, n, f);
    fputs("\r\n", f);
    fclose(in);
    fclose(f);
    return 1;
}
