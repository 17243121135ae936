/*
 * Opens an NTFS volume from its boot sector, then builds the file list in one of two ways: by
 * walking the file table's own cluster runs, or, in deep mode, by probing every 512-byte step of
 * the drive for records that begin with "FILE". Both ways feed each record to the same parser. The
 * parser keeps names, parents, sizes, dates and state, and fills side dictionaries with extension
 * records, sizes found there and directory entries. Paths are built only after the whole pass,
 * because a parent directory may turn up after its children. Extraire later rereads one record,
 * adds the runs from its extension records, and writes the contents, filling holes and
 * uninitialised tails with zeros and expanding LZNT1 compression units.
 */
using System.Buffers.Binary;
using System.Text;

namespace SecteurFacile;

/// <summary>
/// Lecteur NTFS : la carte des fichiers (MFT) est relue fiche par fiche (leur taille est donnée par le
/// secteur d'amorçage), puis les octets de chaque fichier sont lus, décompressés au besoin.
/// </summary>
public sealed class Ntfs
{
    private readonly IDisque d;
    /// <summary>
    /// Filled by Traiter only for extension records that hold an unnamed $DATA attribute. Values
    /// are byte positions on the disk, each stored once, and Extraire and AjouterSuiteMft reread
    /// them.
    /// </summary>
    private readonly Dictionary<long, List<long>> extensions = new();   // numéro de fichier de base -> ses fiches suppl.
    /// <summary>
    /// Data size found in an extension record. After the scan it is applied to files whose own
    /// record left Taille at -1.
    /// </summary>
    private readonly Dictionary<long, long> tailleParBase = new();
    /// <summary>
    /// Directory records by number. CheminDossier reads them to build paths, checking seq against
    /// the sequence that a child recorded for its parent.
    /// </summary>
    private readonly Dictionary<long, (string nom, long parent, ushort seqParent, ushort seq, bool utilise)> dossiers = new();
    /// <summary>
    /// One bit per cluster, least significant bit first, loaded from record 6. It stays null when
    /// that record cannot be located or read, which turns off the overwritten check.
    /// </summary>
    private byte[]? occupation;
    public int Grappe { get; private set; }
    public int TailleFiche { get; private set; }
    public long GrappeMft { get; private set; }
    public long GrappeMiroir { get; private set; }
    public long TotalGrappes { get; private set; }
    public string Note { get; private set; } = "";

    /// <summary>
    /// Rises toward 0.99 during Analyser and is set to 1 only when the result is returned.
    /// </summary>
    public double Progres;
    /// <summary>
    /// Both are reset at the start of each Analyser. Trouves counts the file lines added;
    /// OctetsIllisibles sums the results of the tolerant reads.
    /// </summary>
    public long Trouves, OctetsIllisibles;
    /// <summary>
    /// Private, so instances come only from Ouvrir, which sets the geometry before anything uses
    /// it.
    /// </summary>
    private Ntfs(IDisque d) { this.d = d; }

    /// <summary>Le secteur d'amorçage est-il celui d'un volume ntfs cohérent ?</summary>
    public static bool AmorceValide(ReadOnlySpan<byte> s)
    {
        if (s.Length < 512 || s[510] != 0x55 || s[511] != 0xAA) return false;
        if (!s[3..11].SequenceEqual("NTFS    "u8)) return false;
        // Bytes per sector at offset 11 must be one of four powers of two, and the table's
        // starting cluster at offset 48 must be positive.
        int t = BinaryPrimitives.ReadUInt16LittleEndian(s[11..]);
        return t is 512 or 1024 or 2048 or 4096 && BinaryPrimitives.ReadInt64LittleEndian(s[48..]) > 0;
    }

    public static Ntfs? Ouvrir(IDisque d)
    {
        // The buffer is at least 512 bytes so AmorceValide can reach the signature at 510 even
        // when the drive reports smaller sectors.
        int ss = Math.Max(512, d.TailleSecteur);
        if (d.Longueur < ss * 16) return null;
        var boot = new byte[ss];
        Lecture.Tolerante(d, 0, boot);
        var n = new Ntfs(d);
        if (!AmorceValide(boot))                                   // amorce abîmée : copie en fin de disque
        {
            // The backup boot sector is read from the drive's last sector, and Note records that
            // the backup was used. It belongs to a volume starting at 0 only when its sector count
            // (offset 40) plus itself fills the drive; otherwise the volume starts further in.
            Lecture.Tolerante(d, d.Longueur - ss, boot);
            if (!AmorceValide(boot)) return null;
            if ((BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(40)) + 1) * BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11)) != d.Longueur) return null;
            n.Note = "Le secteur d'amorçage du début est abîmé : la copie de secours de la fin du lecteur a été utilisée.";
        }
        // Cluster size is the boot sector's bytes per sector times sectors per cluster, not the
        // drive's own sector size.
        int g = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11));
        // Above 128 the byte is a negative power of two: 0xF4 is 244, so 1 << 12 gives 4096
        // sectors per cluster. A zero count is rejected because it would give a zero cluster size.
        int spc = boot[13]; if (spc > 128) spc = 1 << (256 - spc);
        if (spc == 0) return null;
        n.Grappe = g * spc;
        // Offset 40 holds the volume's sector count. Dividing it by sectors per cluster and
        // capping at what the drive holds gives the bound that Morceaux checks runs against.
        long dernier = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(40));
        n.TotalGrappes = Math.Min(dernier / spc, d.Longueur / n.Grappe);

        n.GrappeMft = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(48));
        n.GrappeMiroir = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(56));
        // Signed byte: a positive value counts clusters per record, a negative one is a power of
        // two in bytes, so 0xF6 (-10) gives 1024.
        int tf = (sbyte)boot[64];
        n.TailleFiche = tf > 0 ? tf * n.Grappe : 1 << -tf;
        // Only 1, 2 or 4 KiB records and clusters up to 2 MiB are accepted, since the later loops
        // step by these sizes.
        if (n.TailleFiche is not (1024 or 2048 or 4096) || n.Grappe > 2 * 1024 * 1024) return null;
        return n;
    }

    // ----- Disposition des fiches et de leurs attributs -----

    /// <summary>Rétablit les 2 octets de fin de chaque secteur de la fiche (correction de fouille).</summary>
    private static bool Corriger(Span<byte> f)
    {
        // Offset 4 is where the update sequence array starts; offset 6 is its entry count, the
        // token plus one saved pair per 512-byte sector.
        int deb = BinaryPrimitives.ReadUInt16LittleEndian(f[4..]);
        int n = BinaryPrimitives.ReadUInt16LittleEndian(f[6..]);
        // For a 1024-byte record n is 3. The array must lie inside the record and n - 1 sectors
        // must fit, otherwise false is returned with nothing changed.
        if (n < 2 || deb < 40 || deb + n * 2 > f.Length || (n - 1) * 512 > f.Length) return false;
        ushort jeton = BinaryPrimitives.ReadUInt16LittleEndian(f[deb..]);
        bool intact = true;
        // Sector i ends at i * 512 - 2, so at 510 and 1022 for a 1024-byte record. A matching
        // token is replaced by saved entry i. A mismatch leaves that sector as read and clears
        // intact, but later sectors are still restored.
        for (int i = 1; i < n; i++)
        {
            int fin = i * 512 - 2;
            if (BinaryPrimitives.ReadUInt16LittleEndian(f[fin..]) != jeton) intact = false;
            else f.Slice(deb + i * 2, 2).CopyTo(f[fin..]);
        }
        return intact;
    }

    /// <summary>
    /// Gets the type, whether the attribute has a name (byte 9 nonzero), and the whole attribute
    /// including its header.
    /// </summary>
    private delegate void VoirAttribut(uint type, bool nomme, ReadOnlySpan<byte> a);

    /// <summary>Passe en revue les attributs d'une fiche.</summary>
    private static void Attributs(ReadOnlySpan<byte> f, VoirAttribut voir)
    {
        // Offset 20 is the first attribute and offset 24 the used length. The used length is
        // capped at the buffer so a bad value cannot lead past it.
        int off = BinaryPrimitives.ReadUInt16LittleEndian(f[20..]);
        int usé = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(f[24..]), f.Length);
        while (off + 16 <= usé)
        {
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(f[off..]);
            if (type == 0xFFFFFFFFu) break;
            int l = (int)BinaryPrimitives.ReadUInt32LittleEndian(f[(off + 4)..]);
            // A length under 16, or one reaching past the used area, stops the walk, so a damaged
            // attribute hides the ones after it.
            if (l < 16 || off + l > usé) break;
            voir(type, f[off + 9] != 0, f.Slice(off, l));
            off += l;
        }
    }

    /// <summary>La zone vivante d'un attribut résident (contenu + taille écrite dans la fiche).</summary>
    private static ReadOnlySpan<byte> Contenu(ReadOnlySpan<byte> a)
    {
        // Value length at offset 16 and value offset at 20. An empty span comes back when they
        // point outside the attribute, so callers check the length they need.
        int lc = (int)BinaryPrimitives.ReadUInt32LittleEndian(a[16..]);
        int off = BinaryPrimitives.ReadUInt16LittleEndian(a[20..]);
        return off + lc > a.Length || lc < 0 ? default : a.Slice(off, lc);
    }

    /// <summary>Liste de plages d'un attribut non résident : (vcn de départ, lcn, nb de grappes).</summary>
    private List<(long vcn, long lcn, long n)> Morceaux(ReadOnlySpan<byte> a)
    {
        var l = new List<(long, long, long)>();
        // The starting VCN at offset 16 lets an extension record's part of the run list continue
        // where the previous part ended. The list itself starts at the offset read next.
        long vcn = BinaryPrimitives.ReadInt64LittleEndian(a[16..]);
        int p = BinaryPrimitives.ReadUInt16LittleEndian(a[32..]);
        long lcn = 0;
        while (p < a.Length && a[p] != 0)
        {
            // Low nibble is the size of the length field, high nibble the size of the offset
            // field: 0x21 means a one-byte length and a two-byte offset.
            int t1 = a[p] & 0x0F, t2 = a[p] >> 4;
            p++;
            // Bad field sizes end the list, and the runs decoded so far are kept.
            if (t1 == 0 || t1 > 8 || t2 > 8 || p + t1 + t2 > a.Length) break;
            long len = 0;
            for (int i = 0; i < t1; i++) len |= (long)a[p + i] << (8 * i);
            p += t1;
            // No offset field means a sparse run: lcn -1 tells the extractors to write zeros, and
            // the running lcn is left for the next run.
            if (t2 == 0) l.Add((vcn, -1, len));                    // trou (zéro implicite)
            else
            {
                // The offset is a signed delta from the previous run: bytes 21 18 34 56 give
                // length 0x18 and delta 0x5634. If the last byte's top bit is set the value is
                // sign-extended, so a lone 0xFE moves back 2 clusters.
                long d = 0;
                for (int i = 0; i < t2; i++) d |= (long)a[p + i] << (8 * i);
                if ((a[p + t2 - 1] & 0x80) != 0 && t2 < 8) d |= -1L << (8 * t2);
                p += t2;
                lcn += d;
                // An empty, negative or out-of-volume run ends decoding, since every later delta
                // would build on it.
                if (len <= 0 || lcn < 0 || lcn + len > TotalGrappes + 1) break;   // extensions abîmées
                l.Add((vcn, lcn, len));
            }
            vcn += len;
        }
        return l;
    }

    /// <summary>Date d'un attribut du disque (format ntfs), ou rien si elle est absente ou absurde.</summary>
    private static DateTime DateNtfs(long t)
    {
        // FromFileTimeUtc counts 100-nanosecond ticks from 1601. Zero, negative and over-bound
        // values give default, and the catch covers values the conversion rejects.
        try { return t > 0 && t < 2650467743999999999L ? DateTime.FromFileTimeUtc(t).ToLocalTime() : default; }
        catch { return default; }
    }

    /// <summary>Toutes les fiches du disque, dans l'ordre des fichiers (comme un relevé normal).</summary>
    public List<Fichier> Analyser(bool profonde, CancellationToken ct)
    {
        var sortie = new List<Fichier>();
        // Record number to the index of its first line in sortie, so a second copy of the same
        // record can replace or join it.
        var vus = new Dictionary<long, int>();                     // base du fichier -> position dans sortie
        // Each call starts over, so a previous scan's extensions, directories and bitmap cannot
        // leak into this one.
        extensions.Clear(); tailleParBase.Clear(); dossiers.Clear();
        occupation = null;
        OctetsIllisibles = Trouves = 0;

        // The table's runs serve both modes: the normal pass reads only those clusters, while the
        // deep pass uses them just to find the bitmap.
        var etendues = EtenduesMft();
        if (!profonde)                                             // lecture normale : la table du disque
        {
            if (etendues is null) throw new IOException("La table des fichiers (MFT) et sa copie sont illisibles. Lance l'analyse profonde : elle cherche les fiches une par une sur tout le lecteur.");
            // Loaded before any record is parsed, because Traiter uses the bitmap to mark deleted
            // files as overwritten.
            ChargerOccupation(etendues);
            // Recomputed when AjouterSuiteMft appends runs, so the progress fraction can drop
            // between rounds.
            long total = etendues.Sum(m => m.n) * Grappe;
            long fait = 0;
            var buf = new byte[1 << 20];
            int debut = 0;
            while (true)
            {
                for (int q = debut; q < etendues.Count && !ct.IsCancellationRequested; q++)
                {
                    var (vcn, lcn, n) = etendues[q];
                    if (lcn < 0) continue;
                    long lu = lcn * Grappe, fin = lu + n * Grappe;
                    // Numbers come from each run's VCN, so holes and skipped runs do not shift
                    // them: VCN 100, 4096-byte clusters and 1024-byte records start at record 400.
                    long numero = vcn * Grappe / TailleFiche;
                    while (lu < fin && !ct.IsCancellationRequested)
                    {
                        int chunk = (int)Math.Min(buf.Length, fin - lu);
                        OctetsIllisibles += Lecture.Tolerante(d, lu, buf.AsSpan(0, chunk), ct);
                        // Only whole records are parsed, numbered in order through the chunk.
                        for (int pos = 0; pos + TailleFiche <= chunk; pos += TailleFiche, numero++)
                            Traiter(buf.AsSpan(pos, TailleFiche), lu + pos, numero, sortie, vus);
                        lu += chunk; fait += chunk;
                        Progres = Math.Min(.99, (double)fait / Math.Max(1, total));
                    }
                }
                // la table débordait sur d'autres plages de grappes (fragmentation) : on lit la suite
                debut = etendues.Count;
                // AjouterSuiteMft needs the extension records of record 0 that Traiter has just
                // collected, so it runs after each pass. Only the runs it added are read next, and
                // the loop ends when it adds none or the scan is cancelled.
                if (!AjouterSuiteMft(etendues) || ct.IsCancellationRequested) break;
                total = etendues.Sum(m => m.n) * Grappe;
            }
        }
        else                                                       // analyse profonde : signatures sur tout
        {
            // A bitmap failure is ignored here: files are still listed, only without the
            // overwritten state.
            if (etendues is not null) try { ChargerOccupation(etendues); } catch { }   // grappes occupées : pour l'état des écrasés
            byte[] buf = new byte[4 * 1024 * 1024];
            // The scan stops at the last whole 512-byte boundary.
            long fin = d.Longueur - d.Longueur % 512;
            long pos = 0;
            while (pos < fin && !ct.IsCancellationRequested)
            {
                int chunk = (int)Math.Min(buf.Length, fin - pos);
                OctetsIllisibles += Lecture.Tolerante(d, pos, buf.AsSpan(0, chunk), ct);
                for (int i = 0; i + TailleFiche <= chunk;)
                {
                    // Candidates are tried at every 512-byte step. An accepted record makes the
                    // scan jump past it; a rejected one moves on 512 bytes.
                    if (buf[i] == 'F' && buf[i + 1] == 'I' && buf[i + 2] == 'L' && buf[i + 3] == 'E')
                    {
                        // The number is read from offset 44 only when the update sequence array
                        // starts at 48 or later, leaving room for that field; otherwise the
                        // candidate is skipped.
                        long num = BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(i + 4)) >= 48 ? BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(i + 44)) : -1;
                        if (num >= 0 && Traiter(buf.AsSpan(i, TailleFiche), pos + i, num, sortie, vus)) { i += TailleFiche; continue; }
                    }
                    i += 512;
                }
                // A full chunk advances by one record less, rounded down to 512, so a record cut
                // by the chunk end is read whole next time. With 4 MiB and 1024-byte records the
                // next start is 4 MiB - 1024. A record in that overlap is parsed twice, and vus
                // merges the two copies.
                long avance = chunk == buf.Length ? chunk - TailleFiche : chunk;   // chevauchement d'une fiche
                pos += avance - avance % 512;
                Progres = Math.Min(.99, (double)pos / fin);
            }
        }

        // fichiers agrandis : les fiches supplémentaires sont rajoutées ; les dossiers : le chemin y est écrit
        var chemins = new Dictionary<long, string>();
        foreach (var f in sortie)
        {
            // Filled only now, because the extension record holding the size may come after its
            // base record in either mode.
            if (f.Taille < 0 && tailleParBase.TryGetValue(f.Numero, out long t)) f.Taille = t;
            // chemins caches each folder's path for the rest of the list.
            f.Dossier = CheminDossier(f.Parent, f.SeqParent, chemins, 0);
        }
        Progres = 1;
        return sortie;
    }

    /// <summary>Où sont écrites les unités logiques de la table des fichiers elle-même. S'il en manque
    /// une, il faut passer par l'analyse profonde, seule capable de retrouver les fiches une par une.</summary>
    private List<(long vcn, long lcn, long n)>? EtenduesMft()
    {
        // la fiche 0 d'abord, sa copie (mft mirror) si elle est illisible
        foreach (long lcn in new[] { GrappeMft, GrappeMiroir })
        {
            // The mirror is tried only when the first copy is missing, out of range or rejected.
            if (lcn <= 0 || lcn >= TotalGrappes) continue;
            byte[] f = new byte[TailleFiche];
            // The copy is rejected on any nonzero read result, a missing signature or a failed
            // fix-up.
            if (Lecture.Tolerante(d, lcn * Grappe, f) > 0 || !f.AsSpan(0, 4).SequenceEqual("FILE"u8) || !Corriger(f)) continue;
            List<(long vcn, long lcn, long n)>? m = null;
            // The first unnamed non-resident $DATA attribute gives the runs. A parse error leaves
            // m null, and the next copy is tried.
            try { Attributs(f, (type, nomme, a) => { if (type == 0x80 && !nomme && a[8] != 0 && m is null) m = Morceaux(a); }); } catch { }
            // The first run must start at GrappeMft, which also shows that a mirror copy describes
            // this table.
            if (m is null || m.Count == 0 || m[0].lcn != GrappeMft) continue;   // le fichier doit bien être le début de la table
            if (lcn == GrappeMiroir) Note = (Note + " La première fiche de la table était illisible : sa copie a servi.").Trim();
            return m;
        }
        return null;
    }

    /// <summary>Relit les fiches d'extension de la fiche 0 : les plages de grappes qu'elles ajoutent sont rajoutées.</summary>
    private bool AjouterSuiteMft(List<(long vcn, long lcn, long n)> etendues)
    {
        // Record 0's extension positions exist only after Traiter has seen them, so before the
        // first pass this returns false.
        if (!extensions.TryGetValue(0, out var s)) return false;
        bool ajout = false;
        byte[] f = new byte[TailleFiche];
        foreach (long pos in s)
        {
            if (Lecture.Tolerante(d, pos, f) > 0 || !Corriger(f)) continue;
            List<(long vcn, long lcn, long n)>? m = null;
            try { Attributs(f, (type, nomme, a) => { if (type == 0x80 && !nomme && a[8] != 0) m = Morceaux(a); }); } catch { }
            if (m is null) continue;
            // A run is new when no known run starts at the same VCN. A true result makes Analyser
            // read another round.
            foreach (var nv in m) if (!etendues.Any(e => e.vcn == nv.vcn)) { etendues.Add(nv); ajout = true; }
        }
        return ajout;
    }

    /// <summary>Où est écrite la fiche numéro <paramref name="numero"/>, à partir des plages de la table.</summary>
    private long PositionFiche(List<(long vcn, long lcn, long n)> etendues, long numero)
    {
        // Record 6 with 1024-byte records is byte 6144 of the table, so with 4096-byte clusters
        // and a run from VCN 0 it lies at lcn * 4096 + 6144. The result is -1 when no stored run
        // covers it.
        long vcn = numero * TailleFiche;
        foreach (var (v, lcn, n) in etendues)
            if (lcn >= 0 && vcn >= v * Grappe && vcn < (v + n) * Grappe) return lcn * Grappe + (vcn - v * Grappe);
        return -1;
    }

    /// <summary>La carte des grappes (fichier $Bitmap, fiche 6) : 1 = écrasée ou occupée.</summary>
    private void ChargerOccupation(List<(long vcn, long lcn, long n)> etendues)
    {
        long p = PositionFiche(etendues, 6);
        if (p < 0) return;
        // One bit per cluster, rounded up: 1,000,001 clusters need 125,001 bytes.
        long octets = (TotalGrappes + 7) / 8;
        if (octets > (1 << 30)) return;                            // disque absurde : on se passe de cette info
        using var m = new MemoryStream();
        // Extraire needs only a record position and number, so a Fichier with those two reads
        // record 6's contents.
        var f = new Fichier { Fiche = p, Numero = 6 };
        // A bitmap shorter than the cluster count is dropped rather than used in part.
        try { Extraire(f, m, CancellationToken.None); if (m.Length >= octets) occupation = m.ToArray(); }
        catch { occupation = null; }
    }

    /// <summary>
    /// Cluster 13 is bit 5 of byte 1. Clusters past the bitmap count as free.
    /// </summary>
    private bool Occupee(long grappe) => occupation is not null && grappe >> 3 < occupation.Length
        && (occupation[grappe >> 3] & (1 << (int)(grappe & 7))) != 0;

    // ----- Lecture d'une fiche -----

    /// <summary>Analyse une fiche trouvée ; renvoie true si c'était une fiche valable.</summary>
    private bool Traiter(Span<byte> f, long position, long numero, List<Fichier> fichiers, Dictionary<long, int> vus)
    {
        try
        {
            // The signature is checked before the fix-up writes into the buffer, so a non-record
            // leaves the scan buffer untouched.
            if (f[0] != 'F' || f[1] != 'I' || f[2] != 'L' || f[3] != 'E') return false;
            // A failed fix-up does not reject the record; the record is parsed and later shown as
            // damaged.
            bool intact = Corriger(f);
            // Bit 0 of the header flags marks a record in use, bit 1 a directory.
            int flags = BinaryPrimitives.ReadUInt16LittleEndian(f[22..]);
            bool utilise = (flags & 1) != 0, repertoire = (flags & 2) != 0;
            ushort seq = BinaryPrimitives.ReadUInt16LittleEndian(f[16..]);
            ulong baseRef = BinaryPrimitives.ReadUInt64LittleEndian(f[32..]);
            // A nonzero base reference marks an extension record; its low 48 bits are the base
            // record number.
            long baseNum = (long)(baseRef & 0xFFFF_FFFF_FFFF);

            string? nom = null; long parent = -1, taille = -1, dateNom = 0, dateInfo = 0;
            ushort seqParent = 0;
            int espaceNom = -1;
            bool compresse = false, chiffre = false, liste = false, donnees = false;
            int grappesOccupees = 0, grappesVues = 0;

            Attributs(f, (type, nomme, a) =>
            {
                // Byte 8 is zero for resident attributes. Dates and names are read only from
                // resident copies.
                bool residentLocal = a[8] == 0;
                switch (type)
                {
                    case 0x10 when residentLocal:                  // $STANDARD_INFORMATION : dates
                        var si = Contenu(a);
                        if (si.Length >= 16) dateInfo = BinaryPrimitives.ReadInt64LittleEndian(si[0x8..]);
                        break;
                    case 0x20:                                     // liste d'attributs : peut cacher un fichier
                        liste = true; break;
                    case 0x30 when residentLocal:                  // $FILE_NAME : le meilleur nom prime
                        var fn = Contenu(a);
                        if (fn.Length < 66) break;
                        // Offset 64 is the name length in UTF-16 characters, offset 65 its
                        // namespace.
                        int n = fn[64], ns = fn[65];
                        if (fn.Length < 66 + n * 2) break;
                        // Namespace 1 ranks 4, 3 ranks 3, 0 ranks 2, any other ranks 1. Only a
                        // strictly higher rank replaces the name, and parent and date come from
                        // that same attribute, so the three always match.
                        int rang = ns == 1 ? 4 : ns == 3 ? 3 : ns == 0 ? 2 : 1;   // win32+dos > win32 > long > dos
                        if (rang > espaceNom) { espaceNom = rang; nom = Encoding.Unicode.GetString(fn.Slice(66, n * 2)); }
                        else break;
                        // Low 48 bits are the parent's record number; the high 16 bits are the
                        // sequence the parent had, which CheminDossier uses to reject a reused
                        // folder record.
                        ulong rp = BinaryPrimitives.ReadUInt64LittleEndian(fn); parent = (long)(rp & 0xFFFF_FFFF_FFFF); seqParent = (ushort)(rp >> 48);
                        dateNom = BinaryPrimitives.ReadInt64LittleEndian(fn[0x10..]);
                        break;
                    case 0x80 when !nomme:                         // flux $DATA du fichier lui-même
                        donnees = true;
                        // Flag bit 0 marks compressed data, bit 14 encrypted data.
                        ushort fl = BinaryPrimitives.ReadUInt16LittleEndian(a[12..]);
                        if ((fl & 1) != 0) compresse = true;
                        if ((fl & 0x4000) != 0) chiffre = true;    // chiffré par efs : le système se charge du déchiffrement
                        if (residentLocal) taille = BinaryPrimitives.ReadUInt32LittleEndian(a[16..]);
                        else
                        {
                            // Only the piece starting at VCN 0 carries the real size at offset 48.
                            // Later pieces leave the size to tailleParBase.
                            if (BinaryPrimitives.ReadInt64LittleEndian(a[16..]) == 0)   // fiche primaire
                                taille = BinaryPrimitives.ReadInt64LittleEndian(a[48..]);
                            // Three clusters per run are sampled: a 10-cluster run at 1000 checks
                            // 1000, 1005 and 1009. All taken gives "Écrasé", some taken gives the
                            // partial state.
                            if (!utilise && occupation is not null)   // grappes réutilisées par un autre fichier ?
                                foreach (var (_, lcn, nb) in Morceaux(a))
                                    if (lcn >= 0) foreach (long gr in new[] { lcn, lcn + nb / 2, lcn + nb - 1 })
                                    { grappesVues++; if (Occupee(gr)) grappesOccupees++; }
                        }
                        break;
                }
            });

            // Returning true lets the deep scan skip past the record. Only extension records with
            // data are remembered, by disk position.
            if (baseRef != 0)                                      // fiche en extension : on retient sa place
            {
                if (donnees)
                {
                    if (!extensions.TryGetValue(baseNum, out var l)) extensions[baseNum] = l = new();
                    if (!l.Contains(position)) l.Add(position);
                    if (taille >= 0) tailleParBase[baseNum] = taille;
                }
                return true;
            }
            // A record with no resident name is accepted but not listed.
            if (nom is null) return true;

            if (repertoire)
            {
                // A stored in-use version is replaced only by another in-use one; a deleted one
                // gives way to any later record with that number.
                if (!dossiers.TryGetValue(numero, out var dj) || utilise || !dj.utilise)   // version en cours de vie gagne
                    dossiers[numero] = (nom, parent, seqParent, seq, utilise);
                return true;
            }
            // Names starting with '$' are hidden only below record 24; the same name higher up
            // stays listed.
            if (numero < 24 && nom.StartsWith('$')) return true;   // fichiers internes du disque, pas les vôtres
            if (!donnees && !liste) return true;                   // fiche vide : rien à récupérer

            // Checks run in order: encryption, then a damaged record, then overwritten clusters,
            // then compression. Only deleted files with sampled clusters can show as overwritten.
            var fichier = new Fichier
            {
                Nom = nom, Taille = taille, Supprime = !utilise, Fiche = position, Numero = numero,
                Parent = parent, SeqParent = seqParent,
                Date = DateNtfs(dateInfo != 0 ? dateInfo : dateNom),   // un horodatage nul ou absurde n'affiche rien
                ListeAttributs = liste, Journal = BinaryPrimitives.ReadUInt64LittleEndian(f[8..]), Seq = seq,
                Etat = chiffre ? "Chiffré (illisible sans la clé)"
                     : !intact ? "Fiche abîmée"
                     : !utilise && grappesVues > 0 && grappesOccupees > 0 ? (grappesOccupees == grappesVues ? "Écrasé" : "Écrasé en partie")
                     : compresse ? "Bon (compressé)" : "Bon"
            };
            if (vus.TryGetValue(numero, out int indice))           // deux copies d'un même fichier : la plus récente
            {
                var ancien = fichiers[indice];
                if (ancien.Nom == nom && ancien.Parent == parent)
                {
                    // The higher Journal value from offset 8 wins; a tie keeps the copy already
                    // listed.
                    if (fichier.Journal > ancien.Journal) fichiers[indice] = fichier;
                    return true;                           // même fichier : effacé puis renommé, la plus récente reste
                }
                // The same number with another name or parent is listed separately, and vus keeps
                // pointing at the first line.
                fichiers.Add(fichier);                     // numéro réutilisé : deux fichiers distincts, deux lignes
                Trouves++;
                return true;
            }
            vus[numero] = fichiers.Count;
            fichiers.Add(fichier);
            Trouves++;
            return true;
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException or ArgumentException)
        { return false; }
    }

    /// <summary>Chemin d'un dossier à partir des fiches « répertoire » déjà lues. Un dossier renommé plus tard garde son ancien nom ici.</summary>
    private string CheminDossier(long numero, ushort seqAttendue, Dictionary<long, string> chemins, int profondeur)
    {
        // Record 5 is the root, so its path is empty and top-level folders get no leading
        // separator.
        if (numero == 5) return "";                                // racine du disque
        // Unknown or negative parents go to the lost bucket, and so do chains over 60 levels,
        // which also stops loops between records.
        if (numero < 0 || profondeur > 60 || !dossiers.TryGetValue(numero, out var dir)) return "Dossiers perdus";
        // Numéro de séquence attendu : le dossier encore en cours de place le donne ; celui d'un dossier
        // effacé est celui que son père avait noté à ce moment-là, soit la valeur de la fiche recyclée ou
        // son incrément (à la suppression le séquenceur avance avant de lire, donc +1 attendu).
        if (dir.utilise ? dir.seq != seqAttendue : dir.seq != seqAttendue && dir.seq != (ushort)(seqAttendue + 1))
            return "Dossiers perdus";
        // The cache is read only after the sequence test, so a child with a stale parent sequence
        // still lands in the lost bucket.
        if (chemins.TryGetValue(numero, out string? c)) return c;
        // Climbs to the root, checking each level against the sequence its child recorded. Names
        // are joined with a backslash, as in "Docs\Notes".
        string parentChemin = CheminDossier(dir.parent, dir.seqParent, chemins, profondeur + 1);
        string r = parentChemin == "" ? dir.nom : parentChemin + "\\" + dir.nom;
        chemins[numero] = r;
        return r;
    }

    // ----- Extraction -----

    /// <summary>Recopie les octets d'un fichier ; les zones absentes (trous, illisibles) deviennent des zéros.</summary>
    public long Extraire(Fichier fichier, Stream sortie, CancellationToken ct)
    {
        byte[] f = new byte[TailleFiche];
        // Works from the record's disk position, so it also serves records found only by the deep
        // scan.
        Lecture.Tolerante(d, fichier.Fiche, f, ct);
        if (!f.AsSpan(0, 4).SequenceEqual("FILE"u8)) throw new IOException("La fiche de ce fichier n'est plus lisible.");
        // The fix-up result is ignored, so a damaged record still gives whatever runs survive.
        Corriger(f);

        byte[]? resident = null;
        var morceaux = new List<(long vcn, long lcn, long n)>();
        long taille = -1, initialise = -1;
        bool compresse = false;
        int unite = 0;
        // Keeps only the unnamed $DATA stream from the record and its extensions: a resident value
        // is copied whole, and non-resident pieces add their runs.
        void explorer(byte[] fiche) => Attributs(fiche, (type, nomme, a) =>
        {
            if (type != 0x80 || nomme) return;                     // le flux de données, pas $I30
            if (a[8] == 0) { resident = Contenu(a).ToArray(); return; }
            if ((BinaryPrimitives.ReadUInt16LittleEndian(a[12..]) & 1) != 0) compresse = true;
            // Size, initialised size and the compression unit exponent come only from the piece at
            // VCN 0.
            if (BinaryPrimitives.ReadInt64LittleEndian(a[16..]) == 0)   // fiche primaire
            {
                taille = BinaryPrimitives.ReadInt64LittleEndian(a[48..]);
                initialise = BinaryPrimitives.ReadInt64LittleEndian(a[56..]);
                unite = BinaryPrimitives.ReadUInt16LittleEndian(a[34..]);
            }
            morceaux.AddRange(Morceaux(a));
        });
        explorer(f);
        if (extensions.TryGetValue(fichier.Numero, out var ext))
        {
            byte[] e = new byte[TailleFiche];
            foreach (long pos in ext)
                if (Lecture.Tolerante(d, pos, e, ct) <= 0 && e.AsSpan(0, 4).SequenceEqual("FILE"u8)) { Corriger(e); explorer(e); }
        }
        if (resident is not null && morceaux.Count == 0)
        {
            // Resident data is written as is, and the result 0 means no unreadable bytes.
            sortie.Write(resident);
            return 0;
        }
        // Fallback order: the attribute, then the size found during the scan, then the clusters of
        // all runs.
        if (taille < 0) taille = fichier.Taille >= 0 ? fichier.Taille : morceaux.Sum(m => m.n) * Grappe;
        if (initialise < 0 || initialise > taille) initialise = taille;   // champ absent : tout a été écrit (défaut)
        // Runs from extension records can arrive in any order; sorting by VCN puts them in file
        // order.
        morceaux = morceaux.OrderBy(m => m.vcn).ToList();
        // The exponent read at offset 34 sets clusters per unit: 4 means 16. Zero means a plain
        // copy even when the compressed flag is set.
        if (!compresse || unite <= 0) return ExtraireSimple(morceaux, taille, initialise, sortie, ct);
        return ExtraireCompresse(morceaux, taille, 1 << unite, sortie, ct);
    }

    /// <summary>Fichier non compressé : les grappes dans l'ordre.</summary>
    private long ExtraireSimple(List<(long vcn, long lcn, long n)> morceaux, long taille, long initialise, Stream sortie, CancellationToken ct)
    {
        // illisibles sums the unreadable bytes reported and is returned; ecrit is the output
        // position.
        long illisibles = 0, ecrit = 0;
        var tampon = new byte[Math.Max(1 << 20, Grappe)];
        // The buffer holds whole clusters: 1 MiB with 4096-byte clusters, or a single cluster when
        // clusters are 2 MiB.
        int max = tampon.Length / Grappe * Grappe;
        foreach (var (vcn, lcn, n) in morceaux)
        {
            long depart = vcn * Grappe;
            // A gap before this run's start is written as zeros, never past the file size.
            if (depart > ecrit && ecrit < taille)      // trou avant ce morceau
            { Zeros(sortie, Math.Min(depart, taille) - ecrit); ecrit = Math.Min(depart, taille); }
            long restant = n * Grappe, lu = lcn * Grappe;
            while (restant > 0 && ecrit < taille)
            {
                ct.ThrowIfCancellationRequested();
                int chunk = (int)Math.Min(max, restant);
                // aEcrire trims the final chunk to the file size, while restant and lu still advance
                // by the whole chunk.
                int aEcrire = (int)Math.Min(chunk, taille - ecrit);
                if (lcn < 0 || ecrit >= initialise)     // trou, ou zone jamais écrite : zéros d'office
                    Array.Clear(tampon, 0, chunk);
                else
                {
                    illisibles += Lecture.Tolerante(d, lu, tampon.AsSpan(0, chunk), ct);
                    // With initialise 5000, ecrit 4096 and aEcrire 4096, the bytes from 904 on (3192
                    // of them) become zeros.
                    if (ecrit + aEcrire > initialise) Array.Clear(tampon, (int)(initialise - ecrit), (int)(ecrit + aEcrire - initialise));
                }
                sortie.Write(tampon, 0, aEcrire);
                ecrit += aEcrire; restant -= chunk; lu += chunk;
            }
        }
        // Pads when the runs fall short, so the output always has exactly taille bytes.
        if (ecrit < taille) Zeros(sortie, taille - ecrit);
        return illisibles;
    }

    /// <summary>Fichier compressé NTFS : les grappes sont regroupées en blocs compressés (LZNT1 pur).</summary>
    private long ExtraireCompresse(List<(long vcn, long lcn, long n)> morceaux, long taille, int grappesParUnite, Stream sortie, CancellationToken ct)
    {
        long illisibles = 0, ecrit = 0;
        // One compression unit in bytes: 16 clusters of 4096 bytes give 64 KiB.
        int unite = grappesParUnite * Grappe;
        byte[] lu = new byte[unite], sortiebloc = new byte[unite];
        int q = 0; long off = 0;            // position dans la suite des grappes (q : morceau, off : grappe dans le morceau)
        while (ecrit < taille)
        {
            ct.ThrowIfCancellationRequested();
            int lues = 0;
            // Walks the runs by position, not by VCN, packing the unit's stored clusters at the
            // front of lu.
            for (int k = 0; k < grappesParUnite; k++)
            {
                while (q < morceaux.Count && off >= morceaux[q].n) { q++; off = 0; }
                if (q >= morceaux.Count) break;
                long lcn = morceaux[q].lcn;
                if (lcn >= 0) { illisibles += Lecture.Tolerante(d, (lcn + off) * Grappe, lu.AsSpan(lues * Grappe, Grappe), ct); lues++; }
                off++;
            }
            int aEcrire = (int)Math.Min(unite, taille - ecrit);
            // The number of stored clusters decides the case: none is a hole, all is raw data,
            // fewer is compressed data. With 16 per unit, 9 stored clusters followed by 7 sparse
            // ones are decompressed.
            if (lues == 0) Array.Clear(sortiebloc);                // bloc creux : tout à zéro
            else if (lues == grappesParUnite) lu.CopyTo(sortiebloc, 0);   // bloc non compressé
            else
            {
                Array.Clear(sortiebloc);
                // A damaged unit stays zero, and its length is added to the unreadable count.
                try { Lznt1(lu.AsSpan(0, lues * Grappe), sortiebloc); }
                catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException) { illisibles += aEcrire; }   // bloc abîmé : zéros
            }
            sortie.Write(sortiebloc, 0, aEcrire);
            ecrit += aEcrire;
        }
        return illisibles;
    }

    /// <summary>Décompression LZNT1 (format des fichiers compressés NTFS). Tolérante : s'arrête net sur des octets abîmés.</summary>
    public static int Lznt1(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        // i reads the source and o writes the output; each chunk expands to at most 4096 bytes
        // from deb.
        int i = 0, o = 0;
        while (i + 2 <= src.Length && o < dst.Length)
        {
            int soustete = src[i] | src[i + 1] << 8;
            if (soustete == 0) break;                              // fin du bloc compressé
            i += 2;
            // The low 12 bits hold the data size minus one and bit 15 marks compression: 0xB123 is
            // a compressed chunk of 0x124 bytes.
            int taille = (soustete & 0x0FFF) + 1;
            if (i + taille > src.Length) break;
            int deb = o;
            if ((soustete & 0x8000) == 0) { int n = Math.Min(taille, dst.Length - o); src.Slice(i, n).CopyTo(dst[o..]); o += n; i += taille; continue; }
            int fin = i + taille;
            while (i < fin && o < dst.Length)
            {
                // Each flag byte covers eight items, lowest bit first: a clear bit is a literal
                // byte, a set bit a two-byte back reference.
                int gabarit = src[i++];
                for (int b = 0; b < 8 && i < fin && o < dst.Length; b++)
                {
                    if ((gabarit & (1 << b)) == 0) { dst[o++] = src[i++]; continue; }
                    if (i + 2 > fin) { i = fin; break; }
                    int jeton = src[i] | src[i + 1] << 8;
                    i += 2;
                    // le couple « distance + longueur » tient sur 16 bits, le découpage dépend de la position
                    int mLen = 0x0FFF, bits = 12;
                    // Offset bits grow with the position in the chunk. At 100 bytes in, h runs 99,
                    // 49, 24, 12, which is three shifts, giving mask 0x1FF and shift 9. Within the
                    // first 16 bytes the mask is 0x0FFF and the shift 12.
                    for (int h = o - deb - 1; h >= 16; h >>= 1) { mLen >>= 1; bits--; }
                    int longueur = (jeton & mLen) + 3, dist = (jeton >> bits) + 1;
                    // A reference before the chunk start throws, and ExtraireCompresse catches it.
                    if (dist > o - deb) throw new ArgumentException("LZNT1 abîmé");
                    // Copying byte by byte lets a reference overlap its own output: distance 1
                    // with length 5 repeats the last byte five times.
                    for (int t = 0; t < longueur && o < dst.Length; t++, o++) dst[o] = dst[o - dist];
                }
            }
            i = fin;
            int finBloc = deb + 0x1000;
            // A chunk ending short of 4096 bytes with more input after it moves o to the next
            // chunk boundary; the skipped bytes keep the zeros the caller cleared.
            if (o < finBloc && i + 2 <= src.Length) o = Math.Min(finBloc, dst.Length);
        }
        // Returns the output position reached.
        return o;
    }

    /// <summary>
    /// Writes n zero bytes in 64 KiB pieces; writes nothing when n is zero or below.
    /// </summary>
    private static void Zeros(Stream s, long n)
    {
        byte[] z = new byte[64 * 1024];
        while (n > 0) { int c = (int)Math.Min(z.Length, n); s.Write(z, 0, c); n -= c; }
    }
}
