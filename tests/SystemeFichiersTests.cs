/*
 * The file-system tab's jobs: chkdsk through its stand-in and what its exit code means, the repair
 * of the Windows volume at the next start through the fsutil stand-in, and the NTFS boot sector
 * probed and restored from its backup on a made disk.
 */
namespace SecteurFacile.Tests;

public class SystemeFichiersTests
{
    [Fact]
    public void ChkdskPasseSesLignesProvisoiresEtDefinitives()
    {
        _ = Images.Dossier;
        var v = Volumes.Lister().Single();
        var lignes = new List<(string Texte, bool Provisoire)>();
        // Each output line arrives with a flag for provisional progress lines; Reparer runs with
        // /f /x, as the Options line shows.
        int code = SystemeFichiers.Chkdsk(v, SystemeFichiers.Mode.Reparer, (l, p) => lignes.Add((l, p)));
        Assert.Equal(0, code);
        Assert.Contains(("Volume : C:", false), lignes);
        Assert.Contains(("Options : /f /x", false), lignes);
        // Stage 1's progress comes as four provisional lines, kept apart from the final lines
        // checked around it.
        Assert.Equal(4, lignes.Count(l => l.Provisoire && l.Texte.StartsWith("Étape 1")));
        Assert.Contains(("Windows a analysé le système de fichiers sans trouver de problème.", false), lignes);
        Assert.Equal("Aucun problème trouvé : le système de fichiers est en bon état.", SystemeFichiers.Expliquer(code, SystemeFichiers.Mode.Reparer));
    }

    [Fact]
    public void LaReparationAuDemarrageSeDemandePourLeLecteurDeWindows()
    {
        _ = Images.Dossier;
        // Systeme picks out the Windows volume, the only one the next-start repair is asked for.
        var v = Volumes.Lister().Single(x => x.Systeme);
        var lignes = new List<string>();
        // The call returns 0 and reports exactly one line, the confirmation that the volume is
        // marked.
        Assert.Equal(0, SystemeFichiers.AuDemarrage(v, (l, _) => lignes.Add(l), CancellationToken.None));
        Assert.Equal("Le volume C: est marqué : il sera vérifié et réparé au prochain démarrage.", Assert.Single(lignes));
    }

    /// <summary>
    /// Codes 1 and 2 read as repaired in a repair mode; code 3 means errors to fix under Verifier
    /// but errors left under Reparer; an unknown code such as 5 is reported as is.
    /// </summary>
    [Theory]
    [InlineData(1, SystemeFichiers.Mode.Reparer, "Des erreurs ont été trouvées et réparées.")]
    [InlineData(2, SystemeFichiers.Mode.ReparerAFond, "Des erreurs ont été trouvées et réparées.")]
    [InlineData(3, SystemeFichiers.Mode.Verifier, "Des erreurs ont été trouvées. « Réparer » les corrigera.")]
    [InlineData(3, SystemeFichiers.Mode.Reparer, "Le lecteur n'a pas pu être vérifié, ou des erreurs restent.")]
    [InlineData(5, SystemeFichiers.Mode.Verifier, "chkdsk s'est arrêté avec le code 5.")]
    public void LeCodeDeChkdskExplique(int code, SystemeFichiers.Mode mode, string debut)
        => Assert.StartsWith(debut, SystemeFichiers.Expliquer(code, mode));

    /// <summary>A 1 MiB volume with an NTFS boot sector at its start and its backup at its end.</summary>
    private static FauxDisque Volume()
    {
        var d = new FauxDisque(1 << 20, 4);
        var amorce = new byte[512];
        "NTFS    "u8.CopyTo(amorce.AsSpan(3));
        BitConverter.TryWriteBytes(amorce.AsSpan(11), (ushort)512);
        amorce[13] = 8;
        BitConverter.TryWriteBytes(amorce.AsSpan(48), 4L);
        amorce[510] = 0x55; amorce[511] = 0xAA;
        amorce.CopyTo(d.Donnees, 0);
        // The backup copy sits in the volume's last sector, where NTFS keeps it.
        amorce.CopyTo(d.Donnees, d.Donnees.Length - 512);
        return d;
    }

    [Fact]
    public void LEtatDuSecteurDAmorcage()
    {
        var d = Volume();
        Assert.Equal("bon", SystemeFichiers.EtatAmorce(d));
        // Only the primary sector is spoiled while the backup stays intact, so the state is
        // réparable.
        d.Donnees.AsSpan(0, 512).Fill(0xAB);
        Assert.Equal("réparable", SystemeFichiers.EtatAmorce(d));
        d.Donnees.AsSpan(d.Donnees.Length - 512).Clear();
        Assert.Equal("perdu", SystemeFichiers.EtatAmorce(d));
        // With both copies gone, the repair throws and leaves the spoiled sector as it was.
        Assert.Throws<IOException>(() => SystemeFichiers.ReparerAmorce(d, Directory.CreateTempSubdirectory().FullName));
        Assert.Equal(0xAB, d.Donnees[0]);
    }

    [Fact]
    public void LaReparationGardeLAncienSecteurPuisRemetLaCopie()
    {
        var d = Volume();
        d.Donnees.AsSpan(0, 512).Fill(0xAB);
        // The returned path holds the spoiled sector as saved before the backup was written over
        // it.
        string garde = SystemeFichiers.ReparerAmorce(d, Path.Combine(Directory.CreateTempSubdirectory().FullName, "Copies"));
        Assert.Equal("bon", SystemeFichiers.EtatAmorce(d));
        Assert.Equal(Enumerable.Repeat((byte)0xAB, 512), File.ReadAllBytes(garde));
        // After the repair the disk is no longer left in write mode.
        Assert.False(d.EnEcriture);
    }
}
