/* Stand-in for the RD800 card reader's dcrf32.dll, with one Mifare-style card on the reader:
 * 16 sectors of 4 blocks of 16 bytes, each sector's last block (the trailer) holding key A
 * (FFFFFFFFFFFF on a new card), the access bits and key B. The reader is on port 100, or on the
 * port DCRF32_PORT names; the card's serial is DCRF32_SNR (decimal), 305419896 when unset.
 * Only the functions the libraries call are here. Build: gcc -shared -fPIC -o dcrf32.dll dcrf32.c */
#include <stdlib.h>
#include <string.h>

#define HANDLE 1
#define SECTORS 16

static unsigned char card[SECTORS * 4][16];
static unsigned char loaded_key[SECTORS][6];
static int card_ready, opened, auth_sector = -1;

static int env_int(const char *name, int fallback)
{
    const char *v = getenv(name);
    return v && *v ? atoi(v) : fallback;
}

static void new_card(void)
{
    static const unsigned char trailer[16] = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x07, 0x80, 0x69,
                                               0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
    for (int s = 0; s < SECTORS; s++)
        memcpy(card[s * 4 + 3], trailer, 16);
    card_ready = 1;
}

static int ok_handle(int icdev) { return opened && icdev == HANDLE; }

int dc_init(int port, int baud)
{
    (void)baud;
    if (port != env_int("DCRF32_PORT", 100))
        return -1;
    if (!card_ready)
        new_card();
    opened = 1;
    auth_sector = -1;
    return HANDLE;
}

int dc_exit(int icdev) { if (!ok_handle(icdev)) return -1; opened = 0; return 0; }
int dc_beep(int icdev, int msec) { (void)msec; return ok_handle(icdev) ? 0 : -1; }
int dc_halt(int icdev) { auth_sector = -1; return ok_handle(icdev) ? 0 : -1; }
int dc_reset(int icdev, int msec) { (void)msec; auth_sector = -1; return ok_handle(icdev) ? 0 : -1; }

int dc_card(int icdev, int mode, int *snr)
{
    (void)mode;
    if (!ok_handle(icdev))
        return -1;
    *snr = env_int("DCRF32_SNR", 305419896);
    return 0;
}

/* The card is a Mifare card: no type B or CPU card answers. */
int dc_cardAB(int icdev, unsigned char *rlen, unsigned char *rbuf, unsigned char *type)
{
    (void)icdev; (void)rbuf; (void)type;
    *rlen = 0;
    return 1;
}

int dc_pro_commandlink(int icdev, unsigned char slen, unsigned char *sbuf, unsigned char *rlen,
                       unsigned char *rbuf, unsigned char tt, unsigned char fg)
{
    (void)icdev; (void)slen; (void)sbuf; (void)rbuf; (void)tt; (void)fg;
    *rlen = 0;
    return 1;
}

int dc_load_key_hex(int icdev, int mode, int secnr, const char *hexkey)
{
    (void)mode;
    if (!ok_handle(icdev) || secnr < 0 || secnr >= SECTORS || !hexkey || strlen(hexkey) != 12)
        return -1;
    for (int i = 0; i < 6; i++) {
        char byte[3] = { hexkey[i * 2], hexkey[i * 2 + 1], 0 };
        char *end;
        loaded_key[secnr][i] = (unsigned char)strtol(byte, &end, 16);
        if (*end)
            return -1;
    }
    return 0;
}

int dc_authentication(int icdev, int mode, int secnr)
{
    (void)mode;
    auth_sector = -1;
    if (!ok_handle(icdev) || secnr < 0 || secnr >= SECTORS)
        return -1;
    if (memcmp(loaded_key[secnr], card[secnr * 4 + 3], 6) != 0)
        return 1;
    auth_sector = secnr;
    return 0;
}

static int may_use(int icdev, int adr) { return ok_handle(icdev) && adr >= 0 && adr < SECTORS * 4 && adr / 4 == auth_sector; }

int dc_read(int icdev, int adr, unsigned char *data)
{
    if (!may_use(icdev, adr))
        return -1;
    memcpy(data, card[adr], 16);
    if (adr % 4 == 3)
        memset(data, 0, 6);   /* key A is never read back */
    return 0;
}

int dc_write(int icdev, int adr, const unsigned char *data)
{
    if (!may_use(icdev, adr))
        return -1;
    memcpy(card[adr], data, 16);
    return 0;
}

/* New key A, access conditions B0..B3 (C1C2C3 of each block) with byte Bk, and key B. */
int dc_changeb3(int icdev, int secnr, const unsigned char *keya, int b0, int b1, int b2, int b3, int bk,
                const unsigned char *keyb)
{
    if (!may_use(icdev, secnr * 4 + 3))
        return -1;
    int b[4] = { b0, b1, b2, b3 }, c1 = 0, c2 = 0, c3 = 0;
    for (int i = 0; i < 4; i++) {
        c1 |= ((b[i] >> 2) & 1) << i;
        c2 |= ((b[i] >> 1) & 1) << i;
        c3 |= (b[i] & 1) << i;
    }
    unsigned char *t = card[secnr * 4 + 3];
    memcpy(t, keya, 6);
    t[6] = (unsigned char)(((~c2 & 0xF) << 4) | (~c1 & 0xF));
    t[7] = (unsigned char)((c1 << 4) | (~c3 & 0xF));
    t[8] = (unsigned char)((c3 << 4) | c2);
    t[9] = (unsigned char)bk;
    memcpy(t + 10, keyb, 6);
    return 0;
}
