/* Stands in for rwl.dll, the Octopus V2 reader library (OctopusFunction.cs), over the card in card.h. */
#include "card.h"
#include <unistd.h>

static int port; /* the open port, 0 while closed */

int InitComm(unsigned char cPort, int cBaud)
{
    port = cBaud > 0 ? cPort : 0;
    return port ? 0 : 100001;
}

int TxnAmt(int V, int RV, unsigned char LED, unsigned char Sound) { return port ? 0 : 100001; }

/* DevID, OperID, DevTime, CompID, KeyVer, EODVer, BLVer, FIRMVer, CCHSVer, LocID, IntBLVer, FuncBLVer */
int TimeVer(int *v)
{
    if (!port) return 100001;
    int r[12] = { DEVID, 1, (int)(time(0) - Y2K), 3001, 1, 20, 100, 2, 5, port, 3, 4 };
    memcpy(v, r, sizeof r);
    return 0;
}

/* "cardId,octopusType-0,IDm"; SubCom 2 adds the card log from field 3 in groups of five:
   SPType, amount, time, machineId, serviceInfo. Returns the balance. */
int Poll(unsigned char SubCom, unsigned char TimeOut, char *buf)
{
    Card c;
    char idm[17];
    if (!port) return 100001;
    card_load(&c);
    card_idm(&c, idm);
    int n = snprintf(buf, 1024, "%d,0-0,%s", c.id, idm);
    for (int i = 0; SubCom == 2 && i < c.n; i++)
        n += snprintf(buf + n, 1024 - n, ",%d,%d,%ld,%d,%d", c.log[i].sp, c.log[i].amt, c.log[i].t, c.log[i].mach, c.log[i].info);
    return c.bal;
}

/* A card taken away while it is written: while the file "<card state>.tear" holds a count above 0, Deduct and
   AddValue leave the card as it was, count down and return 100022 (present the same card again). */
static int torn(void)
{
    char p[1100];
    int n = 0;
    snprintf(p, sizeof p, "%s.tear", card_path());
    FILE *f = fopen(p, "r");
    if (!f) return 0;
    if (fscanf(f, "%d", &n) != 1) n = 0;
    fclose(f);
    if (n <= 1) remove(p);
    else if ((f = fopen(p, "w"))) { fprintf(f, "%d\n", n - 1); fclose(f); }
    return n > 0;
}

/* serviceInfo in the log: the first two AI bytes (the receipt number's last four digits) */
int Deduct(int V, unsigned char *AI)
{
    Card c;
    if (!port) return 100001;
    if (torn()) return 100022;
    card_load(&c);
    return card_apply(&c, -V, 0, AI[0] * 100 + AI[1]);
}

int AddValue(int V, unsigned char AVType, unsigned char *AI)
{
    Card c;
    if (!port) return 100001;
    if (torn()) return 100022;
    card_load(&c);
    return card_apply(&c, V, AVType, AI[0] * 100 + AI[1]);
}

/* "lastAddValueDate,lastAddValueType,lastAddValueDevice" */
int GetExtraInfo(int uiCom, int uiParam, char *buf)
{
    Card c;
    char date[11], dev[16];
    int type;
    if (!port) return 100001;
    card_load(&c);
    card_last_add(&c, date, &type, dev);
    snprintf(buf, 1024, "%s,%d,%s", date, type, dev);
    return 0;
}

typedef struct { int ActionListVer, BlkUpToDate; unsigned char ucRes[256]; } AC_SysInfo;

int GetSysInfo(AC_SysInfo *info)
{
    if (!port) return 100001;
    memset(info, 0, sizeof *info);
    info->ActionListVer = 1;
    info->BlkUpToDate = 1;
    return 0;
}

/* The settlement file is named by the second it is made in, so the reader settles at most once a second. */
int XFile(char *name)
{
    static time_t last;
    Card c;
    int r;
    if (!port) return 100001;
    while (time(0) <= last) usleep(100000);
    card_load(&c);
    r = card_settle(&c, name, 1024);
    last = time(0);
    return r;
}

int HouseKeeping(void) { return port ? 0 : 100001; }
