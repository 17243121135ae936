/*
 * Reads a disk's health report (SMART) and turns it into a Bilan for the Santé tab. Lire asks the
 * disk for its two 512-byte tables, values and thresholds, first as an ATA disk, then through an
 * ATA pass-through for disks behind a USB bridge. Interpreter decodes the tables into one
 * AttributSmart per measure, each with a state, and draws the verdict and the remarks from those
 * states.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SecteurFacile;

/// <summary>Une mesure du carnet de santé.</summary>
public sealed record AttributSmart(int Id, string Nom, int Valeur, int Pire, int Seuil, long Brut, string Etat, string Explication);

/// <summary>Ce que le carnet de santé dit du disque.</summary>
public sealed class Bilan
{
    public bool Disponible { get; set; }
    /// <summary>« Bon », « À surveiller » ou « En danger ».</summary>
    public string Verdict { get; set; } = "";
    /// <summary>Pourquoi le carnet n'a pas pu être lu.</summary>
    public string Raison { get; set; } = "";
    public int? Temperature { get; set; }
    public long? Heures { get; set; }
    public long Realloues { get; set; }
    public long EnAttente { get; set; }
    public List<string> Remarques { get; } = [];
    public List<AttributSmart> Attributs { get; } = [];
}

public static class Sante
{
    /// <summary>
    /// French name and meaning of the usual measures; the others are named by their number.
    /// </summary>
    private static readonly Dictionary<int, (string Nom, string Explication)> Mesures = new()
    {
        [1] = ("Erreurs de lecture", "Lectures que le disque a dû corriger ou refaire. Sur beaucoup de disques ce chiffre brut est énorme sans être grave : c'est la note qui compte."),
        [3] = ("Temps de démarrage", "Le temps que met le moteur à atteindre sa vitesse. Une note qui baisse montre un moteur fatigué."),
        [4] = ("Démarrages", "Combien de fois le disque s'est mis à tourner."),
        [5] = ("Secteurs remplacés", "Secteurs abîmés que le disque a déjà remplacés par des secteurs de réserve. Quelques-uns : à surveiller ; s'il y en a de plus en plus, le disque s'use."),
        [7] = ("Erreurs de positionnement", "Erreurs de la tête en allant chercher une piste. Comme pour les erreurs de lecture, c'est la note qui compte."),
        [9] = ("Heures de marche", "Le temps total pendant lequel le disque a été allumé."),
        [10] = ("Reprises du moteur", "Démarrages du moteur qu'il a fallu recommencer : signe d'un problème mécanique."),
        [12] = ("Allumages", "Combien de fois le disque a été allumé."),
        [184] = ("Erreurs de bout en bout", "Données abîmées entre la mémoire du disque et l'ordinateur : signe d'une panne de l'électronique."),
        [187] = ("Erreurs non corrigées", "Lectures que le disque n'a pas pu corriger : des données ont pu être perdues."),
        [188] = ("Délais dépassés", "Commandes qui ont mis trop de temps : souvent l'alimentation ou le câble."),
        [190] = ("Température du flux d'air", "La température de l'air autour du disque."),
        [193] = ("Parkings de la tête", "Combien de fois la tête s'est rangée. Ça use, mais les disques sont prévus pour des centaines de milliers."),
        [194] = ("Température", "La température du disque. Au-delà de 50 °C, il s'use plus vite."),
        [196] = ("Remplacements", "Combien de fois le disque a dû remplacer des secteurs."),
        [197] = ("Secteurs en attente", "Secteurs illisibles que le disque remplacera à la prochaine écriture. L'onglet Secteurs peut les faire remplacer ; sauve d'abord ce qui compte."),
        [198] = ("Secteurs irrécupérables", "Secteurs que le disque n'a pas pu relire lors de ses propres vérifications."),
        [199] = ("Erreurs de transfert", "Données abîmées dans le câble entre le disque et l'ordinateur. Change le câble SATA ou le port avant d'accuser le disque."),
    };

    /// <summary>Lit le carnet de santé du disque. Un disque qui n'en donne pas rend un bilan non disponible, avec sa raison.</summary>
    public static Bilan Lire(string chemin)
    {
        var bilan = new Bilan();
        using var h = Win.Ouvrir(chemin, Win.GENERIC_READ | Win.GENERIC_WRITE, 0);
        if (h.IsInvalid)
        {
            bilan.Raison = "Le disque n'a pas pu être ouvert : " + Win.Message(Marshal.GetLastWin32Error());
            return bilan;
        }
        byte[] valeurs = new byte[512], seuils = new byte[512];
        if ((Ata(h, 0xD0, valeurs) && Ata(h, 0xD1, seuils)) || (Passerelle(h, 0xD0, valeurs) && Passerelle(h, 0xD1, seuils)))
            Interpreter(bilan, valeurs, seuils);
        else
            bilan.Raison = "Ce disque ne donne pas son carnet de santé à Windows. C'est le cas des disques NVMe, de beaucoup de boîtiers USB, et des disques virtuels. Le test de l'onglet Secteurs dit quand même s'il se lit bien.";
        return bilan;
    }

    /// <summary>
    /// SMART READ DATA (0xD0) or READ THRESHOLDS (0xD1) through SMART_RCV_DRIVE_DATA: a 32-byte
    /// SENDCMDINPARAMS in, the 512 bytes after a 16-byte header out.
    /// </summary>
    private static unsafe bool Ata(SafeFileHandle h, byte commande, byte[] table)
    {
        var entree = new byte[32];
        var sortie = new byte[16 + 512];
        BitConverter.TryWriteBytes(entree.AsSpan(0), 512);
        entree[4] = commande; entree[5] = 1; entree[6] = 1; entree[7] = 0x4F; entree[8] = 0xC2; entree[9] = 0xA0; entree[10] = 0xB0;
        bool ok;
        fixed (byte* e = entree, s = sortie)
            ok = Win.DeviceIoControl(h, Win.SMART_RCV_DRIVE_DATA, e, entree.Length, s, sortie.Length, out _, IntPtr.Zero);
        if (ok) sortie.AsSpan(16, 512).CopyTo(table);
        return ok;
    }

    /// <summary>
    /// The same command as an ATA PASS-THROUGH (12) CDB in a SCSI_PASS_THROUGH block, for disks
    /// behind a USB bridge that speaks SAT; the sense area and the data follow the block.
    /// </summary>
    private static unsafe bool Passerelle(SafeFileHandle h, byte commande, byte[] table)
    {
        // SCSI_PASS_THROUGH: DataBufferOffset is pointer-sized, which moves the fields after it.
        bool x64 = IntPtr.Size == 8;
        int taille = x64 ? 56 : 44, sens = taille, donnees = taille + 32;
        var b = new byte[donnees + 512];
        BitConverter.TryWriteBytes(b.AsSpan(0), (ushort)taille);
        b[6] = 12; b[7] = 32; b[8] = 1;                         // CdbLength, SenseInfoLength, DATA_IN
        BitConverter.TryWriteBytes(b.AsSpan(12), 512);          // DataTransferLength
        BitConverter.TryWriteBytes(b.AsSpan(16), 10);           // TimeOutValue, en secondes
        if (x64) BitConverter.TryWriteBytes(b.AsSpan(24), (long)donnees); else BitConverter.TryWriteBytes(b.AsSpan(20), donnees);
        BitConverter.TryWriteBytes(b.AsSpan(x64 ? 32 : 24), sens);
        byte[] ata = [0xA1, 4 << 1, 0x0E, commande, 1, 1, 0x4F, 0xC2, 0xA0, 0xB0];
        ata.CopyTo(b, x64 ? 36 : 28);
        bool ok;
        fixed (byte* p = b)
            ok = Win.DeviceIoControl(h, Win.IOCTL_SCSI_PASS_THROUGH, p, b.Length, p, b.Length, out _, IntPtr.Zero);
        // ScsiStatus at offset 2 is zero when the bridge carried the command through.
        if (!ok || b[2] != 0) return false;
        b.AsSpan(donnees, 512).CopyTo(table);
        return true;
    }

    /// <summary>
    /// Decodes the two tables: 30 entries of 12 bytes from offset 2 (id, two flag bytes, value,
    /// worst, six raw bytes lowest first); the thresholds table holds the id, then the threshold.
    /// </summary>
    public static void Interpreter(Bilan bilan, byte[] valeurs, byte[] seuils)
    {
        bilan.Attributs.Clear();
        bilan.Remarques.Clear();
        for (int t = 2; t + 12 <= 362; t += 12)
        {
            int id = valeurs[t];
            if (id == 0) continue;
            int seuil = 0;
            for (int u = 2; u + 12 <= 362; u += 12) if (seuils[u] == id) { seuil = seuils[u + 1]; break; }
            long brut = 0;
            for (int k = 5; k >= 0; k--) brut = brut << 8 | valeurs[t + 5 + k];
            int valeur = valeurs[t + 3];
            string etat = seuil > 0 && valeur <= seuil ? "danger"
                : id is 5 or 187 or 196 or 197 or 198 && brut > 0 ? "alerte"
                : id == 199 && brut > 0 ? "câble" : "bon";
            var (nom, explication) = Mesures.TryGetValue(id, out var m) ? m : ($"Mesure n° {id}", "Une mesure propre au fabricant du disque.");
            bilan.Attributs.Add(new AttributSmart(id, nom, valeur, valeurs[t + 4], seuil, brut, etat, explication));
            switch (id)
            {
                case 194: bilan.Temperature = (int)(brut & 0xFF); break;
                case 190: bilan.Temperature ??= (int)(brut & 0xFF); break;
                case 9: bilan.Heures = brut & 0xFFFFFFFF; break;
                case 5: bilan.Realloues = brut; break;
                case 197: bilan.EnAttente = brut; break;
            }
        }
        var danger = bilan.Attributs.Where(a => a.Etat == "danger").ToList();
        var alerte = bilan.Attributs.Where(a => a.Etat is "alerte" or "câble").ToList();
        bilan.Verdict = danger.Count > 0 ? "En danger" : alerte.Count > 0 ? "À surveiller" : "Bon";
        foreach (var a in danger)
            bilan.Remarques.Add($"{a.Nom} : la note ({a.Valeur}) est tombée au seuil où le fabricant considère le disque en panne ({a.Seuil}). Sauve tes données sans attendre.");
        foreach (var a in alerte)
            bilan.Remarques.Add($"{a.Nom} : {Format.Nombre(a.Brut)}. {a.Explication}");
        if (bilan.Remarques.Count == 0) bilan.Remarques.Add("Aucune mesure ne montre de problème.");
        bilan.Disponible = true;
    }
}
