/* Stands in for Windows' webauthn.dll and the FIDO security key behind it, on the stand-in key
 * bus (keybus.h). API version 4: hmac-secret, no authenticator list. A key mints credential ids it
 * can recognise again from its own secret and the relying party; hmac-secret is
 * HMAC-SHA256(device secret, credential id || salt); an assertion carries authenticator data
 * (SHA-256 of the RP id, flags, counter) and a DER ECDSA P-256 signature of a per-credential key
 * over authData || clientDataHash. Stand-in keys hold no resident credential. */
#include "keybus.h"
#include <openssl/ec.h>
#include <openssl/ecdsa.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>
#include <openssl/obj_mac.h>
#include <openssl/rand.h>
#include <openssl/sha.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define NTE_NOT_FOUND ((int)0x80090011)
#define NTE_INVALID_PARAMETER ((int)0x80090027)
#define E_CANCELLED ((int)0x800704C7) /* the dialog timed out or was dismissed: NotAllowedError */

typedef struct { uint32_t version; const uint16_t *id, *name, *icon; } rp_info;
typedef struct { uint32_t version, cb_json; const uint8_t *json; const uint16_t *hash_alg; } client_data;
typedef struct { uint32_t count; void *items; } counted;
typedef struct { uint32_t version, cb_id; const uint8_t *id; const uint16_t *type; uint32_t transports; } credential_ex;
typedef struct { uint32_t count; credential_ex **items; } credential_list;
typedef struct { uint32_t cb_first; const uint8_t *first; uint32_t cb_second; const uint8_t *second; } hmac_salt;
typedef struct { const hmac_salt *global; uint32_t count; void *list; } hmac_salt_values;

typedef struct {
    uint32_t version, timeout;
    counted credentials, extensions;
    uint32_t attachment, uv, flags;
    void *u2f_app_id, *pb_u2f_app_id, *cancellation_id;
    const credential_list *allow_list;
    uint32_t large_blob_op, cb_large_blob;
    void *pb_large_blob;
    const hmac_salt_values *hmac_salts;
    /* later fields are not read at version 4 */
} get_assertion_options;

typedef struct {
    uint32_t version, cb_auth_data;
    uint8_t *auth_data;
    uint32_t cb_signature;
    uint8_t *signature;
    uint32_t cred_version, cred_cb_id;
    uint8_t *cred_id;
    const uint16_t *cred_type;
    uint32_t cb_user_id;
    uint8_t *user_id;
    counted extensions;
    uint32_t cb_large_blob;
    uint8_t *large_blob;
    uint32_t large_blob_status;
    hmac_salt *hmac_secret;
} assertion;

typedef struct {
    uint32_t version;
    const uint16_t *format;
    uint32_t cb_auth_data;
    uint8_t *auth_data;
    uint32_t cb_attestation;
    uint8_t *attestation;
    uint32_t decode_type;
    void *decoded;
    uint32_t cb_object;
    uint8_t *object;
    uint32_t cb_credential_id;
    uint8_t *credential_id;
} credential_attestation;

static const uint16_t PublicKey[] = {'p','u','b','l','i','c','-','k','e','y',0};
static const uint16_t FormatNone[] = {'n','o','n','e',0};

int WebAuthNGetApiVersionNumber(void) { return 4; }

const uint16_t *WebAuthNGetErrorName(int hr)
{
    static uint16_t names[3][32];
    static int ready;
    if (!ready) {
        u16from(names[0], "NTE_NOT_FOUND");
        u16from(names[1], "NTE_INVALID_PARAMETER");
        u16from(names[2], "NotAllowedError");
        ready = 1;
    }
    switch (hr) {
    case NTE_NOT_FOUND: return names[0];
    case NTE_INVALID_PARAMETER: return names[1];
    case E_CANCELLED: return names[2];
    default: return NULL;
    }
}

static void rp_hash(const uint16_t *rp_id, uint8_t out[32])
{
    char rp[512];
    u16to(rp, sizeof rp, rp_id);
    SHA256((const uint8_t *)rp, strlen(rp), out);
}

/* credential id = nonce(16) || HMAC-SHA256(secret, "cred" || rpIdHash || nonce)[0..16] */
static void credential_mac(const standin_key *k, const uint8_t rp[32], const uint8_t nonce[16], uint8_t out[16])
{
    uint8_t msg[4 + 32 + 16], mac[32];
    unsigned int len = 32;
    memcpy(msg, "cred", 4);
    memcpy(msg + 4, rp, 32);
    memcpy(msg + 36, nonce, 16);
    HMAC(EVP_sha256(), k->secret, 32, msg, sizeof msg, mac, &len);
    memcpy(out, mac, 16);
}

static int recognises(const standin_key *k, const uint8_t rp[32], const uint8_t *id, uint32_t cb)
{
    uint8_t mac[16];
    if (cb != 32) return 0;
    credential_mac(k, rp, id, mac);
    return !memcmp(mac, id + 16, 16);
}

int WebAuthNAuthenticatorMakeCredential(void *hwnd, const rp_info *rp, const void *user, const void *cose,
    const client_data *cd, const void *options, credential_attestation **out)
{
    standin_key keys[KEYBUS_MAX];
    if (!rp || !rp->id || !out) return NTE_INVALID_PARAMETER;
    if (keybus_list(keys, KEYBUS_MAX) == 0) return E_CANCELLED;
    credential_attestation *a = calloc(1, sizeof *a + 32);
    uint8_t *id = (uint8_t *)(a + 1), hash[32];
    rp_hash(rp->id, hash);
    RAND_bytes(id, 16);
    credential_mac(&keys[0], hash, id, id + 16);
    a->version = 1;
    a->format = FormatNone;
    a->cb_credential_id = 32;
    a->credential_id = id;
    *out = a;
    return S_OK;
}

void WebAuthNFreeCredentialAttestation(credential_attestation *a) { free(a); }

/* DER ECDSA P-256 signature with the credential's own key (private scalar from the device secret). */
static int sign(const standin_key *k, const uint8_t *cred_id, const uint8_t *msg, size_t len, uint8_t *sig, unsigned int *sig_len)
{
    uint8_t seed[32], digest[32];
    unsigned int n = 32;
    HMAC(EVP_sha256(), k->secret, 32, cred_id, 32, seed, &n);
    SHA256(msg, len, digest);
    EC_KEY *key = EC_KEY_new_by_curve_name(NID_X9_62_prime256v1);
    BIGNUM *d = BN_bin2bn(seed, 32, NULL);
    const EC_GROUP *group = EC_KEY_get0_group(key);
    BN_CTX *ctx = BN_CTX_new();
    BN_nnmod(d, d, EC_GROUP_get0_order(group), ctx);
    EC_POINT *q = EC_POINT_new(group);
    EC_POINT_mul(group, q, d, NULL, NULL, ctx);
    BN_CTX_free(ctx);
    EC_KEY_set_private_key(key, d);
    EC_KEY_set_public_key(key, q);
    int ok = ECDSA_sign(0, digest, 32, sig, sig_len, key);
    EC_POINT_free(q);
    BN_free(d);
    EC_KEY_free(key);
    return ok;
}

int WebAuthNAuthenticatorGetAssertion(void *hwnd, const uint16_t *rp_id, const client_data *cd,
    const get_assertion_options *o, assertion **out)
{
    standin_key keys[KEYBUS_MAX];
    if (!rp_id || !cd || !o || !out) return NTE_INVALID_PARAMETER;
    int n = keybus_list(keys, KEYBUS_MAX);
    if (n == 0) return E_CANCELLED;
    if (!o->allow_list || o->allow_list->count == 0) return NTE_NOT_FOUND;
    uint8_t rp[32];
    rp_hash(rp_id, rp);
    for (int i = 0; i < n; i++) {
        for (uint32_t j = 0; j < o->allow_list->count; j++) {
            const credential_ex *c = o->allow_list->items[j];
            if (!recognises(&keys[i], rp, c->id, c->cb_id)) continue;

            assertion *a = calloc(1, sizeof *a + 37 + 32 + 80 + sizeof(hmac_salt) + 32);
            uint8_t *auth = (uint8_t *)(a + 1), *cred = auth + 37, *sig = cred + 32;
            hmac_salt *hs = (hmac_salt *)(sig + 80);
            uint8_t *secret = (uint8_t *)(hs + 1);
            memcpy(auth, rp, 32);
            auth[32] = 0x01 | (o->uv == 1 ? 0x04 : 0);
            auth[36] = 1;
            memcpy(cred, c->id, 32);
            uint8_t signed_data[37 + 32];
            memcpy(signed_data, auth, 37);
            SHA256(cd->json, cd->cb_json, signed_data + 37);
            unsigned int sig_len = 80;
            sign(&keys[i], cred, signed_data, sizeof signed_data, sig, &sig_len);
            a->version = 1;
            a->cb_auth_data = 37;
            a->auth_data = auth;
            a->cb_signature = sig_len;
            a->signature = sig;
            a->cred_version = 1;
            a->cred_cb_id = 32;
            a->cred_id = cred;
            a->cred_type = PublicKey;
            if (o->hmac_salts && o->hmac_salts->global && o->hmac_salts->global->first) {
                const hmac_salt *salt = o->hmac_salts->global;
                uint8_t msg[32 + 256];
                uint32_t salt_len = salt->cb_first > 256 ? 256 : salt->cb_first;
                unsigned int len = 32;
                memcpy(msg, cred, 32);
                memcpy(msg + 32, salt->first, salt_len);
                HMAC(EVP_sha256(), keys[i].secret, 32, msg, 32 + salt_len, secret, &len);
                hs->cb_first = 32;
                hs->first = secret;
                a->hmac_secret = hs;
            }
            *out = a;
            return S_OK;
        }
    }
    return NTE_NOT_FOUND;
}

void WebAuthNFreeAssertion(assertion *a) { free(a); }
