/*
 * Disks in real mode, through DisquePhysique over the kernel32 stand-in: the list of disks and
 * volumes, the read-only surface test, and writing, which needs OuvrirEcriture first. The repair
 * of bad sectors runs on a simulated disk, as in demo mode.
 */
namespace SecteurFacile.Tests;

public class DisquesTests
{
    [Fact]
    public void LaListeMontreLesDisquesEtLeurVolumeNtfs()
    {
        _ = Images.Dossier;
        var disques = Disques.Lister();
        Assert.Equal([0, 1], disques.Select(d => d.Numero));
        Assert.Equal(("PhysicalDrive0.img", "virtuel", Images.Taille, 512), (disques[0].Modele, disques[0].Bus, disques[0].Taille, disques[0].Secteur));
        Assert.NotEqual(disques[0].Serie, disques[1].Serie);
        var v = Assert.Single(Volumes.Lister());
        Assert.Equal((0, Images.Debut, Images.Partition, "NTFS", true, ""), (v.Disque, v.Debut, v.Longueur, v.Fs, v.Lisible, v.Lettre));
    }

    [Fact]
    public void LeTestDeSurfaceLitToutLeDisque()
    {
        _ = Images.Dossier;
        using var d = Disques.Ouvrir(Disques.Lister()[0]);
        var s = new Surface();
        Assert.Equal("Aucun secteur illisible trouvé.", s.Lancer(d, new OptionsSurface(), CancellationToken.None));
        Assert.Equal(Images.Taille, s.Position);
        Assert.DoesNotContain(Etat.NonTeste, s.Carte);
    }

    [Fact]
    public void UnDisqueSEcritApresOuvrirEcritureSeulement()
    {
        _ = Images.Dossier;
        // Disk 0 carries a volume, which is locked first; sector 16 lies before it, out of its way.
        using var d = Disques.Ouvrir(Disques.Lister()[0]);
        var donnees = Images.Aleatoire(4096, 3);
        Assert.Throws<InvalidOperationException>(() => d.Ecrire(8192, donnees));
        d.OuvrirEcriture();
        Assert.Equal(1, d.EssaisDeVerrou);
        d.Ecrire(8192, donnees);
        d.FermerEcriture();
        var lu = new byte[4096];
        d.Lire(8192, lu);
        Assert.Equal(donnees, lu);
        Assert.Throws<InvalidOperationException>(() => d.Ecrire(8192, donnees));
    }

    [Fact]
    public void LaReparationRecupereRemplaceEtSignaleLIrreparable()
    {
        var d = new FauxDisque(4 << 20, 1);
        var avant = (byte[])d.Donnees.Clone();
        d.Durs.Add(100);
        d.Faibles[3000] = 2;
        d.Morts.Add(5000);
        string journal = Path.Combine(Directory.CreateTempSubdirectory().FullName, "journal.txt");
        var s = new Surface();
        s.Lancer(d, new OptionsSurface { Reparer = true, FichierJournal = journal }, CancellationToken.None);
        Assert.Equal((1, 1, 1), (s.Recuperes, s.Remplaces, s.Irreparables));
        Assert.Equal(1, s.Carte.Count(e => e == Etat.Repare));
        Assert.Equal(1, s.Carte.Count(e => e == Etat.Remplace));
        Assert.Equal(1, s.Carte.Count(e => e == Etat.Irreparable));
        Assert.False(d.EnEcriture);
        Assert.True(d.Donnees.AsSpan(100 * 512, 512).IndexOfAnyExcept((byte)0) < 0);
        Assert.True(d.Donnees.AsSpan(3000 * 512, 512).SequenceEqual(avant.AsSpan(3000 * 512, 512)));
        Assert.Contains("remplacé", File.ReadAllText(journal));
    }
}
