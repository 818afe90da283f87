/* The stand-in key bus shared by the cfgmgr32 and webauthn stand-ins: a FIDO security key is a
 * file in $CYDENIX_STANDIN_DIR/keys (default ~/.cydenix-standin/keys) holding its transport (usb or
 * nfc), its product name and a random 32-byte device secret. Plugging a key in is creating its
 * file; pulling it out is deleting it (stubs/win32/standin-key does both). */
#ifndef KEYBUS_H
#define KEYBUS_H
#include <stdint.h>
#include <stddef.h>

#define KEYBUS_MAX 16

typedef struct {
    char name[128];      /* file name */
    int usb;             /* 1 = USB HID key, 0 = NFC (not a HID device) */
    char product[128];
    uint8_t secret[32];
} standin_key;

/* Present keys, sorted by file name; returns the count. */
int keybus_list(standin_key *keys, int max);
/* The keys folder (static buffer). */
const char *keybus_dir(void);

/* UTF-16 helpers for the Windows-side strings. */
size_t u16len(const uint16_t *s);
/* Writes the ASCII text as UTF-16 with its NUL; returns the count of uint16_t written. */
size_t u16from(uint16_t *dst, const char *src);
/* ASCII (lossy) copy of a UTF-16 string into dst of size n. */
void u16to(char *dst, size_t n, const uint16_t *src);

#endif
