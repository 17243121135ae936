/*
 * Reads a disk's partition table, MBR (primary and extended partitions) or GPT, and looks for lost
 * NTFS volumes by scanning the whole disk for their boot sectors.
 */
using System.Buffers.Binary;
using System.Text;

namespace SecteurFacile;

public static class Partitions
{
    /// <summary>Les partitions de la table du disque ; aucune s'il n'y a pas de table.</summary>
    public static List<Partition> Lire(IDisque disque)
    {
        var l = new Lecteur(disque);
        var res = new List<Partition>();
        if (l.U16(510) != 0xAA55) return res;
        long s = disque.TailleSecteur;
        for (int i = 0; i < 4; i++)
            if (l.Octet(446 + i * 16 + 4) == 0xEE) return Gpt(l, s);
        for (int i = 0; i < 4; i++)
        {
            long e = 446 + i * 16;
            int type = l.Octet(e + 4);
            long debut = l.U32(e + 8) * s, longueur = l.U32(e + 12) * s;
            if (type == 0 || longueur == 0) continue;
            if (type is 0x05 or 0x0F or 0x85)
            {
                // Each extended boot record holds one logical partition, placed from itself, and
                // the next record, placed from the start of the extended partition.
                long ebr = debut;
                for (int n = 0; n < 128 && ebr > 0 && l.U16(ebr + 510) == 0xAA55; n++)
                {
                    int t = l.Octet(ebr + 446 + 4);
                    long d = ebr + l.U32(ebr + 446 + 8) * s, lg = l.U32(ebr + 446 + 12) * s;
                    if (t != 0 && lg > 0) res.Add(Nouvelle(l, res.Count + 1, TypeMbr(t), d, lg));
                    long suivant = l.U32(ebr + 462 + 8) * s;
                    ebr = suivant > 0 ? debut + suivant : 0;
                }
                continue;
            }
            res.Add(Nouvelle(l, res.Count + 1, TypeMbr(type), debut, longueur));
        }
        return res;
    }

    /// <summary>
    /// The GPT header at sector 1 gives where its entries are, how many and how long each is;
    /// an entry holds the type GUID, the first and last sectors, and a name.
    /// </summary>
    private static List<Partition> Gpt(Lecteur l, long s)
    {
        var res = new List<Partition>();
        Span<byte> sig = stackalloc byte[8];
        l.Lire(s, sig);
        if (!sig.SequenceEqual("EFI PART"u8)) return res;
        long table = (long)l.U64(s + 72) * s;
        uint nombre = Math.Min(l.U32(s + 80), 1024), taille = l.U32(s + 84);
        var e = new byte[Math.Max(128, taille)];
        for (uint i = 0; i < nombre && taille >= 128; i++)
        {
            l.Lire(table + i * taille, e);
            var type = new Guid(e.AsSpan(0, 16));
            if (type == Guid.Empty) continue;
            long debut = BinaryPrimitives.ReadInt64LittleEndian(e.AsSpan(32)) * s;
            long longueur = (BinaryPrimitives.ReadInt64LittleEndian(e.AsSpan(40)) + 1) * s - debut;
            string nom = Encoding.Unicode.GetString(e, 56, 72).TrimEnd('\0');
            string genre = type.ToString().ToUpperInvariant() switch
            {
                "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7" => "données Windows",
                "C12A7328-F81F-11D2-BA4B-00A0C93EC93B" => "démarrage EFI",
                "E3C9E316-0B5C-4DB8-817D-F92DF00215AE" => "réservée à Windows",
                "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC" => "récupération de Windows",
                "0FC63DAF-8483-4772-8E79-3D69D8477DE4" => "Linux",
                _ => "type " + type,
            };
            res.Add(Nouvelle(l, res.Count + 1, genre, debut, longueur, nom));
        }
        return res;
    }

    private static string TypeMbr(int type) => type switch
    {
        0x07 => "NTFS ou exFAT",
        0x0B or 0x0C => "FAT32",
        0x01 or 0x04 or 0x06 or 0x0E => "FAT",
        0x27 => "récupération de Windows",
        0x82 => "Linux (échange)",
        0x83 => "Linux",
        0xEF => "démarrage EFI",
        _ => $"type {type:X2}",
    };

    /// <summary>
    /// The file system found in the partition's first sector names it better than the table.
    /// </summary>
    private static Partition Nouvelle(Lecteur l, int n, string type, long debut, long longueur, string nom = "")
    {
        Span<byte> t = stackalloc byte[8];
        l.Lire(debut + 3, t);
        string fs = t.SequenceEqual("NTFS    "u8) ? "NTFS" : t.SequenceEqual("EXFAT   "u8) ? "exFAT" : "";
        return new Partition(nom != "" ? nom : "Partition " + n, fs != "" ? fs : type, debut, longueur);
    }

    /// <summary>
    /// Cherche sur tout le disque les secteurs d'amorçage NTFS des volumes perdus. Un volume trouvé
    /// va jusqu'à sa copie de secours ; ce qu'il contient n'est plus examiné.
    /// </summary>
    public static List<Partition> ChercherNtfs(IDisque disque, Action<double>? progres, CancellationToken ct)
    {
        var res = new List<Partition>();
        int s = disque.TailleSecteur;
        long fin = disque.Longueur - disque.Longueur % s;
        var tampon = new byte[4 << 20];
        for (long pos = 0; pos < fin && !ct.IsCancellationRequested;)
        {
            int n = (int)Math.Min(tampon.Length, fin - pos);
            Lecture.Tolerante(disque, pos, tampon.AsSpan(0, n), ct);
            long suite = pos + n;
            for (int o = 0; o + 512 <= n; o += s)
            {
                var b = tampon.AsSpan(o, 512);
                if (!Ntfs.AmorceValide(b)) continue;
                long debut = pos + o;
                long longueur = (BinaryPrimitives.ReadInt64LittleEndian(b[40..]) + 1) * BinaryPrimitives.ReadUInt16LittleEndian(b[11..]);
                if (longueur <= 0 || debut + longueur > disque.Longueur) continue;
                res.Add(new Partition("Partition perdue " + (res.Count + 1), "NTFS", debut, longueur));
                suite = (debut + longueur + s - 1) / s * s;
                break;
            }
            pos = suite;
            progres?.Invoke(Math.Min(1, pos / (double)fin));
        }
        return res;
    }
}
