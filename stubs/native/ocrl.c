/* Stands in for OctopusReader3.0\ocrl.dll, the Octopus V3 reader (OctopusReaderInvoke.cs): JSON commands over the card in card.h. */
#include "card.h"
#include <unistd.h>

static int connected;
static struct { char id[32], type[32], receipt[64]; int value; } pend; /* the transaction trans.request opened */

/* A transaction the Octopus server (the backend stand-in) opened for this reader: "<card state file>.trans" holds
   "transactionId type value receipt"; it becomes the pending one, and leaves the file, when its id is performed or cancelled. */
static void server_trans(const char *id)
{
    char path[1100];
    __typeof__(pend) t;
    FILE *f;
    snprintf(path, sizeof path, "%s.trans", card_path());
    if (!(f = fopen(path, "r"))) return;
    int n = fscanf(f, "%31s %31s %d %63s", t.id, t.type, &t.value, t.receipt);
    fclose(f);
    if (n == 4 && !strcmp(t.id, id)) { pend = t; remove(path); }
}

/* 0 for a port "COMn" with n > 0, -1 otherwise */
int ocrl_connect(const char *port)
{
    connected = !strncmp(port, "COM", 3) && atoi(port + 3) > 0;
    return connected ? 0 : -1;
}

int ocrl_disconnect(void) { connected = 0; return 0; }

/* The text of "key"'s value (string or number), "" when missing. */
static char *jstr(const char *json, const char *key, char *out, size_t size)
{
    char k[64];
    const char *p;
    size_t n;
    snprintf(k, sizeof k, "\"%s\"", key);
    *out = 0;
    if (!(p = strstr(json, k))) return out;
    p += strlen(k);
    p += strspn(p, " \t\r\n:");
    if (*p == '"') p++;
    n = strcspn(p, "\",}");
    if (n >= size) n = size - 1;
    memcpy(out, p, n);
    out[n] = 0;
    return out;
}

static int fail(char *o, size_t n, const char *msg)
{
    return snprintf(o, n, "{\"result\":\"fail\",\"retry\":false,\"errorMessage\":[%s]}", msg);
}

/* A card the transaction cannot take: it stays open for another tap (retry). */
static int refuse(char *o, size_t n, const char *msg)
{
    return snprintf(o, n, "{\"result\":\"fail\",\"retry\":true,\"errorMessage\":[%s]}", msg);
}

static int trans_data(char *o, size_t n, const Card *c, int value)
{
    char idm[17], date[11], dev[16];
    int type;
    card_idm(c, idm);
    card_last_add(c, date, &type, dev);
    return snprintf(o, n, "\"transactionData\":{\"type\":\"%s\",\"cardId\":%d,\"remainingValue\":%d,\"transactionValue\":%d,"
        "\"IDm\":\"%s\",\"deviceId\":\"%X\",\"octopusType\":0,\"receiptNumber\":\"%s\",\"lastAddValueDate\":\"%s\","
        "\"lastAddValueType\":%d,\"lastAddValueDevice\":\"%s\",\"discountAmount\":0,\"schemeName\":[]}",
        pend.type, c->id, c->bal, value, idm, DEVID, pend.receipt, date, type, dev);
}

static int perform(char *o, size_t size)
{
    Card c;
    char name[64];
    int n = 0, r;
    /* no card state file: no card on the reader yet */
    if (strcmp(pend.type, "settle") && access(card_path(), F_OK))
        return snprintf(o, size, "{\"result\":\"processing\",\"errorMessage\":[\"Please tap card\",\"請拍卡\"]}");
    card_load(&c);
    if (!strcmp(pend.type, "deduct") || !strcmp(pend.type, "addValue")) {
        size_t len = strlen(pend.receipt);
        int deduct = pend.type[0] == 'd';
        r = card_apply(&c, deduct ? -pend.value : pend.value, !deduct, atoi(pend.receipt + (len > 4 ? len - 4 : 0)));
        if (r == 100048) return refuse(o, size, "\"Insufficient value on card\",\"卡內餘額不足\"");
        if (r == 100049) return refuse(o, size, "\"Over the stored value limit\",\"超出儲值上限\"");
        n = snprintf(o, size, "{\"result\":\"ok\",");
        n += trans_data(o + n, size - n, &c, pend.value);
    } else if (!strcmp(pend.type, "card.enquiry")) {
        n = snprintf(o, size, "{\"result\":\"ok\",");
        n += trans_data(o + n, size - n, &c, 0);
        n += snprintf(o + n, size - n, ",\"transactionLogs\":[");
        for (int i = 0; i < c.n; i++) {
            char date[11], tm[9];
            time_t t = c.log[i].t + Y2K;
            strftime(date, sizeof date, "%Y-%m-%d", localtime(&t));
            strftime(tm, sizeof tm, "%H:%M:%S", localtime(&t));
            n += snprintf(o + n, size - n, "%s{\"amount\":\"%d\",\"date\":\"%s\",\"time\":\"%s\",\"machineId\":\"%X\"}",
                          i ? "," : "", c.log[i].amt, date, tm, c.log[i].mach);
        }
        n += snprintf(o + n, size - n, "]");
    } else {
        if ((r = card_settle(&c, name, sizeof name))) return fail(o, size, "\"Settlement file not written\"");
        n = snprintf(o, size, "{\"result\":\"ok\",\"settlementData\":{\"xfilename\":\"%s\"}", name);
    }
    return n + snprintf(o + n, size - n, "}");
}

/* Answers one JSON command; returns the reply's length, -2 when not connected, -1 when maxLen is too small. */
int ocrl_cmdExchange(const char *req, char *resp, int maxLen)
{
    static long seq;
    char cmd[32], type[32], id[32], num[32], o[4096];
    if (!connected) return -2;
    jstr(req, "command", cmd, sizeof cmd);
    jstr(req, "transactionId", id, sizeof id);
    if (!strcmp(cmd, "trans.request")) {
        jstr(req, "type", type, sizeof type);
        int value = atoi(jstr(req, "transactionValue", num, sizeof num));
        int money = !strcmp(type, "deduct") || !strcmp(type, "addValue");
        if (!money && strcmp(type, "card.enquiry") && strcmp(type, "settle")) fail(o, sizeof o, "\"Unknown transaction type\"");
        else if (money && value <= 0) fail(o, sizeof o, "\"Invalid transaction value\"");
        else {
            snprintf(pend.type, sizeof pend.type, "%s", type);
            pend.value = value;
            jstr(req, "receiptNumber", pend.receipt, sizeof pend.receipt);
            snprintf(pend.id, sizeof pend.id, "%ld%03ld", (long)time(0), ++seq % 1000);
            snprintf(o, sizeof o, "{\"result\":\"ok\",\"transactionId\":\"%s\"}", pend.id);
        }
    } else if (!strcmp(cmd, "trans.perform") || !strcmp(cmd, "trans.cancel")) {
        if (strcmp(id, pend.id)) server_trans(id);
        if (!*pend.id || strcmp(id, pend.id)) fail(o, sizeof o, "\"No such transaction\"");
        else {
            if (!strcmp(cmd, "trans.perform")) perform(o, sizeof o);
            else snprintf(o, sizeof o, "{\"result\":\"ok\"}");
            if (!strstr(o, "\"processing\"") && !strstr(o, "\"retry\":true")) *pend.id = 0; /* open while waiting for a card or another tap */
        }
    } else if (!strcmp(cmd, "config.get"))
        snprintf(o, sizeof o, "{\"result\":\"ok\",\"command\":\"config.get\",\"deviceId\":\"%X\",\"compId\":3001,\"keyVersion\":1,\"eod\":20,"
                 "\"blacklist\":100,\"cchs\":5,\"interimBlackList\":3,\"funcBlacklist\":4,\"specificResFile\":2}", DEVID);
    else if (!strcmp(cmd, "config.set") || !strcmp(cmd, "scheme.enquiry") || !strcmp(cmd, "display.img"))
        snprintf(o, sizeof o, "{\"result\":\"ok\"}");
    else if (!strcmp(cmd, "system.upgrade")) /* the firmware is installed and the reader answers again */
        snprintf(o, sizeof o, "{\"result\":\"ok\",\"upgrade\":\"firmware\"}");
    else
        fail(o, sizeof o, "\"Unknown command\"");
    if ((int)strlen(o) >= maxLen) return -1;
    strcpy(resp, o);
    return (int)strlen(o);
}
