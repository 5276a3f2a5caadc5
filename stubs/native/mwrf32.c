/* Stand-in for the card reader's mwrf32.dll, with one card on the reader. The reader is on port 0
 * (COM1), or on the port MWRF32_PORT names; the card's serial is MWRF32_SNR (decimal), 305419896
 * when unset, and with MWRF32_NOCARD set no card is on the reader. Only the functions the libraries call are here.
 * Build: gcc -shared -fPIC -o mwrf32.dll mwrf32.c */
#include <stdlib.h>

#define HANDLE 1

static int opened;

static int env_int(const char *name, int fallback)
{
    const char *v = getenv(name);
    return v && *v ? atoi(v) : fallback;
}

int rf_init(int port, int baud)
{
    (void)baud;
    if (port != env_int("MWRF32_PORT", 0))
        return -1;
    opened = 1;
    return HANDLE;
}

static int ok_handle(int icdev) { return opened && icdev == HANDLE; }

int rf_exit(int icdev) { if (!ok_handle(icdev)) return -1; opened = 0; return 0; }
int rf_reset(int icdev, int msec) { (void)msec; return ok_handle(icdev) ? 0 : -1; }
int rf_authentication(int icdev, int mode, int secnr) { (void)mode; (void)secnr; return ok_handle(icdev) ? 0 : -1; }

int rf_card(int icdev, int mode, int *snr)
{
    (void)mode;
    if (!ok_handle(icdev) || getenv("MWRF32_NOCARD"))
        return -1;
    *snr = env_int("MWRF32_SNR", 305419896);
    return 0;
}
