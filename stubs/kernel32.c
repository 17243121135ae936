/*
 * Stand-in for Windows' kernel32.dll on a machine that is not Windows: it is not Windows, only
 * the functions that Secteur Facile imports, doing their work over disk image files. The folder
 * named by SECTEUR_FACILE_DISQUES holds PhysicalDriveN.img files, which stand for
 * \\.\PhysicalDriveN (512-byte sectors); without the variable there are no disks. Each primary
 * MBR partition of an image is a volume \\?\Volume{5ecfac11-0000-0000-DDDD-PPPPPPPPPPPP}\ (disk
 * D, partition P) without a letter, but for the first one of PhysicalDrive0.img: that disk stands
 * for the one Windows runs from, and its first primary partition is the volume C:, which \\.\C:
 * also opens. A PhysicalDriveN.smart file beside an image (1,024 bytes: the SMART READ DATA table,
 * then the READ THRESHOLDS table) is what that disk answers to SMART_RCV_DRIVE_DATA; without it,
 * the disk has no health report. Locking a volume takes an open-file-description lock on its range
 * of the image, per handle, and fails with access denied while another process holds an fcntl lock
 * there. Handles are the image files' own descriptors, which .NET closes itself, releasing their
 * lock; a failure leaves the Windows error code in errno, where .NET reads it here.
 * The project's build makes it into libkernel32.dll.so beside the program.
 */
#define _GNU_SOURCE                                         /* F_OFD_SETLK, F_OFD_GETLK */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef intptr_t HANDLE;
#define INVALIDE ((HANDLE)-1)

/* What a descriptor opened here stands for; dev and ino tell a reused descriptor from it. */
typedef struct { int pris; dev_t dev; ino_t ino; int disque, volume, direct; long long debut, longueur, pos; } Poignee;
static Poignee poignees[4096];

static BOOL echec(int code) { errno = code; return 0; }

static void etroit(const WCHAR *w, char *s, size_t n)
{
    size_t i = 0;
    for (; w[i] && i + 1 < n; i++) s[i] = w[i] < 128 ? (char)w[i] : '?';
    s[i] = 0;
}

static void large(const char *s, WCHAR *w, int n)
{
    int i = 0;
    for (; s[i] && i + 1 < n; i++) w[i] = (unsigned char)s[i];
    w[i] = 0;
}

static int fichier(int n, const char *extension, char *s, size_t t)
{
    const char *d = getenv("SECTEUR_FACILE_DISQUES");
    if (!d || n < 0 || n > 63) return 0;
    snprintf(s, t, "%s/PhysicalDrive%d.%s", d, n, extension);
    return 1;
}

static int image(int n, char *s, size_t t) { return fichier(n, "img", s, t); }

/* Start and length of primary partition p of disk n, from its MBR; extended and GPT entries aren't volumes. */
static int partition(int n, int p, long long *debut, long long *longueur)
{
    char c[4096];
    unsigned char m[512];
    if (p < 0 || p > 3 || !image(n, c, sizeof c)) return 0;
    int fd = open(c, O_RDONLY);
    if (fd < 0) return 0;
    int ok = pread(fd, m, 512, 0) == 512 && m[510] == 0x55 && m[511] == 0xAA;
    close(fd);
    const unsigned char *e = m + 446 + 16 * p;
    uint32_t lba = e[8] | e[9] << 8 | e[10] << 16 | (uint32_t)e[11] << 24;
    uint32_t nb = e[12] | e[13] << 8 | e[14] << 16 | (uint32_t)e[15] << 24;
    if (!ok || e[4] == 0 || e[4] == 0x05 || e[4] == 0x0F || e[4] == 0xEE || nb == 0) return 0;
    *debut = lba * 512LL;
    *longueur = nb * 512LL;
    return 1;
}

/* The partition of PhysicalDrive0.img that is C:, the volume Windows runs from; -1 if none. */
static int systeme(void)
{
    long long d, l;
    for (int p = 0; p < 4; p++)
        if (partition(0, p, &d, &l)) return p;
    return -1;
}

static int nom_volume(const WCHAR *w, int *n, int *p)
{
    char s[256];
    etroit(w, s, sizeof s);
    return sscanf(s, "\\\\?\\Volume{5ecfac11-0000-0000-%4x-%12x}", (unsigned *)n, (unsigned *)p) == 2;
}

static void ecrire_nom_volume(int n, int p, WCHAR *w, int t)
{
    char s[64];
    snprintf(s, sizeof s, "\\\\?\\Volume{5ecfac11-0000-0000-%04x-%012x}\\", n, p);
    large(s, w, t);
}

static Poignee *trouver(HANDLE h)
{
    struct stat st;
    if (h < 0 || h >= 4096 || !poignees[h].pris || fstat((int)h, &st) != 0) return NULL;
    Poignee *q = &poignees[h];
    return q->dev == st.st_dev && q->ino == st.st_ino ? q : NULL;
}

HANDLE CreateFileW(const WCHAR *nom, uint32_t acces, uint32_t partage, void *securite, uint32_t creation, uint32_t options, void *modele)
{
    char s[256], c[4096];
    int n, p, volume = 0;
    long long debut = 0, longueur = 0;
    etroit(nom, s, sizeof s);
    if (sscanf(s, "\\\\.\\PhysicalDrive%d", &n) == 1) { if (!image(n, c, sizeof c)) return echec(2), INVALIDE; }
    else if (nom_volume(nom, &n, &p) && partition(n, p, &debut, &longueur)) { image(n, c, sizeof c); volume = 1; }
    else if (strcasecmp(s, "\\\\.\\C:") == 0 && (p = systeme()) >= 0 && partition(n = 0, p, &debut, &longueur)) { image(0, c, sizeof c); volume = 1; }
    else return echec(2), INVALIDE;
    int fd = open(c, acces & 0x40000000 ? O_RDWR : O_RDONLY);
    if (fd < 0) return echec(errno == EACCES ? 5 : 2), INVALIDE;
    struct stat st;
    if (fd >= 4096 || fstat(fd, &st) != 0 || st.st_size < 512) { close(fd); return echec(2), INVALIDE; }
    Poignee q = { 1, st.st_dev, st.st_ino, n, volume, (options & 0x20000000) != 0, debut, volume ? longueur : st.st_size - st.st_size % 512, 0 };
    poignees[fd] = q;
    return fd;
}

BOOL SetFilePointerEx(HANDLE h, long long distance, long long *nouvelle, uint32_t methode)
{
    Poignee *q = trouver(h);
    if (!q) return echec(6);
    long long pos = (methode == 1 ? q->pos : methode == 2 ? q->longueur : 0) + distance;
    if (pos < 0) return echec(131);
    q->pos = pos;
    if (nouvelle) *nouvelle = pos;
    return 1;
}

/* Unbuffered transfers must be whole sectors at sector positions, as on Windows. */
static int transfert(HANDLE h, void *b, int n, int *fait, int ecrire)
{
    Poignee *q = trouver(h);
    *fait = 0;
    if (!q) return echec(6);
    if (q->direct && (n % 512 || q->pos % 512)) return echec(87);
    if (ecrire && q->pos + n > q->longueur) return echec(27);
    if (q->pos >= q->longueur) return 1;
    if (q->pos + n > q->longueur) n = (int)(q->longueur - q->pos);
    ssize_t r = ecrire ? pwrite((int)h, b, n, q->debut + q->pos) : pread((int)h, b, n, q->debut + q->pos);
    if (r < 0) return echec(errno == EBADF ? 5 : ecrire ? 29 : 30);
    q->pos += r;
    *fait = (int)r;
    return 1;
}

BOOL ReadFile(HANDLE h, void *b, int n, int *lus, void *ov) { return transfert(h, b, n, lus, 0); }
BOOL WriteFile(HANDLE h, void *b, int n, int *ecrits, void *ov) { return transfert(h, b, n, ecrits, 1); }
BOOL FlushFileBuffers(HANDLE h) { return fsync((int)h) == 0 ? 1 : echec(6); }

static void mettre32(unsigned char *b, int o, uint32_t v) { memcpy(b + o, &v, 4); }
static void mettre64(unsigned char *b, int o, long long v) { memcpy(b + o, &v, 8); }

/* An fcntl lock request of the given type over a volume's range of its image. */
static struct flock plage(Poignee *q, short type)
{
    struct flock l = { .l_type = type, .l_whence = SEEK_SET, .l_start = q->debut, .l_len = q->longueur };
    return l;
}

BOOL DeviceIoControl(HANDLE h, uint32_t code, void *entree, int tailleEntree, void *sortie, int tailleSortie, int *retour, void *ov)
{
    unsigned char b[16 + 512] = { 0 };
    int n = 0;
    *retour = 0;
    if (code == 0x900C4) return 1;                          /* FSCTL_SET_SPARSE : les fichiers le sont déjà */
    Poignee *q = trouver(h);
    if (!q) return echec(6);
    struct stat st;
    fstat((int)h, &st);
    long long taille = st.st_size - st.st_size % 512;
    switch (code)
    {
    case 0x90018:                                           /* FSCTL_LOCK_VOLUME : verrou de ce handle (OFD) */
    {                                                       /* refusé seulement pour le verrou d'un autre processus */
        struct flock l = plage(q, F_WRLCK);
        if (q->volume && fcntl((int)h, F_OFD_SETLK, &l) != 0
            && fcntl((int)h, F_OFD_GETLK, &l) == 0 && l.l_type != F_UNLCK && l.l_pid > 0) return echec(5);
        return 1;
    }
    case 0x9001C:                                           /* FSCTL_UNLOCK_VOLUME */
    {
        struct flock l = plage(q, F_UNLCK);
        if (q->volume) fcntl((int)h, F_OFD_SETLK, &l);
        return 1;
    }
    case 0x90020: case 0x70140:                             /* démontage, relecture */
        return 1;
    case 0x7C088:                                           /* SMART_RCV_DRIVE_DATA : la table demandée du fichier .smart */
    {
        char c[4096];
        unsigned char *e = entree;
        if (tailleEntree < 11 || e[10] != 0xB0 || (e[4] != 0xD0 && e[4] != 0xD1) || !fichier(q->disque, "smart", c, sizeof c)) return echec(1);
        int fd = open(c, O_RDONLY);
        if (fd < 0) return echec(1);
        int ok = pread(fd, b + 16, 512, e[4] == 0xD0 ? 0 : 512) == 512;
        close(fd);
        if (!ok) return echec(1);
        mettre32(b, 0, 512);
        n = 16 + 512;
        break;
    }
    case 0x700A0:                                           /* IOCTL_DISK_GET_DRIVE_GEOMETRY_EX */
        mettre64(b, 0, taille / (255 * 63 * 512));
        mettre32(b, 8, 12);
        mettre32(b, 12, 255);
        mettre32(b, 16, 63);
        mettre32(b, 20, 512);
        mettre64(b, 24, taille);
        n = 32;
        break;
    case 0x7405C:                                           /* IOCTL_DISK_GET_LENGTH_INFO */
        mettre64(b, 0, q->longueur);
        n = 8;
        break;
    case 0x560000:                                          /* IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS */
        if (!q->volume) return echec(1);
        mettre32(b, 0, 1);
        mettre32(b, 8, q->disque);
        mettre64(b, 16, q->debut);
        mettre64(b, 24, q->longueur);
        n = 32;
        break;
    case 0x2D1400:                                          /* IOCTL_STORAGE_QUERY_PROPERTY */
        if (tailleEntree < 4) return echec(87);
        int id;
        memcpy(&id, entree, 4);
        if (id == 0)
        {                                                   /* le nom du fichier, un numéro de série, bus virtuel */
            char modele[64];
            snprintf(modele, sizeof modele, "PhysicalDrive%d.img", q->disque);
            int m = 40 + (int)strlen(modele) + 1;
            memcpy(b + 40, modele, strlen(modele));
            n = m + sprintf((char *)b + m, "%llX", (unsigned long long)st.st_ino) + 1;
            mettre32(b, 0, 40);
            mettre32(b, 4, n);
            mettre32(b, 16, 40);
            mettre32(b, 24, m);
            mettre32(b, 28, 14);
        }
        else if (id == 6)
        {                                                   /* STORAGE_ACCESS_ALIGNMENT_DESCRIPTOR */
            mettre32(b, 0, 28);
            mettre32(b, 4, 28);
            mettre32(b, 16, 512);
            mettre32(b, 20, 512);
            n = 28;
        }
        else return echec(50);
        break;
    default:                                                /* SMART, passage SCSI et le reste : pas de ça ici */
        return echec(1);
    }
    if (tailleSortie < 8 || !sortie) return echec(122);
    if (n > tailleSortie) n = tailleSortie;
    memcpy(sortie, b, n);
    *retour = n;
    return 1;
}

/* The search handle holds every volume of every image, in disk then partition order. */
typedef struct { int i, nb, n[256], p[256]; } Recherche;

static BOOL suivant(Recherche *r, WCHAR *nom, int taille)
{
    if (r->i >= r->nb) return echec(18);
    ecrire_nom_volume(r->n[r->i], r->p[r->i], nom, taille);
    r->i++;
    return 1;
}

HANDLE FindFirstVolumeW(WCHAR *nom, int taille)
{
    Recherche *r = calloc(1, sizeof *r);
    long long d, l;
    for (int n = 0; n < 64; n++)
        for (int p = 0; p < 4; p++)
            if (partition(n, p, &d, &l)) { r->n[r->nb] = n; r->p[r->nb] = p; r->nb++; }
    if (!suivant(r, nom, taille)) { free(r); return echec(18), INVALIDE; }
    return (HANDLE)r;
}

BOOL FindNextVolumeW(HANDLE h, WCHAR *nom, int taille) { return suivant((Recherche *)h, nom, taille); }
BOOL FindVolumeClose(HANDLE h) { free((Recherche *)h); return 1; }

BOOL GetVolumePathNamesForVolumeNameW(const WCHAR *volume, WCHAR *chemins, int taille, int *retour)
{
    int n, p;
    if (!nom_volume(volume, &n, &p)) return echec(123);
    if (n == 0 && p == systeme())
    {                                                       /* C:\, puis la fin de la liste */
        if (taille < 5) return echec(234);
        large("C:\\", chemins, 4);
        chemins[4] = 0;
        *retour = 5;
        return 1;
    }
    if (taille < 2) return echec(234);
    chemins[0] = chemins[1] = 0;                            /* pas de lettre */
    *retour = 2;
    return 1;
}

uint32_t GetDriveTypeW(const WCHAR *racine)
{
    int n, p;
    long long d, l;
    return nom_volume(racine, &n, &p) && partition(n, p, &d, &l) ? 3 : 1;
}

/* "NTFS" when the partition starts with an NTFS boot sector; otherwise RAW, as Windows says. */
BOOL GetVolumeInformationW(const WCHAR *racine, WCHAR *nom, int tailleNom, uint32_t *serie, uint32_t *maxNom, uint32_t *drapeaux, WCHAR *fs, int tailleFs)
{
    int n, p;
    long long d, l;
    char c[4096];
    unsigned char s[512];
    if (!nom_volume(racine, &n, &p) || !partition(n, p, &d, &l) || !image(n, c, sizeof c)) return echec(2);
    int fd = open(c, O_RDONLY);
    if (fd < 0) return echec(2);
    int ok = pread(fd, s, 512, d) == 512 && memcmp(s + 3, "NTFS    ", 8) == 0 && s[510] == 0x55 && s[511] == 0xAA;
    close(fd);
    if (!ok) return echec(1005);
    if (nom && tailleNom > 0) nom[0] = 0;
    if (fs) large("NTFS", fs, tailleFs);
    *serie = (uint32_t)(n << 8 | p);
    *maxNom = 255;
    *drapeaux = 0;
    return 1;
}

BOOL GetDiskFreeSpaceExW(const WCHAR *racine, long long *appelant, long long *total, long long *libre)
{
    char s[4096];
    struct statvfs v;
    etroit(racine, s, sizeof s);
    if (statvfs(s, &v) != 0) return echec(3);
    *appelant = (long long)v.f_bavail * v.f_frsize;
    *total = (long long)v.f_blocks * v.f_frsize;
    *libre = (long long)v.f_bfree * v.f_frsize;
    return 1;
}

int GetOEMCP(void) { return 850; }

/* Returns the previous state; only a state with ES_CONTINUOUS stays in force. */
uint32_t SetThreadExecutionState(uint32_t etat)
{
    static uint32_t courant = 0x80000000u;
    uint32_t avant = courant;
    if (etat & 0x80000000u) courant = etat;
    return avant;
}
