/* Stand-in for winspool's EnumPorts (level 1), listing a printer port LPT1: and then the machine's
 * serial devices /dev/ttySn in order as COMn+1: (/dev/ttyS0 is COM1:); WINSPOOL_DEV names another
 * folder to look in for ttySn. The first call (no buffer) tells the size needed;
 * the second fills an array of PORT_INFO_1 (one string pointer each) with the strings after it.
 * Build: gcc -shared -fPIC -o winspool.drv winspool.c */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *pName; } PORT_INFO_1;

#define MAX_PORTS 256

/* Marks present[n] for each /dev/ttySn; returns how many there are. */
static int serial_ports(char present[MAX_PORTS])
{
    int count = 0;
    const char *folder = getenv("WINSPOOL_DEV");
    DIR *dev = opendir(folder && *folder ? folder : "/dev");
    struct dirent *e;
    memset(present, 0, MAX_PORTS);
    while (dev && (e = readdir(dev)) != NULL) {
        char *end;
        if (strncmp(e->d_name, "ttyS", 4) == 0 && e->d_name[4]) {
            long n = strtol(e->d_name + 4, &end, 10);
            if (!*end && n >= 0 && n < MAX_PORTS && !present[n]) {
                present[n] = 1;
                count++;
            }
        }
    }
    if (dev)
        closedir(dev);
    return count;
}

int EnumPorts(const char *server, int level, unsigned char *buf, int cbBuf, int *pcbNeeded, int *pcReturned)
{
    (void)server;
    char present[MAX_PORTS];
    int count = level == 1 ? serial_ports(present) + 1 : 0;
    int needed = count * (int)sizeof(PORT_INFO_1) + (count ? (int)sizeof("LPT1:") : 0);
    for (int n = 0; n < MAX_PORTS; n++)
        if (present[n])
            needed += snprintf(NULL, 0, "COM%d:", n + 1) + 1;
    *pcbNeeded = needed;
    *pcReturned = 0;
    if (!buf || cbBuf < needed)
        return 0;
    PORT_INFO_1 *ports = (PORT_INFO_1 *)buf;
    char *text = (char *)(ports + count);
    ports[0].pName = strcpy(text, "LPT1:");
    text += sizeof("LPT1:");
    for (int n = 0, i = 1; n < MAX_PORTS; n++) {
        if (!present[n])
            continue;
        ports[i++].pName = text;
        text += sprintf(text, "COM%d:", n + 1) + 1;
    }
    *pcReturned = count;
    return 1;
}
