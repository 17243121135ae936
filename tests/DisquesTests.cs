/*
 * Disks in real mode, through DisquePhysique over the kernel32 stand-in: the list of disks and
 * volumes, the read-only surface test, and writing, which needs OuvrirEcriture first and stops on
 * a volume that another process holds unless forced. The repair of bad sectors runs on a simulated
 * disk, as in demo mode.
 */
using System.Diagnostics;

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
        Assert.Equal([true, false], disques.Select(d => d.Systeme));
        var v = Assert.Single(Volumes.Lister());
        Assert.Equal((0, Images.Debut, Images.Partition, "NTFS", true, "C:", true), (v.Disque, v.Debut, v.Longueur, v.Fs, v.Lisible, v.Lettre, v.Systeme));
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
    public void UnDisqueSEcritApresOuvrirEcritureSeulementEtSonLecteurOccupeSeForce()
    {
        _ = Images.Dossier;
        // Disk 0 carries a volume, which is locked first; sector 16 lies before it, out of its way.
        using var d = Disques.Ouvrir(Disques.Lister()[0]);
        var donnees = Images.Aleatoire(4096, 3);
        Assert.Throws<InvalidOperationException>(() => d.Ecrire(8192, donnees));
        d.OuvrirEcriture();
        Assert.Equal(1, d.EssaisDeVerrou);
        d.FermerEcriture();
        // Another process holds a lock on a few bytes of the volume, as a program with a file open.
        var autre = Process.Start(new ProcessStartInfo("python3", ["-c",
            "import fcntl, sys; f = open(sys.argv[1], 'r+b'); fcntl.lockf(f, fcntl.LOCK_EX, 4096, int(sys.argv[2])); print(1, flush=True); sys.stdin.read()",
            Images.Disque0, (Images.Debut + (1 << 20)).ToString()]) { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        autre.StandardOutput.ReadLine();
        var occupe = Assert.Throws<LecteurOccupe>(d.OuvrirEcriture);
        Assert.Contains("C:", occupe.Message);
        Assert.Throws<InvalidOperationException>(() => d.Ecrire(8192, donnees));
        d.Forcer = true;
        d.OuvrirEcriture();
        autre.StandardInput.Close();
        autre.WaitForExit();
        Assert.Equal(10, d.EssaisDeVerrou);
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
