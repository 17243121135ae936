/*
 * Wraps kernel32 calls to open disks and volumes, send device control codes, read and write raw
 * sectors and enumerate volumes. Output buffers are parsed at fixed byte offsets. Most queries
 * report failure with neutral values such as (512, 0), 0, "", (-1, 0, 0) or -1 instead of
 * throwing; only Erreur builds an exception, from the last Win32 error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SecteurFacile;

/// <summary>Appels Windows pour les disques et les volumes.</summary>
internal static class Win
{
    public const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000;
    private const uint FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, OPEN_EXISTING = 3;
    public const uint FILE_FLAG_NO_BUFFERING = 0x20000000, FILE_FLAG_WRITE_THROUGH = 0x80000000;
    private const uint IOCTL_DISK_GET_DRIVE_GEOMETRY_EX = 0x700A0, IOCTL_DISK_GET_LENGTH_INFO = 0x7405C,
        IOCTL_STORAGE_QUERY_PROPERTY = 0x2D1400, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x560000;
    public const uint FSCTL_LOCK_VOLUME = 0x90018, FSCTL_UNLOCK_VOLUME = 0x9001C, FSCTL_DISMOUNT_VOLUME = 0x90020;
    public const uint FSCTL_SET_SPARSE = 0x900C4;
    public const uint SMART_RCV_DRIVE_DATA = 0x7C088, IOCTL_SCSI_PASS_THROUGH = 0x4D004, IOCTL_DISK_UPDATE_PROPERTIES = 0x70140;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string nom, uint acces, uint partage, IntPtr securite,
        uint creation, uint options, IntPtr modele);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern unsafe bool DeviceIoControl(SafeFileHandle h, uint code, void* entree, int tailleEntree,
        void* sortie, int tailleSortie, out int retour, IntPtr ov);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetFilePointerEx(SafeFileHandle h, long distance, out long nouvelle, uint methode);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern unsafe bool ReadFile(SafeFileHandle h, byte* tampon, int n, out int lus, IntPtr ov);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern unsafe bool WriteFile(SafeFileHandle h, byte* tampon, int n, out int ecrits, IntPtr ov);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool FlushFileBuffers(SafeFileHandle h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern unsafe IntPtr FindFirstVolumeW(char* nom, int taille);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern unsafe bool FindNextVolumeW(IntPtr h, char* nom, int taille);
    [DllImport("kernel32.dll")]
    private static extern bool FindVolumeClose(IntPtr h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern unsafe bool GetVolumePathNamesForVolumeNameW(string volume, char* chemins, int taille, out int retour);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern unsafe bool GetVolumeInformationW(string racine, char* nom, int tailleNom, out uint serie,
        out uint maxNom, out uint drapeaux, char* fs, int tailleFs);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetDriveTypeW(string racine);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceExW(string racine, out long libreAppelant, out long total, out long libre);
    [DllImport("kernel32.dll")]
    public static extern int GetOEMCP();

    /// <summary>
    /// Opens an existing device shared for reading and writing, by default with
    /// FILE_FLAG_NO_BUFFERING.
    /// </summary>
    public static SafeFileHandle Ouvrir(string chemin, uint acces = 0, uint options = FILE_FLAG_NO_BUFFERING) =>
        CreateFileW(chemin, acces, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, options, IntPtr.Zero);

    public static string Message(int err) => new Win32Exception(err).Message + $" (code {err})";
    /// <summary>
    /// Reads GetLastWin32Error, so it must be called right after the failing call, before any other
    /// native call.
    /// </summary>
    public static ErreurDisque Erreur(string quoi)
    {
        int c = Marshal.GetLastWin32Error();
        return new ErreurDisque(c, quoi + " : " + Message(c));
    }

    /// <summary>
    /// Sends a control code that takes no input or output and reports only success or failure.
    /// </summary>
    public static unsafe bool Controle(SafeFileHandle h, uint code) => DeviceIoControl(h, code, null, 0, null, 0, out _, IntPtr.Zero);

    /// <summary>
    /// Returns the int at offset 20 as the sector size and the long at offset 24 as the length, or
    /// (512, 0) if the call fails.
    /// </summary>
    public static unsafe (int Secteur, long Longueur) Geometrie(SafeFileHandle h)
    {
        var b = new byte[256];
        bool ok;
        fixed (byte* p = b) ok = DeviceIoControl(h, IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, null, 0, p, 256, out _, IntPtr.Zero);
        return ok ? (BitConverter.ToInt32(b, 20), BitConverter.ToInt64(b, 24)) : (512, 0);
    }
    /// <summary>
    /// 0 means the length could not be read.
    /// </summary>
    public static unsafe long Longueur(SafeFileHandle h)
    {
        long l = 0;
        return DeviceIoControl(h, IOCTL_DISK_GET_LENGTH_INFO, null, 0, &l, 8, out _, IntPtr.Zero) ? l : 0;
    }
    /// <summary>
    /// Sends a storage property query made of three ints (the id, then two zeros) and returns the
    /// number of bytes written, or 0 on failure.
    /// </summary>
    private static unsafe int Propriete(SafeFileHandle h, int id, byte* b, int taille)
    {
        int* q = stackalloc int[3];
        *q = id; q[1] = 0; q[2] = 0;
        return DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, q, 12, b, taille, out var retour, IntPtr.Zero) ? retour : 0;
    }
    /// <summary>Modèle, numéro de série et bus du disque, et s'il est amovible (clé, carte SD).</summary>
    public static unsafe (string Modele, string Serie, string Bus, bool Amovible) Identite(SafeFileHandle h)
    {
        // Property 0 is read into 1 KiB; the strings are located by int offsets stored inside the
        // returned data.
        var b = stackalloc byte[1024];
        int n = Propriete(h, 0, b, 1024);
        // An offset outside 1..n-1 gives ""; otherwise the ASCII text runs up to a NUL or the end
        // of the returned data, then gets trimmed.
        string Texte(int decalage)
        {
            int o = *(int*)(b + decalage);
            if (o <= 0 || o >= n) return "";
            int fin = o;
            while (fin < n && b[fin] != 0) fin++;
            return Encoding.ASCII.GetString(b + o, fin - o).Trim();
        }
        // With fewer than 32 bytes, the fields read below at offsets 28 and up would not all be
        // present.
        if (n < 32) return ("", "", "", false);
        // The model is the strings at offsets 12 and 16 joined by a space, so an empty first part
        // leaves no leading space.
        string modele = (Texte(12) + " " + Texte(16)).Trim();
        int bus = *(int*)(b + 28);
        string nomBus = bus switch { 1 => "SCSI", 3 => "ATA", 7 => "USB", 8 => "RAID", 10 => "SAS", 11 => "SATA",
            12 => "carte SD", 13 => "carte MMC", 14 => "virtuel", 15 => "virtuel", 17 => "NVMe", _ => "" };
        // The serial number comes from offset 24, and byte 10 decides Amovible.
        return (modele, Texte(24), nomBus, b[10] != 0);
    }

    /// <summary>Vrai si le disque a une tête mobile (disque à plateaux) : null si le firmware ne le dit pas.</summary>
    public static unsafe bool? Plateaux(SafeFileHandle h)
    {
        var b = stackalloc byte[16];
        // At least 9 bytes are needed for byte 8 to have been filled; otherwise the answer is
        // unknown.
        int n = Propriete(h, 7, b, 16);
        return n >= 9 ? b[8] != 0 : null;   // DEVICE_SEEK_PENALTY_DESCRIPTOR.IncursPenalty (décalage 8)
    }

    /// <summary>Secteur natif du disque, en octets (0 si le firmware ne le dit pas).</summary>
    public static unsafe int SecteurPhysique(SafeFileHandle h)
    {
        var b = stackalloc byte[32];
        int n = Propriete(h, 6, b, 32);
        // The int at offset 20 is accepted only when it is 512 or 4096; any other value counts as
        // unknown.
        int v = n >= 24 ? *(int*)(b + 20) : 0;
        return v is 512 or 4096 ? v : 0;
    }

    /// <summary>
    /// Builds a "length|model|serial" key, using the geometry length when the length query
    /// gives nothing.
    /// </summary>
    public static string Empreinte(SafeFileHandle h)
    {
        long l = Longueur(h);
        if (l <= 0) l = Geometrie(h).Longueur;
        var (modele, serie, _, _) = Identite(h);
        return $"{l}|{modele}|{serie}";
    }
    /// <summary>Numéro du disque, début et longueur d'un volume posé sur une seule étendue ; (-1, 0, 0) sinon.</summary>
    public static unsafe (int Numero, long Debut, long Longueur) Etendue(SafeFileHandle h)
    {
        var b = new byte[256];
        bool ok;
        fixed (byte* p = b) ok = DeviceIoControl(h, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, null, 0, p, 256, out _, IntPtr.Zero);
        if (!ok) return (-1, 0, 0);
        // Only a volume with exactly one extent is described: disk number at offset 8, start at
        // 16, length at 24.
        return BitConverter.ToInt32(b, 0) != 1 ? (-1, 0, 0) : (BitConverter.ToInt32(b, 8), BitConverter.ToInt64(b, 16), BitConverter.ToInt64(b, 24));
    }

    /// <summary>Noms de tous les volumes, sous la forme \\?\Volume{guid}\.</summary>
    public static unsafe List<string> NomsDeVolumes()
    {
        var liste = new List<string>();
        // The 300-char buffer is reused for every name, and new string(char*) stops at the first
        // NUL.
        var b = stackalloc char[300];
        var h = FindFirstVolumeW(b, 300);
        // -1 is the handle value returned when the search cannot start, so the list stays empty.
        if (h == new IntPtr(-1)) return liste;
        // The trailing backslash is removed, so callers add "\\" back before passing names to
        // Windows.
        do liste.Add(new string(b).TrimEnd('\\'));
        while (FindNextVolumeW(h, b, 300));
        FindVolumeClose(h);
        return liste;
    }
    /// <summary>Lettre ("E:") d'un volume, ou "" s'il n'en a pas.</summary>
    public static unsafe string LettreDuVolume(string volume)
    {
        var b = stackalloc char[1024];
        // The buffer holds a NUL-separated list, and new string only takes its first path.
        if (!GetVolumePathNamesForVolumeNameW(volume + "\\", b, 1024, out _)) return "";
        string s = new string(b);
        // Only a path like "E:\" counts as a letter, so volumes mounted on a folder give "".
        return s.Length == 3 && s[1] == ':' ? s[..2] : "";
    }
    /// <summary>Étiquette et système de fichiers d'un volume (API Unicode : pas d'étiquette en U+FFFD).</summary>
    public static unsafe (string Etiquette, string Systeme, bool Ok) InfosVolume(string volume)
    {
        // Both buffers hold 262 chars, and each result is read up to its first NUL.
        var nom = stackalloc char[262]; var fs = stackalloc char[262];
        if (!GetVolumeInformationW(volume + "\\", nom, 262, out _, out _, out _, fs, 262)) return ("", "", false);
        return (new string(nom), new string(fs), true);
    }
    public static uint TypeDeLecteur(string volume) => GetDriveTypeW(volume + "\\");
    /// <summary>
    /// Returns the space available to the caller on the root of the folder's drive, or -1 if the
    /// path is invalid or the call fails.
    /// </summary>
    public static long EspaceLibre(string dossier)
    {
        try
        {
            string racine = Path.GetPathRoot(Path.GetFullPath(dossier))!;
            return GetDiskFreeSpaceExW(racine, out long appelant, out _, out _) ? appelant : -1;
        }
        catch { return -1; }
    }
}
