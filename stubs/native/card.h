/* Stands in for the Octopus card on the readers (rwl.c, ocrl.c, select.c): one card kept in a small text file. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <sys/stat.h>

#define MAXLOG 20
#define MAXVALUE 10000 /* highest stored value, tenths */
#define DEVID 0x12AB34 /* the reader's device id */
#define Y2K 946684800L /* 2000-01-01 in Unix seconds: card times count from here */

typedef struct { long t; int amt, sp, mach, info, settled; } Txn;
typedef struct { int id, bal, n; Txn log[MAXLOG]; } Card;

/* State file: line 1 "cardId balance", then one line per transaction, newest first:
   "time amount spType machineId serviceInfo settled". */
static const char *card_path(void) { const char *p = getenv("OCTOPUS_CARD_STATE"); return p && *p ? p : "octopus_card.txt"; }

static void card_save(const Card *c)
{
    FILE *f = fopen(card_path(), "w");
    if (!f) return;
    fprintf(f, "%d %d\n", c->id, c->bal);
    for (int i = 0; i < c->n; i++)
        fprintf(f, "%ld %d %d %d %d %d\n", c->log[i].t, c->log[i].amt, c->log[i].sp, c->log[i].mach, c->log[i].info, c->log[i].settled);
    fclose(f);
}

static void card_load(Card *c)
{
    FILE *f = fopen(card_path(), "r");
    c->n = 0;
    if (!f || fscanf(f, "%d %d", &c->id, &c->bal) != 2) {
        c->id = 12345678; c->bal = 1000;
        if (f) fclose(f);
        card_save(c);
        return;
    }
    while (c->n < MAXLOG && fscanf(f, "%ld %d %d %d %d %d", &c->log[c->n].t, &c->log[c->n].amt, &c->log[c->n].sp,
                                   &c->log[c->n].mach, &c->log[c->n].info, &c->log[c->n].settled) == 6) c->n++;
    fclose(f);
}

/* The machine id this reader writes into the card log: its device id in hex less the first two digits. */
static int own_machine(void) { char h[16]; snprintf(h, sizeof h, "%X", DEVID); return (int)strtol(h + 2, 0, 16); }

static void card_idm(const Card *c, char *out) { sprintf(out, "0101%012X", (unsigned)c->id); }

/* Adds amt tenths (negative: deduct); returns the new balance, 100048 when too little value, 100049 over the limit. */
static int card_apply(Card *c, int amt, int sp, int info)
{
    if (c->bal + amt < 0) return 100048;
    if (c->bal + amt > MAXVALUE) return 100049;
    c->bal += amt;
    memmove(c->log + 1, c->log, sizeof(Txn) * (c->n < MAXLOG ? c->n : MAXLOG - 1));
    if (c->n < MAXLOG) c->n++;
    c->log[0] = (Txn){ time(0) - Y2K, amt, sp, own_machine(), info, 0 };
    card_save(c);
    return c->bal;
}

/* The newest add-value in the log as date "yyyy-MM-dd", type and device (hex); empty when there is none. */
static void card_last_add(const Card *c, char *date, int *type, char *dev)
{
    *date = *dev = 0; *type = 0;
    for (int i = 0; i < c->n; i++)
        if (c->log[i].amt > 0) {
            time_t t = c->log[i].t + Y2K;
            strftime(date, 11, "%Y-%m-%d", localtime(&t));
            *type = c->log[i].sp;
            sprintf(dev, "%X", c->log[i].mach);
            return;
        }
}

static void mkdirs(const char *dir)
{
    char p[1024];
    snprintf(p, sizeof p, "%s", dir);
    for (char *s = p + 1; *s; s++)
        if (*s == '/') { *s = 0; mkdir(p, 0777); *s = '/'; }
    mkdir(p, 0777);
}

/* Writes this reader's unsettled transactions to a settlement file in the upload folder, marks them
   settled and puts the file name into out. 0 ok, 90002 when the file cannot be written. */
static int card_settle(Card *c, char *out, size_t size)
{
    const char *dir = getenv("OCTOPUS_UPLOAD_DIR");
    char stamp[16], name[64], path[1200];
    time_t now = time(0);
    int count = 0, sum = 0;
    if (!dir || !*dir) dir = "data/upload/";
    mkdirs(dir);
    strftime(stamp, sizeof stamp, "%Y%m%d%H%M%S", localtime(&now));
    snprintf(name, sizeof name, "XF%X_%s.txt", DEVID, stamp);
    snprintf(path, sizeof path, "%s/%s", dir, name);
    FILE *f = fopen(path, "w");
    if (!f) return 90002;
    fprintf(f, "DEVICE %X %ld\n", DEVID, now - Y2K);
    for (int i = c->n - 1; i >= 0; i--)
        if (!c->log[i].settled && c->log[i].mach == own_machine()) {
            fprintf(f, "TXN %d %d %ld %d %d\n", c->id, c->log[i].amt, c->log[i].t, c->log[i].sp, c->log[i].info);
            c->log[i].settled = 1; count++; sum += c->log[i].amt;
        }
    fprintf(f, "END %d %d\n", count, sum);
    fclose(f);
    card_save(c);
    snprintf(out, size, "%s", name);
    return 0;
}
