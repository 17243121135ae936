/*
 * Enumerates the machine's physical disks and partitions and describes them for display.
 * Volumes.Lister walks the volume names, keeps removable and fixed drives that report a non-empty
 * extent, and marks the one holding the Windows directory. Disques.Lister then uses those marks to
 * flag the physical disk Windows sits on. Either record can be opened as a DisquePhysique for
 * reading, and DisqueDuDossier maps a folder back to its disk number.
 */
namespace SecteurFacile;

using System.Diagnostics;
using System.Linq;
using System.Security.Principal;

/// <summary>Un vrai disque physique de l'ordinateur, en lecture seule.</summary>
public sealed record InfoDisque(int Numero, string Chemin, string Modele, string Serie,
    string Bus, bool Amovible, long Taille, int Secteur, int SecteurPhysique, bool? Plateaux,
    bool Systeme)
{
    public string Titre => $"Disque {Numero}" + (Modele != "" ? " · " + Modele : "");

    /// <summary>
    /// Plateaux true gives HDD. When the spin state is unknown (null) and the bus is not NVMe, the
    /// kind stays vague. Otherwise removable media are keys or cards and the rest are SSDs.
    /// Example: bus USB, Plateaux false, Amovible true yields "clé ou carte".
    /// </summary>
    public string Genre => Plateaux == true ? "disque dur HDD"
        : Bus != "NVMe" && Plateaux != false ? "disque"
        : Amovible ? "clé ou carte" : "SSD";

    public string Detail =>
        Format.Taille(Taille) + " · " + Genre
        + (Bus != "" ? " · " + Bus : "")
        + (Systeme ? " · Windows est dessus" : "");
}

/// <summary>Une partition, telle que Windows la connaît : sa lettre, ses repères, son
/// nom et son système de fichiers.</summary>
public sealed record Volume(string Guid, string Lettre, int Disque, long Debut,
    long Longueur, string Nom, string Fs, bool Lisible, bool Systeme)
{
    public string Titre => (Lettre != "" ? Lettre + " " : "(sans lettre) ")
                           + (Nom != "" ? Nom : "");

    public string Detail =>
        Format.Taille(Longueur) + " · "
        + (Lisible ? Fs : "RAW : Windows n'arrive plus à le lire")
        + (Disque >= 0 ? $" · disque {Disque}" : "")
        + (Systeme ? " · Windows" : "");

    /// <summary>Le chemin par lequel ouvrir le volume (dossier monté compris).</summary>
    public string Chemin => Lettre != "" ? @"\\.\" + Lettre : Guid;
}

public static class Volumes
{
    /// <summary>Fait écrire sur le disque ce que Windows garde encore en mémoire pour ce volume.</summary>
    public static void Vider(Volume v)
    {
        using var h = Win.Ouvrir(v.Chemin, Win.GENERIC_READ | Win.GENERIC_WRITE, 0);   // sans FILE_FLAG_NO_BUFFERING
        if (!h.IsInvalid) Win.FlushFileBuffers(h);
    }

    /// <summary>
    /// Takes the first two characters of the system directory's root, so "C:\Windows\system32"
    /// gives "C:". Falls back to "C:" when no root is found.
    /// </summary>
    public static string LettreSysteme =>
        Path.GetPathRoot(Environment.SystemDirectory)?[..2] ?? "C:";

    public static List<Volume> Lister()
    {
        var res = new List<Volume>();
        foreach (string g in Win.NomsDeVolumes())
        {
            uint type = Win.TypeDeLecteur(g);
            if (type is not (2u or 3u)) continue;   // amovible ou fixe
            using var h = Win.Ouvrir(g);
            if (h.IsInvalid) continue;
            var (disque, debut, longueur) = Win.Etendue(h);
            if (longueur <= 0) continue;
            string lettre = Win.LettreDuVolume(g);
            var (nom, fs, lisible) = Win.InfosVolume(g);
            // The system flag compares letters case-insensitively, so a volume without a letter is
            // never marked.
            res.Add(new Volume(g, lettre, disque, debut, longueur, nom, fs, lisible,
                lettre.Equals(LettreSysteme, StringComparison.OrdinalIgnoreCase)));
        }
        // Letterless volumes all share the key "~", so they stay grouped, then are ordered by disk
        // number and starting offset.
        return res.OrderBy(v => v.Lettre == "" ? "~" : v.Lettre)
            .ThenBy(v => v.Disque).ThenBy(v => v.Debut).ToList();
    }
}

public static class Disques
{
    /// <summary>Dit si le programme a déjà les droits d'administrateur.</summary>
    public static bool EstAdministrateur()
    {
        if (!OperatingSystem.IsWindows()) return false;   // pas d'administrateur de Windows ailleurs
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Relance le programme avec les droits d'administrateur (la fenêtre « Voulez-vous
    /// autoriser cette application… ») et rend la main. Retourne faux si l'utilisateur refuse la
    /// demande.</summary>
    public static bool RelancerEnAdministrateur(string arguments)
    {
        try
        {
            // The runas verb needs the shell, hence UseShellExecute. The call does not wait for
            // the new process, and any exception, including a refused prompt, becomes false.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            return true;
        }
        catch { return false; }
    }

    public static List<InfoDisque> Lister()
    {
        var res = new List<InfoDisque>();
        // Disk numbers of volumes flagged as Windows. A volume whose disk is -1 matches no drive
        // number below.
        var systeme = Volumes.Lister().Where(v => v.Systeme).Select(v => v.Disque).ToHashSet();
        // Probes PhysicalDrive0 to PhysicalDrive63. Numbers that fail to open or report zero size
        // are skipped, so gaps in numbering are tolerated.
        for (int n = 0; n < 64; n++)
        {
            string chemin = $@"\\.\PhysicalDrive{n}";
            using var h = Win.Ouvrir(chemin);
            if (h.IsInvalid) continue;
            var (secteur, taille) = Win.Geometrie(h);
            if (taille <= 0) continue;
            var (modele, serie, bus, amovible) = Win.Identite(h);
            res.Add(new InfoDisque(n, chemin, modele, serie, bus, amovible,
                taille, secteur, Win.SecteurPhysique(h), Win.Plateaux(h),
                systeme.Contains(n)));
        }
        return res;
    }

    /// <summary>
    /// Carries the probed physical sector size into the opened disk. The volume overload passes -1
    /// as the number and does not set it.
    /// </summary>
    public static DisquePhysique Ouvrir(InfoDisque d) =>
        new(d.Chemin, d.Titre, d.Numero)
        {
            Physique = d.SecteurPhysique,
        };

    /// <summary>Ouvre une partition ou un volume comme si c'était un disque : le zéro est
    /// au début de la partition.</summary>
    public static DisquePhysique Ouvrir(Volume v) => new(v.Chemin, "Lecteur " + v.Titre.Trim(), -1);

    /// <summary>Le numéro du disque physique où se trouve un dossier, -1 si on ne sait pas
    /// (dossier sur le réseau, etc.).</summary>
    public static int DisqueDuDossier(string dossier)
    {
        try
        {
            string racine = Path.GetPathRoot(Path.GetFullPath(dossier)) ?? "";
            // Only drive-letter roots are handled. A UNC root such as "\\server\share" has no
            // colon at index 1 and yields -1, as does any exception.
            if (racine.Length < 2 || racine[1] != ':') return -1;
            using var h = Win.Ouvrir(@"\\.\" + racine[..2]);
            return h.IsInvalid ? -1 : Win.Etendue(h).Numero;
        }
        catch { return -1; }
    }
}
