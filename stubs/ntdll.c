/*
 * Stand-in for Windows' ntdll.dll on a machine that is not Windows: it is not Windows, only the two
 * functions that Secteur Facile's self-test imports, to have data compressed as NTFS compresses
 * files. RtlCompressBuffer writes LZNT1: chunks of 4096 bytes, each behind a 2-byte header (its
 * size less 3, the signature 3, and the top bit when it is compressed); in a compressed chunk a
 * flag byte comes before each group of eight items, a clear bit for a byte as it is, a set bit for
 * a 2-byte back-reference whose split between offset and length bits follows the position in the
 * chunk. A chunk that would not shrink is stored as it is. Written from the format alone. The
 * project's build makes it into libntdll.dll.so beside the program.
 */
#include <stdint.h>
#include <string.h>

#define STATUS_SUCCESS 0
#define STATUS_INVALID_PARAMETER ((int32_t)0xC000000D)
#define STATUS_BUFFER_TOO_SMALL ((int32_t)0xC0000023)
#define STATUS_UNSUPPORTED_COMPRESSION ((int32_t)0xC000025F)
#define COMPRESSION_FORMAT_LZNT1 2
#define BLOC 4096
#define TETES 4096

/* The work area: for each 3-byte key the last position of the chunk where it was seen, and for
 * each position the one before it with the same key. */
typedef struct { int16_t tete[TETES], avant[BLOC]; } Travail;

static int32_t format_valable(uint16_t format)
{
    int f = format & 0xFF;
    return f == COMPRESSION_FORMAT_LZNT1 ? STATUS_SUCCESS : f < 2 ? STATUS_INVALID_PARAMETER : STATUS_UNSUPPORTED_COMPRESSION;
}

int32_t RtlGetCompressionWorkSpaceSize(uint16_t format, uint32_t *taille, uint32_t *fragment)
{
    int32_t r = format_valable(format);
    if (r != STATUS_SUCCESS) return r;
    *taille = sizeof(Travail);
    *fragment = 0;
    return STATUS_SUCCESS;
}

static unsigned cle(const uint8_t *p) { return (p[0] << 4 ^ p[1] << 2 ^ p[2]) & (TETES - 1); }

/* Compresses one chunk of n bytes into d, after its header; returns the data's size, or 0 when it
 * would not be smaller than the chunk itself. */
static int morceau(const uint8_t *c, int n, uint8_t *d, Travail *t)
{
    memset(t->tete, 0xFF, sizeof t->tete);
    int pos = 0, o = 0;
    while (pos < n)
    {
        int drapeaux = o++;
        d[drapeaux] = 0;
        for (int b = 0; b < 8 && pos < n; b++)
        {
            /* Length bits: 12 up to 16 bytes into the chunk, one fewer each time it doubles. */
            int bits = 12;
            for (int h = pos - 1; h >= 16; h >>= 1) bits--;
            int plus_long = (1 << bits) - 1 + 3, plus_loin = 1 << (16 - bits), meilleur = 0, distance = 0;
            if (plus_long > n - pos) plus_long = n - pos;
            if (plus_long >= 3)
                for (int j = t->tete[cle(c + pos)]; j >= 0 && pos - j <= plus_loin; j = t->avant[j])
                {
                    int l = 0;
                    while (l < plus_long && c[j + l] == c[pos + l]) l++;
                    if (l > meilleur) { meilleur = l; distance = pos - j; }
                    if (l == plus_long) break;
                }
            int pas = 1;
            if (meilleur >= 3)
            {
                uint16_t jeton = (uint16_t)((distance - 1) << bits | (meilleur - 3));
                d[o++] = (uint8_t)jeton;
                d[o++] = (uint8_t)(jeton >> 8);
                d[drapeaux] |= (uint8_t)(1 << b);
                pas = meilleur;
            }
            else d[o++] = c[pos];
            for (; pas > 0; pas--, pos++)
                if (pos + 2 < n)
                {
                    unsigned k = cle(c + pos);
                    t->avant[pos] = t->tete[k];
                    t->tete[k] = (int16_t)pos;
                }
            if (o >= n) return 0;
        }
    }
    return o;
}

int32_t RtlCompressBuffer(uint16_t format, const uint8_t *source, uint32_t taille, uint8_t *dest, uint32_t tailleDest,
                          uint32_t tranche, uint32_t *final, void *travail)
{
    int32_t r = format_valable(format);
    if (r != STATUS_SUCCESS) return r;
    uint8_t d[2 + BLOC + BLOC / 8 + 8];
    uint32_t o = 0;
    for (uint32_t i = 0; i < taille; i += BLOC)
    {
        int n = taille - i < BLOC ? (int)(taille - i) : BLOC;
        int m = morceau(source + i, n, d + 2, travail);
        uint16_t tete = (uint16_t)(m ? 0xB000 | (m - 1) : 0x3000 | (n - 1));
        if (!m) memcpy(d + 2, source + i, m = n);
        if (o + 2 + m > tailleDest) return STATUS_BUFFER_TOO_SMALL;
        d[0] = (uint8_t)tete;
        d[1] = (uint8_t)(tete >> 8);
        memcpy(dest + o, d, 2 + m);
        o += 2 + m;
    }
    *final = o;
    return STATUS_SUCCESS;
}
