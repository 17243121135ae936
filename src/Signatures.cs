/*
 * Finds files on a raw disk without using any file system. Analyser reads the disk in 4 MiB
 * windows and tests the start of each 512-byte sector with Candidat. Each hit goes to Mesurer,
 * which picks a per-format parser that walks the file's own structure through a shared Lecteur and
 * returns an extension and a byte length, or null and zero. Each accepted hit becomes a Fichier
 * with a per-type numbered name, and the scan then skips over its bytes. Extraire later copies a
 * Fichier's range to a stream. Progres, Trouves and OctetsIllisibles are instance fields that
 * Analyser updates as it runs.
 */
using System.Buffers.Binary;

namespace SecteurFacile;

/// <summary>Type, longueur déduite des structures du fichier, sans base de signatures externe.</summary>
public sealed class Signatures
{
    /// <summary>
    /// Human-readable summary of the formats; it is plain text and does not drive detection.
    /// </summary>
    public static readonly string TypesConnus =
        "photos (jpg, png, gif, bmp, webp, heic), vidéos (mp4, mov, avi, mkv, webm, wmv), "
        + "musique (mp3, wav, ogg, m4a, wma), documents (pdf, docx, xlsx, pptx, doc, xls, ppt, odt), archives (zip, 7z)";

    /// <summary>
    /// Box names that Mp4 accepts while walking boxes; the first box with any other name ends the
    /// walk, and that position fixes the file length.
    /// </summary>
    private static readonly HashSet<string> BoitesMp4 = new()
    {
        "ftyp", "moov", "mdat", "free", "skip", "wide", "pnot", "uuid", "meta",
        "moof", "mfra", "sidx", "styp", "pdin", "udta", "PICT", "prfl", "bloc", "emsg", "ssix", "junk",
    };

    /// <summary>
    /// Bitrates in kbit/s, indexed by the 4-bit bitrate field of an MP3 frame header. DebitsV1
    /// serves version value 3 and DebitsV2 the others; indexes 0 and 15 are rejected before lookup.
    /// </summary>
    private static readonly int[] DebitsV1 =
        [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];

    private static readonly int[] DebitsV2 =
        [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];

    /// <summary>
    /// Sample rates for version value 3, indexed by the 2-bit frequency field; Mp3 halves them for
    /// version 2 and quarters them for version 0.
    /// </summary>
    private static readonly int[] FrequencesV1 = [44100, 48000, 32000];

    /// <summary>
    /// Fraction of the disk scanned; it stays below 1 until Analyser leaves its loop.
    /// </summary>
    public double Progres;
    public long Trouves;
    /// <summary>
    /// Running total of what Lecture.Tolerante returns for each window read by Analyser.
    /// </summary>
    public long OctetsIllisibles;

    // Balaye le support une fenêtre à la fois, indépendamment du système de fichiers (retrouve
    // aussi les fichiers sans trace d'entrée : supprimés, vidés, formatés).
    public List<Fichier> Analyser(IDisque d, CancellationToken ct)
    {
        List<Fichier> resultats = [];
        // A single Lecteur is shared by every Mesurer call during the scan.
        Lecteur lecteur = new(d);
        // The 4 MiB window is a multiple of 512, so successive windows start on sector boundaries.
        byte[] tampon = new byte[4 * 1024 * 1024];
        // Only whole sectors are scanned: a length of 1,000,300 gives 1,000,300 − 364 = 999,936.
        long longueur = d.Longueur - d.Longueur % 512;
        // End of the last accepted file. Sectors before it lie inside that file and are not
        // examined again, so content embedded in a recovered file is not reported a second time.
        long sautAbsolu = 0;
        // Per-extension counters used to number the output names.
        Dictionary<string, int> nombre = [];
        for (long pos = 0; pos < longueur && !ct.IsCancellationRequested; )
        {
            int lu = (int)Math.Min(tampon.Length, longueur - pos);
            // The scan continues whatever Lecture.Tolerante returns; its result is only
            // accumulated.
            OctetsIllisibles += Lecture.Tolerante(d, pos, tampon.AsSpan(0, lu), ct);
            // lu is short only at the end of the disk, and longueur is already a multiple of 512,
            // so n normally equals lu.
            int n = lu - lu % 512;
            for (int o = 0; o + 512 <= n; o += 512)
            {
                long absolu = pos + o;
                // Only sector-aligned starts are tested, so a file that does not begin on a
                // 512-byte boundary is never found. Candidat is a cheap byte test, and Mesurer
                // runs only on its hits.
                if (absolu < sautAbsolu || !Candidat(tampon.AsSpan(o, 16)))
                    continue;
                var (ext, taille) = Mesurer(lecteur, absolu);
                // Rejects unrecognised candidates, results under 128 bytes, and lengths that run
                // past the end of the disk.
                if (ext is null || taille < 128 || absolu + taille > d.Longueur)
                    continue;
                // The first jpg gets k = 1, which gives the name "jpg 00001.jpg" in folder "Par
                // type\jpg".
                nombre.TryGetValue(ext, out int k);
                nombre[ext] = ++k;
                resultats.Add(new Fichier
                {
                    Nom = $"{ext} {k:00000}.{ext}",
                    Dossier = "Par type\\" + ext,
                    Taille = taille,
                    Debut = absolu,
                    Etat = "Retrouvé par signature",
                });
                Trouves++;
                sautAbsolu = absolu + taille;
            }
            pos += lu;
            // Capped at 0.999 so that the value 1 appears only after the loop ends, including on
            // cancellation.
            Progres = Math.Min(0.999, pos / (double)longueur);
        }
        Progres = 1;
        return resultats;
    }

    // Copie f.Debut..f.Debut+f.Taille dans le flux, secteur par secteur.
    public static long Extraire(IDisque d, Fichier f, Stream sortie, CancellationToken ct)
    {
        long illisibles = 0;
        long restant = f.Taille;
        long pos = f.Debut;
        byte[] tampon = new byte[1024 * 1024];
        while (restant > 0)
        {
            ct.ThrowIfCancellationRequested();
            // Each pass copies up to 1 MiB. The read is rounded up to whole sectors and clipped at
            // the disk end, but only voulu bytes are written. Example: Taille 1000 gives voulu
            // 1000 and lu 1024, and 1000 bytes are written.
            int voulu = (int)Math.Min(tampon.Length, restant);
            int lu = (voulu + 512 - 1) / 512 * 512;
            lu = (int)Math.Min(lu, d.Longueur - pos);
            // Reaching the disk end stops the copy early and leaves a shorter output.
            if (lu <= 0)
                break;
            // The return value sums what Lecture.Tolerante reports for each chunk.
            illisibles += Lecture.Tolerante(d, pos, tampon.AsSpan(0, lu), ct);
            sortie.Write(tampon, 0, Math.Min(voulu, lu));
            pos += lu;
            // restant drops by voulu even when fewer bytes were written, so the loop always ends.
            restant -= voulu;
        }
        return illisibles;
    }

    // Octets d'amorce caractéristiques d'un type (rejet rapide du reste des fenêtres).
    private static bool Candidat(ReadOnlySpan<byte> s) => s[0] switch
    {
        0xFF => (s[1] == 0xD8 && s[2] == 0xFF) || (s[1] & 0xE0) == 0xE0,
        0x89 => s[1] == 0x50 && s[2] == 0x4E && s[3] == 0x47,
        0x47 => s[1] == 0x49 && s[2] == 0x46 && s[3] == 0x38,
        0x42 => s[1] == 0x4D,
        0x25 => s[1] == 0x50 && s[2] == 0x44 && s[3] == 0x46,
        0x50 => s[1] == 0x4B && s[2] == 0x03 && s[3] == 0x04,
        0x52 => s[1] == 0x49 && s[2] == 0x46 && s[3] == 0x46,
        0x4F => s[1] == 0x67 && s[2] == 0x67 && s[3] == 0x53,
        0x49 => s[1] == 0x44 && s[2] == 0x33,
        0x1A => s[1] == 0x45 && s[2] == 0xDF && s[3] == 0xA3,
        0x37 => s[1] == 0x7A && s[2] == 0xBC && s[3] == 0xAF,
        0xD0 => s[1] == 0xCF && s[2] == 0x11 && s[3] == 0xE0,
        0x30 => s[1] == 0x26 && s[2] == 0xB2 && s[3] == 0x75,
        _ => s[4] == 0x66 && s[5] == 0x74 && s[6] == 0x79 && s[7] == 0x70, // mp4/heic/3gp
    };

    // Identifie le type et mesure sa longueur d'après les structures du fichier lui-même.
    private static (string? Ext, long Taille) Mesurer(Lecteur l, long p)
    {
        // Order matters. The JPEG test comes before the MP3 test because both accept a leading
        // 0xFF, and MP3 takes any other leading 0xFF. A candidate that matches no branch yields
        // (null, 0).
        try
        {
            // 16 bytes cover every test below, including the box type at offsets 4–7.
            Span<byte> t = stackalloc byte[16];
            l.Lire(p, t);
            if (t[0] == 0xFF && t[1] == 0xD8 && t[2] == 0xFF)
                return ("jpg", Jpeg(l, p));
            if (t[0] == 0x89 && t[1] == 0x50)
                return ("png", Png(l, p));
            if (t[0] == 0x47 && t[1] == 0x49)
                return ("gif", Gif(l, p));
            if (t[0] == 0x42 && t[1] == 0x4D)
                return ("bmp", Bmp(l, p));
            if (t[0] == 0x25)
                return ("pdf", Pdf(l, p));
            if (t[0] == 0x50 && t[1] == 0x4B) // archive ZIP (zip, docx, xlsx, pptx, odt, apk, jar…)
                return Zip(l, p);
            if (t[0] == 0x52 && t[1] == 0x49) // RIFF (wav, avi, webp)
                return Riff(l, p);
            if (t[0] == 0x4F && t[1] == 0x67) // Ogg (ogg, opus, ogv)
                return Ogg(l, p);
            if (t[0] == 0x1A) // matroska/webm
                return Mkv(l, p);
            if (t[0] == 0x37) // 7z
                return ("7z", SeptZ(l, p));
            if (t[0] == 0xD0) // composés OLE : doc, xls, ppt, msg
                return Ole(l, p);
            if (t[0] == 0x30) // ASF : wmv, wma
                return Asf(l, p);
            if (t[4] == 0x66 && t[5] == 0x74 && t[6] == 0x79 && t[7] == 0x70)
                return Mp4(l, p);
            if ((t[0] == 0x49 && t[1] == 0x44 && t[2] == 0x33) || t[0] == 0xFF)
                return ("mp3", Mp3(l, p));
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            // Structure incohérente : ce candidat ne se mesure pas.
        }
        return (null, 0);
    }

    // Suit les segments JPEG jusqu'à EOI (FF D9) au moins une fois fini par un scan complet.
    private static long Jpeg(Lecteur l, long debut)
    {
        // Starts after the two start bytes. Each step expects 0xFF at pos; anything else means the
        // data is not JPEG, and 0 is returned.
        long pos = debut + 2;
        bool scan = false;
        byte[] tampon = new byte[64 * 1024];
        while (pos - debut < 150L * 1024 * 1024)
        {
            if (l.Octet(pos) != 0xFF)
                return 0;
            int m = l.Octet(pos + 1);
            // Repeated 0xFF bytes are fill before a marker and are skipped one at a time.
            if (m == 0xFF)
            {
                pos++;
                continue;
            }
            if (m == 0xD9)
                return scan ? pos + 2 - debut : 0;
            // These markers have no length field.
            if (m is >= 0xD0 and <= 0xD7 or 0x01)
            {
                pos += 2;
                continue;
            }
            // Any other marker below 0xC0 is invalid here.
            if (m < 0xC0)
                return 0;
            // The length is big-endian and counts its own two bytes, so a value under 2 is
            // impossible.
            long lg = l.U16B(pos + 2);
            if (lg < 2)
                return 0;
            if (m is 0xC0 or 0xC2 or 0xC4 or 0xDB)
                scan = true; // cadre ou tables du scan (progressif compris)
            // Skips the 2 marker bytes plus the segment; for example, lg 67 moves pos by 69.
            pos += 2 + lg;
            if (m == 0xDA)
            {
                // The scan header is followed by entropy-coded data with no length. That data is
                // searched in 64 KiB reads for a 0xFF followed by a byte other than 0x00, 0xFF or
                // a restart marker, which is the next real marker.
                bool trouve = false;
                while (!trouve && pos - debut < 150L * 1024 * 1024)
                {
                    // A failed read rejects the candidate.
                    if (!l.Lire(pos, tampon))
                        return 0;
                    int i = 0;
                    for (; i < tampon.Length - 1; i++)
                        if (tampon[i] == 0xFF && tampon[i + 1] is not (0 or 0xFF) and not (>= 0xD0 and <= 0xD7))
                        {
                            trouve = true;
                            break;
                        }
                    // Without a match, pos advances by Length − 1, so the last byte is read again
                    // and a marker split across two reads is still seen. With a match, pos lands
                    // on the 0xFF.
                    pos += i;
                }
                if (!trouve)
                    return 0;
            }
        }
        // Passing 150 MiB without an end marker rejects the candidate.
        return 0;
    }

    private static long Png(Lecteur l, long debut)
    {
        // Requires the full 8-byte signature and an IHDR chunk right after it.
        byte[] sig = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];
        if (!l.Est(debut, sig) || !l.Est(debut + 12, "IHDR"u8))
            return 0;
        long pos = debut + 8;
        Span<byte> t = stackalloc byte[4];
        while (pos - debut < 500L * 1024 * 1024)
        {
            // A chunk is a 4-byte big-endian length, a 4-byte type made of ASCII letters, the data
            // and a 4-byte CRC, so the next chunk starts 12 + lg further on. For example, IHDR
            // with lg 13 moves pos from 8 to 33. The file ends just after IEND.
            long lg = l.U32B(pos);
            l.Lire(pos + 4, t);
            foreach (byte c in t)
                if (!char.IsAsciiLetter((char)c))
                    return 0;
            // A chunk over 1 GiB is treated as garbage.
            if (lg > 1 << 30)
                return 0;
            pos += 12 + lg;
            if (t.SequenceEqual("IEND"u8))
                return pos - debut;
        }
        return 0;
    }

    private static long Gif(Lecteur l, long debut)
    {
        if (!l.Est(debut, "GIF87a"u8) && !l.Est(debut, "GIF89a"u8))
            return 0;
        // Flags byte of the screen descriptor; the header plus the descriptor take 13 bytes.
        int flags = l.Octet(debut + 10);
        long pos = debut + 13;
        // A colour table holds 3 × 2^(n+1) bytes, where n is the low three bits; n = 7 gives 3 <<
        // 8 = 768.
        if ((flags & 0x80) != 0)
            pos += 3L << ((flags & 7) + 1);
        bool image = false;
        while (pos - debut < 200L * 1024 * 1024)
        {
            int b = l.Octet(pos);
            // The terminating byte ends the file, which is accepted only if an image descriptor
            // was seen.
            if (b == 0x3B)
                return image ? pos + 1 - debut : 0;
            // Extension block: skip its two lead bytes, then its sub-blocks below.
            if (b == 0x21)
                pos += 2;
            else if (b == 0x2C)
            {
                // Image descriptor: 10 bytes with its flags last. An optional local colour table,
                // sized like the global one, follows, then one byte before the data sub-blocks.
                int f = l.Octet(pos + 9);
                pos += 10;
                if ((f & 0x80) != 0)
                    pos += 3L << ((f & 7) + 1);
                pos++;
                image = true;
            }
            else
                return 0;
            int lg;
            // Each sub-block is a length byte followed by that many bytes, and a zero length ends
            // the chain. A negative value is treated as a failed read.
            do // sous-blocs de données
            {
                lg = l.Octet(pos);
                if (lg < 0)
                    return 0;
                pos += 1 + lg;
            } while (lg != 0);
        }
        return 0;
    }

    private static long Bmp(Lecteur l, long debut)
    {
        long taille = l.U32(debut + 2);
        long bits = l.U32(debut + 10);
        long dib = l.U32(debut + 14);
        // The length is the header's own size field. It is used only when the field at +6 is zero,
        // the size is between 58 bytes and 300 MiB, the pixel offset lies between 26 and the size,
        // and dib is one of the listed values.
        return l.U32(debut + 6) == 0 && taille is >= 58 and <= 300L * 1024 * 1024 && bits < taille && bits >= 26
            && dib is 12 or 40 or 52 or 56 or 108 or 124
            ? taille : 0;
    }

    // Coupe après %%EOF + fin de ligne quand la suite du secteur n'est que zéros ; sinon
    // cherche le %%EOF suivant (mises à jour incrémentales).
    private static long Pdf(Lecteur l, long debut)
    {
        if (!l.Est(debut, "%PDF-1."u8) && !l.Est(debut, "%PDF-2."u8))
            return 0;
        long pos = debut + 8;
        long fin = 0;
        byte[] tampon = new byte[512];
        while (true)
        {
            // Each search looks at most 64 MiB ahead and never past 1 GiB from the start. When
            // nothing is found, the last accepted end is returned, which is 0 if no %%EOF was ever
            // seen.
            long c = l.Chercher(pos, Math.Min(debut + (1L << 30), pos + 64L * 1024 * 1024), "%%EOF"u8);
            if (c < 0)
                return fin;
            long e = c + 5;
            // Up to two CR or LF bytes after %%EOF are counted in the file.
            for (int i = 0; i < 2; i++)
            {
                int b = l.Octet(e);
                if (b is 10 or 13)
                    e++;
            }
            fin = e - debut;
            // Bytes left before the next sector boundary; e = 1030 gives 1030 % 512 = 6, so 506
            // bytes are checked.
            int aligner = (int)((512 - e % 512) % 512);
            if (aligner == 0)
                return fin;
            l.Lire(e, tampon.AsSpan(0, aligner));
            if (tampon.AsSpan(0, aligner).IndexOfAnyExcept((byte)0) < 0)
                return fin;
            // Non-zero data after %%EOF in the same sector means more may follow. The search
            // resumes from there, and fin remains only a fallback.
            pos = e;
        }
    }

    // Parcourt les entrées locales ; "mimetype" à plat identifie odt/ods/odp/epub, le nom de
    // l'entrée identifie docx/xlsx/pptx. La fin est celle de l'enregistrement de fin du répertoire central.
    private static (string? Ext, long Taille) Zip(Lecteur l, long debut)
    {
        long pos = debut;
        string ext = "zip";
        bool premiere = true;
        Span<byte> lettres = stackalloc byte[64];
        Span<byte> petit = stackalloc byte[64];
        while (pos - debut < 8L << 30)
        {
            // Dispatches on the 4-byte record signature. Local headers, central directory headers
            // and the two 64-bit records are skipped, and the end of central directory record
            // gives the length. Anything else rejects the candidate.
            uint sig = l.U32(pos);
            if (sig == 0x04034B50)
            {
                uint flags = l.U16(pos + 6);
                long compressee = l.U32(pos + 18);
                int nomL = (int)l.U16(pos + 26);
                int extraL = (int)l.U16(pos + 28);
                // Only the first 64 bytes of the name are read, which is enough for the prefix
                // tests below.
                int nLet = Math.Min(nomL, 64);
                l.Lire(pos + 30, lettres[..nLet]);
                string nom = System.Text.Encoding.ASCII.GetString(lettres[..nLet]);
                // Only the first entry is checked for mimetype, and 64 bytes of its stored content
                // are read.
                if (premiere && nom == "mimetype")
                {
                    l.Lire(pos + 30 + nomL + extraL, petit);
                    string mime = System.Text.Encoding.ASCII.GetString(petit);
                    ext = mime.Contains("opendocument.text") ? "odt"
                        : mime.Contains("opendocument.spreadsheet") ? "ods"
                        : mime.Contains("opendocument.presentation") ? "odp"
                        : mime.Contains("epub") ? "epub"
                        : ext;
                }
                // Later entries can override the type, so a word/ entry makes docx even after an
                // OpenDocument mimetype; jar is chosen only while the type is still zip.
                if (nom.StartsWith("word/")) ext = "docx";
                else if (nom.StartsWith("xl/")) ext = "xlsx";
                else if (nom.StartsWith("ppt/")) ext = "pptx";
                else if (nom == "AndroidManifest.xml") ext = "apk";
                else if (nom.StartsWith("META-INF/MANIFEST.MF") && ext == "zip") ext = "jar";
                premiere = false;
                long donnees = pos + 30 + nomL + extraL;
                // With flag bit 3 set, or a size of 0xFFFFFFFF, the compressed size is not usable.
                // In that case the data is skipped by searching instead.
                if ((flags & 8) == 0 && compressee != 0xFFFFFFFF)
                    pos = donnees + compressee;
                else // compressée avec descripteur de donnée : on reprend au prochain en-tête
                {
                    long suiv = donnees;
                    while (true)
                    {
                        // A "PK" match counts only if a central or local header signature starts
                        // there; otherwise the search resumes two bytes further. More than 4 GiB
                        // of data rejects the archive.
                        suiv = l.Chercher(suiv, debut + (8L << 30), "PK"u8);
                        if (suiv < 0 || suiv - donnees > 4L << 30)
                            return (null, 0);
                        uint s = l.U32(suiv);
                        if (s == 0x02014B50 || s == 0x04034B50)
                            break;
                        suiv += 2;
                    }
                    pos = suiv;
                }
            }
            else if (sig == 0x02014B50)
            {
                if (premiere)
                    return (null, 0);
                // A central entry is 46 fixed bytes plus its name, extra field and comment
                // lengths. An archive whose first record is a central entry is rejected because no
                // local entry was seen.
                pos += 46 + l.U16(pos + 28) + l.U16(pos + 30) + l.U16(pos + 32);
            }
            else if (sig == 0x06064B50)
                pos += 12 + (long)l.U64(pos + 4);
            else if (sig == 0x07064B50)
                pos += 20;
            else if (sig == 0x06054B50)
                return premiere ? (null, 0) : (ext, pos + 22 + l.U16(pos + 20) - debut);
            else
                return (null, 0);
        }
        // The candidate is dropped after 8 GiB without an end record.
        return (null, 0);
    }

    // Composé OLE : la longueur couvre l'en-tête et les secteurs jusqu'au dernier utilisé,
    // trouvé en lisant la FAT entière. Le type est reconnu aux noms des flux du répertoire racine.
    private static (string? Ext, long Taille) Ole(Lecteur l, long debut)
    {
        // Checks the 8-byte signature and the 0xFFFE value at +28.
        if (!l.Est(debut, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1]) || l.U16(debut + 28) != 0xFFFE)
            return (null, 0);
        // Only shifts 9 and 12 are allowed, giving 512- or 4096-byte sectors; parBloc, the number
        // of 4-byte entries per sector, is then 128 or 1024.
        int ordreSec = (int)l.U16(debut + 30);
        if (ordreSec is not (9 or 12))
            return (null, 0);
        int taille = 1 << ordreSec;
        int parBloc = taille / 4;
        // The number of FAT sectors; zero or more than 100,000 is taken as a false hit.
        long nFat = l.U32(debut + 44);
        if (nFat == 0 || nFat > 100000)
            return (null, 0);
        // Le DIFAT se lit dans l'en-tête (109 premières d'abord, chaînées ensuite au besoin).
        List<uint> fats = new();
        for (int i = 0; i < 109 && fats.Count < nFat; i++)
            fats.Add(l.U32(debut + 76 + i * 4));
        uint difat = l.U32(debut + 68);
        // Each DIFAT sector holds parBloc − 1 FAT sector numbers, and its last slot holds the next
        // DIFAT sector. The chain stops at a value of 0xFFFFFFFA or above, once enough numbers are
        // collected, or after 10,000 sectors.
        for (int bloc = 0; fats.Count < nFat && difat < 0xFFFFFFFA && bloc < 10000; bloc++)
        {
            // Sector n sits at (n + 1) × size because the header fills the first sector-sized
            // slot; sector 3 with 512-byte sectors is at +2048.
            long o = debut + ((long)difat + 1) * taille;
            for (int i = 0; i < parBloc - 1 && fats.Count < nFat; i++)
                fats.Add(l.U32(o + i * 4));
            difat = l.U32(o + (parBloc - 1) * 4);
        }
        long dernier = -1;
        byte[] sec = new byte[taille];
        for (int f = 0; f < fats.Count; f++)
        {
            if (fats[f] >= 0xFFFFFFFA)
                continue;
            if (!l.Lire(debut + ((long)fats[f] + 1) * taille, sec))
                return (null, 0);
            // Each FAT sector is scanned from its end. The first entry not equal to 0xFFFFFFFF is
            // the highest used sector it describes, and f × parBloc + i turns it into a sector
            // number.
            for (int i = parBloc - 1; i >= 0; i--)
            {
                uint e = BinaryPrimitives.ReadUInt32LittleEndian(sec.AsSpan(i * 4));
                if (e != 0xFFFFFFFF)
                {
                    dernier = Math.Max(dernier, (long)f * parBloc + i);
                    break;
                }
            }
        }
        if (dernier < 0)
            return (null, 0);
        // The file ends after sector dernier; dernier 10 with 512-byte sectors gives (10 + 2) ×
        // 512 = 6144 bytes, header included.
        long total = (dernier + 2) * taille;
        long annuaire = debut + ((long)l.U32(debut + 48) + 1) * taille;
        // Reads up to four directory sectors, capped at 8192 bytes, as UTF-16 text to search for
        // stream names.
        byte[] bloc0 = new byte[Math.Min(4 * taille, 8192)];
        l.Lire(annuaire, bloc0);
        string flux = System.Text.Encoding.Unicode.GetString(bloc0);
        // The first match in this order wins, and anything else becomes ole.
        string ext = flux.Contains("WordDocument") ? "doc"
            : flux.Contains("Workbook") || flux.Contains("Book") ? "xls"
            : flux.Contains("PowerPoint") ? "ppt"
            : flux.Contains("__substg1.0") ? "msg"
            : "ole";
        return (ext, total);
    }

    // Boîtes MP4 : ftyp puis succession de boîtes ; la longueur est la position après la
    // dernière boîte. Il faut moov et mdat (meta et mdat pour heic/avif).
    private static (string? Ext, long Taille) Mp4(Lecteur l, long debut)
    {
        Span<byte> b = stackalloc byte[4];
        l.Lire(debut + 8, b);
        string marque = System.Text.Encoding.ASCII.GetString(b);
        // The brand at +8 only chooses the extension; acceptance depends on the boxes found.
        string ext0 = marque switch
        {
            "qt  " => "mov",
            "M4A " or "M4B " => "m4a",
            "M4V " => "m4v",
            "heic" or "heix" or "mif1" or "msf1" or "hevc" => "heic",
            "avif" => "avif",
            "crx " => "cr3",
            _ => marque.StartsWith("3g") ? "3gp" : "mp4",
        };
        // The walk starts at debut, so the ftyp box is the first one checked.
        long pos = debut;
        bool moov = false;
        bool mdat = false;
        bool meta = false;
        while (pos - debut < 256L * 1024 * 1024 * 1024)
        {
            long lg = l.U32B(pos);
            if (!l.Lire(pos + 4, b))
                break;
            string nom = System.Text.Encoding.ASCII.GetString(b);
            if (!BoitesMp4.Contains(nom))
                break;
            // A 32-bit size of 1 means a 64-bit size follows the type. A size of 0 stops the walk,
            // and that box is left out of the length.
            if (lg == 1)
                lg = (long)l.U64B(pos + 8);
            else if (lg == 0)
                break;
            // A short or overlong box ends the walk, and the length is what was walked so far. The
            // exception is an mdat that overruns the disk after moov, which rejects the file.
            if (lg < 8 || pos + lg > l.Longueur)
            {
                if (nom == "mdat" && moov)
                    return (null, 0); // mdat tronqué, inutilisable
                break;
            }
            if (nom == "moov")
                moov = true;
            else if (nom == "mdat")
                mdat = true;
            else if (nom == "meta")
                meta = true;
            pos = pos + lg;
        }
        // Example: ftyp 32, moov 5000 and mdat 1,000,000, followed by a non-box, give an mp4 of
        // 1,005,032 bytes.
        bool certain = ext0 is "heic" or "avif" ? meta && mdat : moov && mdat;
        return certain ? (ext0, pos - debut) : (null, 0);
    }

    // RIFF : wav, avi (extensible par AVIX), webp ; la longueur est dans l'en-tête.
    private static (string? Ext, long Taille) Riff(Lecteur l, long debut)
    {
        // The stored size excludes the 8-byte header, hence + 8.
        long taille = l.U32(debut + 4) + 8;
        Span<byte> forme = stackalloc byte[4];
        l.Lire(debut + 8, forme);
        string? ext = forme.SequenceEqual("WAVE"u8) ? "wav"
            : forme.SequenceEqual("AVI "u8) ? "avi"
            : forme.SequenceEqual("WEBP"u8) ? "webp"
            : null;
        // Under 44 bytes is rejected for all three forms.
        if (ext is null || taille < 44)
            return (null, 0);
        // Odd sizes are padded to even; 1001 + 8 = 1009 becomes 1010.
        taille += taille & 1;
        // For avi, each RIFF AVIX chunk that directly follows is added, with its own 8-byte
        // header.
        while (ext == "avi" && l.Est(debut + taille, "RIFF"u8) && l.Est(debut + taille + 8, "AVIX"u8))
            taille += l.U32(debut + taille + 4) + 8;
        return (ext, taille);
    }

    // Ogg : flux de pages ; le premier paquet sert à distinguer opus et ogv du vorbis.
    private static (string? Ext, long Taille) Ogg(Lecteur l, long debut)
    {
        // The first page must have version 0 and flag bit 0x02 set.
        if (l.Octet(debut + 4) != 0 || (l.Octet(debut + 5) & 0x02) == 0)
            return (null, 0);
        long pos = debut;
        int page = 0;
        string ext = "ogg";
        Span<byte> table = stackalloc byte[255];
        Span<byte> tete = stackalloc byte[8];
        while (pos - debut < 8L << 30 && l.Est(pos, "OggS"u8))
        {
            // A page is a 27-byte header, a table of up to 255 segment sizes, and a body equal to
            // their sum. For example, segments 255, 255 and 10 give a body of 520 and a page of 27
            // + 3 + 520 = 550 bytes.
            int segments = l.Octet(pos + 26);
            if (segments < 0)
                break;
            l.Lire(pos + 27, table[..segments]);
            int taille = 0;
            for (int i = 0; i < segments; i++)
                taille += table[i];
            // Only the first page's packet is inspected to choose the extension.
            if (page == 0)
            {
                l.Lire(pos + 27 + segments, tete);
                if (tete.SequenceEqual("OpusHead"u8))
                    ext = "opus";
                else if ((tete[0] == 0x80 && tete[1] == 0x74) || tete.StartsWith("fishead"u8))
                    ext = "ogv";
            }
            pos += 27 + segments + taille;
            page++;
        }
        // The stream ends at the first position without OggS, and fewer than three pages is
        // rejected.
        return page >= 3 ? (ext, pos - debut) : (null, 0);
    }

    // MP3 natif : suit les trames jusqu'à la première qui se déduit mal (taille trop petite,
    // version réservée, indice invalide, changement de version ou de fréquence) ; exige au
    // moins huit trames après un marqueur ID3v2 en tête, 150 sinon, et ajoute un marqueur
    // ID3v1 final éventuel.
    private static long Mp3(Lecteur l, long debut)
    {
        long pos = debut;
        bool id3 = false;
        if (l.Est(debut, "ID3"u8))
        {
            Span<byte> entete = stackalloc byte[10];
            l.Lire(debut, entete);
            // The size uses 7 bits per byte, so a byte with its high bit set is invalid, as is a
            // version above 4.
            if (entete[3] > 4 || (entete[6] | entete[7] | entete[8] | entete[9]) >= 128)
                return 0;
            // Size bytes 0, 0, 2, 1 give 2 << 7 | 1 = 257, so frames are sought at 10 + 257 = 267,
            // plus 10 more when flag bit 0x10 is set.
            pos += 10 + ((entete[6] << 21) | (entete[7] << 14) | (entete[8] << 7) | entete[9])
                + ((entete[5] & 0x10) != 0 ? 10 : 0);
            id3 = true;
            // Up to 4096 zero bytes after the tag are skipped.
            for (int i = 0; i < 4096 && l.Octet(pos) == 0; i++, pos++)
            {
            }
        }
        int trames = 0;
        int version = -1;
        int indice = -1;
        while (pos - debut < 1L << 30)
        {
            uint h = l.U32B(pos);
            // Every frame must start with 11 set bits.
            if ((h & 0xFFE00000) != 0xFFE00000)
                break;
            int ver = (int)(h >> 19) & 3;
            int couche = (int)(h >> 17) & 3;
            int debit = (int)(h >> 12) & 15;
            int freq = (int)(h >> 10) & 3;
            int bourrage = (int)(h >> 9) & 1;
            // Stops at version value 1, any layer value other than 1, bitrate index 0 or 15, or
            // frequency index 3.
            if (ver == 1 || couche != 1 || debit is 0 or 15 || freq == 3)
                break;
            // The first frame fixes the version and frequency, and a later change ends the stream.
            if (version < 0)
            {
                version = ver;
                indice = freq;
            }
            else if (ver != version || freq != indice)
                break;
            // Frequency index 0 gives 44100 at version 3, 22050 at version 2 and 11025 at version
            // 0.
            int frequence = FrequencesV1[freq] >> (ver == 3 ? 0 : ver == 2 ? 1 : 2);
            int kbps = ver == 3 ? DebitsV1[debit] : DebitsV2[debit];
            // Version 3 at 128 kbit/s and 44100 Hz gives 144000 × 128 / 44100 = 417 bytes, plus 1
            // when the padding bit is set.
            int taille = (ver == 3 ? 144000 : 72000) * kbps / frequence + bourrage;
            if (taille < 24)
                break;
            pos += taille;
            trames++;
        }
        int exige = id3 ? 8 : 150; // ~3,5 s : évite de prendre n'importe quoi
        if (trames < exige)
            return 0;
        if (l.Est(pos, "TAG"u8))
            pos += 128;
        return pos - debut;
    }

    // Lecture d'un entier variable EBML (identifiant ou taille, bits de tête compris).
    private static (long Valeur, int Longueur) Vint(Lecteur l, long p)
    {
        int b = l.Octet(p);
        // A zero byte, which has no length bit within 8 bits, or a negative read gives -1.
        if (b <= 0)
            return (-1, 1);
        int longueur = 1;
        // The length is the position of the first set bit. For 0x42 that is the second bit, so the
        // length is 2 and the first byte contributes 0x42 & 0x3F = 2.
        for (int m = 0x80; (b & m) == 0; m >>= 1)
            longueur++;
        long v = b & (0xFF >> longueur);
        // A value whose data bits are all set marks an unknown size and is returned as -1.
        bool inconnue = v == (0xFF >> longueur);
        for (int i = 1; i < longueur; i++)
        {
            int o = l.Octet(p + i);
            v = (v << 8) | o;
            if (o != 0xFF)
                inconnue = false;
        }
        return (inconnue ? -1 : v, longueur);
    }

    // Matroska/WebM : en-tête EBML (type de document) suivi d'un Segment de taille connue ;
    // la longueur va jusqu'à la fin du Segment.
    private static (string? Ext, long Taille) Mkv(Lecteur l, long debut)
    {
        // Reads the size after the 4-byte header ID. The header body, at most 4096 bytes, is
        // searched for the document type.
        var (lg, vl) = Vint(l, debut + 4);
        if (lg is < 0 or > 4096)
            return (null, 0);
        byte[] doc = new byte[lg];
        l.Lire(debut + 4 + vl, doc);
        string? ext = doc.AsSpan().IndexOf("webm"u8) >= 0 ? "webm"
            : doc.AsSpan().IndexOf("matroska"u8) >= 0 ? "mkv"
            : null;
        if (ext is null)
            return (null, 0);
        // The 4-byte Segment ID must follow the header directly.
        long pos = debut + 4 + vl + lg;
        if (!l.Est(pos, [0x18, 0x53, 0x80, 0x67]))
            return (null, 0);
        // Segments of unknown size (-1) or zero size are rejected. The length covers the header,
        // the Segment ID, the size field and the Segment body.
        var (seg, vs) = Vint(l, pos + 4);
        return seg > 0 ? (ext, pos + 4 + vs + seg - debut) : (null, 0);
    }

    // ASF (wmv, wma) : en-tête avec chaîne d'objets de longueur déclarée sur 64 bits ; la
    // longueur du fichier est au champ Taille du FilePropertiesObject (offset +40).
    private static (string? Ext, long Taille) Asf(Lecteur l, long debut)
    {
        byte[] asf = [0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11,
                      0xA6, 0xD9, 0x00, 0xAA, 0x00, 0x62, 0xCE, 0x6C];
        if (!l.Est(debut, asf))
            return (null, 0);
        // The header size follows the 16-byte identifier. It must be between 30 bytes and 16 MiB
        // because the whole header is read into memory.
        long taille = (long)l.U64(debut + 16);
        if (taille is < 30 or > 16L * 1024 * 1024)
            return (null, 0);
        byte[] hdr = new byte[(int)taille];
        l.Lire(debut, hdr);
        byte[] objProp = [0xA1, 0xDC, 0xAB, 0x8C, 0x47, 0xA9, 0xCF, 0x11, 0x8E, 0xE4, 0x00, 0xC0, 0x0C, 0x20, 0x53, 0x65];
        int f = hdr.AsSpan().IndexOf(objProp);
        // The object must be found with at least 48 bytes available, which covers the 8-byte field
        // at +40.
        if (f < 0 || f + 48 > hdr.Length)
            return (null, 0);
        long longueur = BinaryPrimitives.ReadInt64LittleEndian(hdr.AsSpan(f + 40));
        byte[] objVideo = [0xC0, 0xEF, 0x19, 0xBC, 0x4D, 0x5B, 0xCF, 0x11, 0xA8, 0xFD, 0x00, 0x80, 0x5F, 0x5C, 0x44, 0x2B];
        // objVideo anywhere in the header selects wmv instead of wma.
        bool video = hdr.AsSpan().IndexOf(objVideo) >= 0;
        // The declared file length must exceed the header size.
        return longueur > taille ? (video ? "wmv" : "wma", longueur) : (null, 0);
    }

    // 7-Zip : fin = en-tête + décalage + taille de l'en-tête suivant ; des bornes servent de
    // contrôle anti-faux positifs.
    private static long SeptZ(Lecteur l, long debut)
    {
        if (!l.Est(debut, [0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C]))
            return 0;
        // The offset and size of the next header follow the signature; both count from the end of
        // the 32-byte start header, hence the 32 in the sum.
        ulong offset = l.U64(debut + 12);
        ulong taille = l.U64(debut + 20);
        // Offset 1000 and size 50 give 32 + 1000 + 50 = 1082 bytes. Offsets above 1 TiB or sizes
        // above 4 GiB give 0.
        return offset <= 1ul << 40 && taille <= 1ul << 32 ? 32 + (long)offset + (long)taille : 0;
    }
}
