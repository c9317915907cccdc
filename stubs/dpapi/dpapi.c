/*
 * Stand-in for Windows DPAPI (crypt32.dll CryptProtectData / CryptUnprotectData and kernel32.dll
 * LocalFree), which WindowsDpapiVault calls and which Mono on Linux does not have. Built twice, as
 * libcrypt32.so and libkernel32.so, and placed beside ZallaLor.exe, where Mono finds them.
 *
 * A protected blob is "ZDP1", the user id, a 64-bit FNV-1a digest of the entropy, then the data
 * XORed with a keystream drawn from the user id and the entropy. Unprotect gives the data back
 * only to the same user with the same entropy. It binds, it does not hide: not real encryption.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { uint32_t cbData; uint8_t *pbData; } DATA_BLOB;

enum { HEADER = 4 + 4 + 8 };

static uint64_t fnv1a(const uint8_t *data, uint32_t len, uint64_t h)
{
    for (uint32_t i = 0; i < len; i++) { h ^= data[i]; h *= 1099511628211ULL; }
    return h;
}

static uint64_t entropy_digest(const DATA_BLOB *entropy)
{
    return entropy ? fnv1a(entropy->pbData, entropy->cbData, 14695981039346656037ULL) : 14695981039346656037ULL;
}

/* XORs data with a keystream: each 8 bytes are the FNV-1a of (seed, block number). */
static void mask(uint8_t *data, uint32_t len, uint64_t seed)
{
    for (uint32_t i = 0; i < len; i++) {
        uint64_t block = i / 8;
        uint64_t k = fnv1a((const uint8_t *)&block, sizeof block, seed);
        data[i] ^= (uint8_t)(k >> (8 * (i % 8)));
    }
}

int CryptProtectData(DATA_BLOB *in, const void *description, DATA_BLOB *entropy, void *reserved,
                     void *prompt, uint32_t flags, DATA_BLOB *out)
{
    (void)description; (void)reserved; (void)prompt; (void)flags;
    uint32_t uid = (uint32_t)getuid();
    uint64_t digest = entropy_digest(entropy);
    uint8_t *blob = malloc(HEADER + in->cbData);
    if (!blob) { errno = ENOMEM; return 0; }
    memcpy(blob, "ZDP1", 4);
    memcpy(blob + 4, &uid, 4);
    memcpy(blob + 8, &digest, 8);
    memcpy(blob + HEADER, in->pbData, in->cbData);
    mask(blob + HEADER, in->cbData, digest ^ uid);
    out->cbData = HEADER + in->cbData;
    out->pbData = blob;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void *description, DATA_BLOB *entropy, void *reserved,
                       void *prompt, uint32_t flags, DATA_BLOB *out)
{
    (void)description; (void)reserved; (void)prompt; (void)flags;
    uint32_t uid = (uint32_t)getuid(), blobUid;
    uint64_t digest = entropy_digest(entropy), blobDigest;
    if (in->cbData < HEADER || memcmp(in->pbData, "ZDP1", 4) != 0) { errno = EINVAL; return 0; }
    memcpy(&blobUid, in->pbData + 4, 4);
    memcpy(&blobDigest, in->pbData + 8, 8);
    if (blobUid != uid || blobDigest != digest) { errno = EACCES; return 0; }
    uint32_t len = in->cbData - HEADER;
    uint8_t *plain = malloc(len ? len : 1);
    if (!plain) { errno = ENOMEM; return 0; }
    memcpy(plain, in->pbData + HEADER, len);
    mask(plain, len, digest ^ uid);
    out->cbData = len;
    out->pbData = plain;
    return 1;
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
