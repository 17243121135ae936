/*
 * File recovery in the Récupération tab's order of calls: an image opened as a source, its
 * partition table read, the NTFS volume analysed (quick and deep) through a Tranche, the ticked
 * files copied; on a whole disk whose partition ends at its last sector, the partition taken from
 * the table, then found again once the MBR is wiped, and a file that fails to copy; files found by
 * signature; a file table whose later runs stand in an extension record of record 0; and the rules
 * of the copy and of the partition tables.
 */
using System.Buffers.Binary;
using System.Text;

namespace SecteurFacile.Tests;

public class RecuperationTests
{
    /// <summary>
    /// Paths use backslashes, which is how Fichier.Chemin reports them.
    /// </summary>
    private const string Supprime = @"Photos\Été 2024\supprimé.jpg", Plage = @"Photos\Été 2024\plage.jpg";

    /// <summary>
    /// Each call gives a new, empty folder, so copies from different tests or passes never meet.
    /// </summary>
    private static string Dossier() => Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void UneImageDonneSaPartitionEtSesFichiersSupprimesCopiesALIdentique()
    {
        // This image refuses write mode, so the analysis below works on the shared Disque0 without
        // changing it.
        using var image = new ImageDisque(Images.Disque0, false);
        Assert.Throws<InvalidOperationException>(image.OuvrirEcriture);
        var p = Assert.Single(Partitions.Lire(image));
        Assert.Equal(("NTFS", Images.Debut, Images.Partition), (p.Type, p.Debut, p.Longueur));
        using var tranche = new Tranche(image, p.Debut, p.Longueur, p.Nom);
        // Through the Tranche, NTFS offsets count from the partition's first byte (1 MiB into the
        // image).
        var ntfs = Ntfs.Ouvrir(tranche)!;
        // The deep and the quick analysis must both report the deleted file as deleted and the
        // live file as live, under the same paths.
        foreach (bool profonde in new[] { true, false })
        {
            var trouves = ntfs.Analyser(profonde, CancellationToken.None);
            Assert.True(Assert.Single(trouves, x => x.Chemin == Supprime).Supprime);
            Assert.False(Assert.Single(trouves, x => x.Chemin == Plage).Supprime);
        }
        var fichiers = ntfs.Analyser(false, CancellationToken.None);
        string dossier = Dossier();
        var r = new Recuperation();
        r.Copier(tranche, ntfs, fichiers.Where(x => x.Chemin is Supprime or Plage), dossier, CancellationToken.None);
        // The tuple is (Faits, Abimes, Echecs): both files copied, none damaged, none failed.
        Assert.Equal((2, 0, 0), (r.Faits, r.Abimes, r.Echecs));
        Assert.Equal(Images.Supprime, File.ReadAllBytes(Path.Combine(dossier, "Photos", "Été 2024", "supprimé.jpg")));
        Assert.Equal(Images.Plage, File.ReadAllBytes(Path.Combine(dossier, "Photos", "Été 2024", "plage.jpg")));
        Assert.Empty(r.Rapport);
    }

    [Fact]
    public void LeDisqueEntierDonneSaPartitionParLaTablePuisSansElle()
    {
        // Cut after the partition, the disk ends with the volume's backup boot sector.
        string copie = Images.Copie();
        // Truncating to 1 MiB + 98 MiB = 99 MiB removes everything after the partition.
        using (var f = File.OpenWrite(copie)) f.SetLength(Images.Debut + Images.Partition);
        foreach (bool sansTable in new[] { false, true })
        {
            // On the second pass sector 0 is zeroed, which wipes the MBR, so the partition must be
            // found by ChercherNtfs instead of Partitions.Lire.
            if (sansTable) using (var f = File.OpenWrite(copie)) f.Write(new byte[512]);
            using var image = new ImageDisque(copie, false);
            // PageRecuperation on a whole disk: the disk itself, then its table, then the search.
            Assert.Null(Ntfs.Ouvrir(image));
            var p = Assert.Single(sansTable ? Partitions.ChercherNtfs(image, null, CancellationToken.None) : Partitions.Lire(image));
            Assert.Equal((Images.Debut, Images.Partition), (p.Debut, p.Longueur));
            var tranche = new Tranche(image, p.Debut, p.Longueur, p.Nom);
            var ntfs = Ntfs.Ouvrir(tranche)!;
            // The deep analysis runs only on the pass without a table.
            var supprime = Assert.Single(ntfs.Analyser(sansTable, CancellationToken.None), x => x.Chemin == Supprime);
            // A made-up entry that names only record 0. The assertions expect its copy to fail,
            // leave no file and add one ÉCHEC line to Rapport, while the deleted file still
            // copies.
            var illisible = new Fichier { Nom = "illisible.txt", Fiche = 0 };
            string dossier = Dossier();
            var r = new Recuperation();
            r.Copier(tranche, ntfs, [supprime, illisible], dossier, CancellationToken.None);
            Assert.Equal((1, 1), (r.Faits, r.Echecs));
            Assert.StartsWith("ÉCHEC", Assert.Single(r.Rapport));
            Assert.False(File.Exists(Path.Combine(dossier, "illisible.txt")));
            Assert.Equal(Images.Supprime, File.ReadAllBytes(Path.Combine(dossier, "Photos", "Été 2024", "supprimé.jpg")));
        }
    }

    [Fact]
    public void UneTableMorceleeSeLitParLesFichesDExtensionDeLaFiche0()
    {
        // Record 0 keeps the table's first 6 clusters (records 0 to 23); free record 16 becomes its
        // extension record, with the rest of the table from VCN 6, as on a fragmented table.
        string copie = Images.Copie();
        var v = File.ReadAllBytes(copie);
        // Offset 48 of the NTFS boot sector holds the MFT's first cluster; the image offset adds
        // the partition start, assuming 4096-byte clusters.
        long grappeMft = BinaryPrimitives.ReadInt64LittleEndian(v.AsSpan((int)Images.Debut + 48));
        // p starts at the first attribute of record 0, whose offset is read at byte 20 of the
        // record header.
        int mft = (int)(Images.Debut + grappeMft * 4096), p = mft + BinaryPrimitives.ReadUInt16LittleEndian(v.AsSpan(mft + 20));
        while (BinaryPrimitives.ReadUInt32LittleEndian(v.AsSpan(p)) != 0x80) p += BinaryPrimitives.ReadInt32LittleEndian(v.AsSpan(p + 4));
        long derniere = BinaryPrimitives.ReadInt64LittleEndian(v.AsSpan(p + 24));
        // The last VCN (offset 24) becomes 5, so record 0 maps only VCNs 0 to 5.
        BinaryPrimitives.WriteInt64LittleEndian(v.AsSpan(p + 24), 5);
        // The byte after the first run's header is its length, set to 6 clusters; this assumes a
        // one-byte length field.
        v[p + BinaryPrimitives.ReadUInt16LittleEndian(v.AsSpan(p + 32)) + 1] = 6;
        // The remaining run starts 6 clusters further on and covers derniere − 5 clusters, VCN 6
        // to derniere; for example, with derniere = 15 it covers 10 clusters.
        var suite = Essais.NonResident(0, (grappeMft + 6, (int)derniere - 5));
        // The start VCN at offset 16 and the last VCN at offset 24 place this attribute after
        // record 0's part of the table.
        BinaryPrimitives.WriteInt64LittleEndian(suite.AsSpan(16), 6);
        BinaryPrimitives.WriteInt64LittleEndian(suite.AsSpan(24), derniere);
        var fiche16 = v.AsSpan(mft + 16 * 1024, 1024);
        suite.CopyTo(fiche16[56..]);
        BinaryPrimitives.WriteUInt32LittleEndian(fiche16[(56 + suite.Length)..], 0xFFFFFFFF);
        // Bytes in use count the 56-byte header, the attribute and 8 bytes for the end marker.
        BinaryPrimitives.WriteUInt32LittleEndian(fiche16[24..], (uint)(64 + suite.Length));
        // The base record reference is record 0 in the low 48 bits, with sequence number 1 in the
        // high 16.
        BinaryPrimitives.WriteUInt64LittleEndian(fiche16[32..], 1UL << 48);
        File.WriteAllBytes(copie, v);
        using var image = new ImageDisque(copie, false);
        var p0 = Assert.Single(Partitions.Lire(image));
        var ntfs = Ntfs.Ouvrir(new Tranche(image, p0.Debut, p0.Longueur, p0.Nom))!;
        // plage.jpg must still be found by its full path once the table is read through record 16.
        Assert.Single(ntfs.Analyser(false, CancellationToken.None), x => x.Chemin == Plage);
    }

    /// <summary>A PNG, a WAV and a PDF, laid on sector boundaries of an otherwise empty image.</summary>
    private static (string Chemin, (long Debut, byte[] Contenu)[] Fichiers) ImageParSignatures()
    {
        // PNG chunks are laid out as a big-endian length, a type, then data plus a 4-byte CRC (n +
        // 4 random bytes). That makes 8 + 25 + 5012 + 12 = 5057 bytes.
        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        foreach (var (type, n) in new[] { ("IHDR", 13), ("IDAT", 5000), ("IEND", 0) })
        {
            png.Write(BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(n)));
            png.Write(Encoding.ASCII.GetBytes(type));
            png.Write(Images.Aleatoire(n + 4, n));
        }
        var wav = Images.Aleatoire(20_044, 5);
        "RIFF"u8.CopyTo(wav);
        // The RIFF size is the total minus its 8-byte header: 20044 − 8 = 20036.
        BitConverter.TryWriteBytes(wav.AsSpan(4), wav.Length - 8);
        "WAVEfmt "u8.CopyTo(wav.AsSpan(8));
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.7\n" + new string('x', 3000) + "\n%%EOF\n");
        (long, byte[])[] fichiers = [(10 * 512, png.ToArray()), (1000 * 512, wav), (3000 * 512, pdf)];
        string chemin = Path.Combine(Dossier(), "signatures.img");
        using var f = File.Create(chemin);
        f.SetLength(4 << 20);
        foreach (var (debut, contenu) in fichiers) { f.Position = debut; f.Write(contenu); }
        return (chemin, fichiers);
    }

    [Fact]
    public void ParSignaturesLesFichiersSontRetrouvesEtCopiesEntiers()
    {
        var (chemin, attendus) = ImageParSignatures();
        using var image = new ImageDisque(chemin, false);
        var trouves = new Signatures().Analyser(image, CancellationToken.None);
        // Each type gets its own folder and numbering from 00001, in the order found on disk.
        Assert.Equal([@"Par type\png\png 00001.png", @"Par type\wav\wav 00001.wav", @"Par type\pdf\pdf 00001.pdf"], trouves.Select(x => x.Chemin));
        string dossier = Dossier();
        var r = new Recuperation();
        // Files found by signature need no file table, so no Ntfs is passed.
        r.Copier(image, null, trouves, dossier, CancellationToken.None);
        Assert.Equal(3, r.Faits);
        for (int i = 0; i < 3; i++)
            Assert.Equal(attendus[i].Contenu, File.ReadAllBytes(Path.Combine([dossier, .. trouves[i].Chemin.Split('\\')])));
    }

    [Fact]
    public void UnFichierSupprimeVideNEstPasCopieEtUnDoublonGardeLesDeux()
    {
        var d = new FauxDisque(1 << 20, 6);
        // The first 8192 bytes become zeros, so a 4096-byte file starting at 0 is entirely empty.
        d.Donnees.AsSpan(0, 8192).Clear();
        Fichier Zeros(bool supprime) => new() { Nom = "a.txt", Dossier = "Docs", Taille = 4096, Debut = 0, Supprime = supprime, Etat = "Bon" };
        Fichier Plein() => new() { Nom = "a.txt", Dossier = "Docs", Taille = 4096, Debut = 8192, Supprime = true, Etat = "Bon" };
        string dossier = Dossier();
        var r = new Recuperation();
        // Of the three entries with the same path, the empty deleted one is only reported as VIDE.
        // The empty live one is still copied as a.txt, and the full deleted one is renamed to a
        // (2).txt rather than overwriting it.
        r.Copier(d, null, [Zeros(true), Zeros(false), Plein()], dossier, CancellationToken.None);
        Assert.Equal((1, 2), (r.Vides, r.Faits));
        Assert.StartsWith("VIDE", Assert.Single(r.Rapport));
        Assert.Equal(new byte[4096], File.ReadAllBytes(Path.Combine(dossier, "Docs", "a.txt")));
        Assert.Equal(d.Donnees.AsSpan(8192, 4096).ToArray(), File.ReadAllBytes(Path.Combine(dossier, "Docs", "a (2).txt")));
    }

    [Theory]
    [InlineData("facture: mars?.pdf", "facture_ mars_.pdf")]
    [InlineData("CON.txt", "_CON.txt")]
    [InlineData("fin. ", "fin")]
    [InlineData("", "_")]
    public void LesNomsDeviennentAcceptablesPourWindows(string nom, string propre) => Assert.Equal(propre, Recuperation.NomPropre(nom));

    [Fact]
    public void LesTablesEtenduesEtGpt()
    {
        var mbr = new FauxDisque(8 << 20, 7);
        // Writes entry i at byte 446 + 16·i of the table in sector ebr, plus the 0x55 0xAA
        // signature at bytes 510–511.
        void Entree(int ebr, int i, byte type, long debut, long n)
        {
            var e = mbr.Donnees.AsSpan(ebr * 512 + 446 + i * 16, 16);
            e.Clear();
            e[4] = type;
            BinaryPrimitives.WriteUInt32LittleEndian(e[8..], (uint)debut);
            BinaryPrimitives.WriteUInt32LittleEndian(e[12..], (uint)n);
            mbr.Donnees[ebr * 512 + 510] = 0x55; mbr.Donnees[ebr * 512 + 511] = 0xAA;
        }
        // All four primary entries are emptied first, so only the entries written below are read.
        for (int i = 0; i < 4; i++) Entree(0, i, 0, 0, 0);
        Entree(0, 0, 0x07, 2048, 2048);
        Entree(0, 1, 0x0F, 4096, 12288);
        // The logical start is relative to its own EBR, 4096 + 2048 = 6144. The 0x05 link is
        // relative to the extended partition's start, 4096 + 4096 = 8192.
        Entree(4096, 0, 0x83, 2048, 1024);
        Entree(4096, 1, 0x05, 4096, 4096);
        // The next logical partition starts at 8192 + 2048 = 10240, and the empty second entry
        // ends the chain.
        Entree(8192, 0, 0x0C, 2048, 1024);
        Entree(8192, 1, 0, 0, 0);
        // The extended container itself is not listed, and each Debut is in bytes, so sector 6144
        // becomes 3145728.
        Assert.Equal([("NTFS ou exFAT", 2048L * 512), ("Linux", 6144L * 512), ("FAT32", 10240L * 512)],
            Partitions.Lire(mbr).Select(p => (p.Type, p.Debut)));

        var gpt = new FauxDisque(4 << 20, 8);
        // Sectors 0 to 2 are cleared: the protective MBR, the GPT header at LBA 1 and the entry
        // array at LBA 2.
        gpt.Donnees.AsSpan(0, 3 * 512).Clear();
        gpt.Donnees[446 + 4] = 0xEE;
        gpt.Donnees[510] = 0x55; gpt.Donnees[511] = 0xAA;
        "EFI PART"u8.CopyTo(gpt.Donnees.AsSpan(512));
        // The header gives the entry array at LBA 2, with 4 entries (offset 80) of 128 bytes each
        // (offset 84).
        BinaryPrimitives.WriteInt64LittleEndian(gpt.Donnees.AsSpan(512 + 72), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(gpt.Donnees.AsSpan(512 + 80), 4);
        BinaryPrimitives.WriteUInt32LittleEndian(gpt.Donnees.AsSpan(512 + 84), 128);
        var e = gpt.Donnees.AsSpan(1024, 128);
        // The type GUID is written in the mixed-endian layout that GPT stores.
        new Guid("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7").TryWriteBytes(e);
        BinaryPrimitives.WriteInt64LittleEndian(e[32..], 2048);
        // The last LBA is inclusive, so 2048 to 4095 is 2048 sectors: 1 MiB starting at 1 MiB.
        BinaryPrimitives.WriteInt64LittleEndian(e[40..], 4095);
        // The UTF-16LE name goes at offset 56 of the entry.
        Encoding.Unicode.GetBytes("Données").CopyTo(e[56..]);
        // The other three entries are zeroed so that they read as unused.
        gpt.Donnees.AsSpan(1024 + 128, 3 * 128).Clear();
        gpt.Donnees.AsSpan(2048 * 512, 16).Clear();
        Assert.Equal(new Partition("Données", "données Windows", 1 << 20, 1 << 20), Assert.Single(Partitions.Lire(gpt)));
    }
}
