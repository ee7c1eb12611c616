/* Stands in for select.dll, the Octopus access reader (OctopusAccessFunction.cs), over the card in card.h. */
#include "card.h"

static double port; /* the open port, 0 while closed */

/* 0.0 ok, 1.0 no such port */
double OpenPort(double cPort)
{
    port = cPort >= 1 ? cPort : 0;
    return port ? 0.0 : 1.0;
}

/* Writes the 24-character card id (the IDm, then the card id in eight hex digits); 2.0 when that port is not open. */
double ReadIDm(double cPort, unsigned char *CardID)
{
    Card c;
    char idm[17];
    if (!port || cPort != port) return 2.0;
    card_load(&c);
    card_idm(&c, idm);
    memset(CardID, 0, 256);
    sprintf((char *)CardID, "%s%08X", idm, (unsigned)c.id);
    return 0.0;
}
