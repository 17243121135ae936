/*
 * The rescue in real mode, through DisquePhysique over the kernel32 stand-in: into an image file,
 * stopped part way and resumed from its map, and onto the other disk.
 */
namespace SecteurFacile.Tests;

public class SauvetageTests
{
    /// <summary>Cancels the rescue after a number of writes, so that it stops at a known place.</summary>
    private sealed class ArretApres(IDestination dest, int ecritures, CancellationTokenSource arret) : IDestination
    {
        public void Ecrire(long pos, ReadOnlySpan<byte> donnees)
        {
            dest.Ecrire(pos, donnees);
            if (--ecritures == 0) arret.Cancel();
        }
        public void Vider() => dest.Vider();
        public void Dispose() => dest.Dispose();
    }

    [Fact]
    public void VersUneImageArreteePuisRepriseAvecSaCarte()
    {
        _ = Images.Dossier;
        var info = Disques.Lister()[0];
        string image = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sauvetage.img"), carte = image + ".map";
        using var arret = new CancellationTokenSource();
        string premier;
        using (var source = Disques.Ouvrir(info))
        using (var dest = new ArretApres(new DestinationFichier(image, source.Longueur), 20, arret))
            premier = new Sauvetage().Lancer(source, dest, carte, null, arret.Token);
        Assert.StartsWith("Arrêté.", premier);
        var reprise = CarteSauvetage.Charger(carte, info.Taille);
        Assert.Equal(20L << 20, reprise!.Octets(CarteSauvetage.Sauve));

        string fin;
        using (var source = Disques.Ouvrir(info))
        using (var dest = new DestinationFichier(image, source.Longueur))
            fin = new Sauvetage().Lancer(source, dest, carte, reprise, CancellationToken.None);
        Assert.StartsWith("Sauvetage complet.", fin);
        Assert.True(File.ReadAllBytes(image).AsSpan().SequenceEqual(File.ReadAllBytes(Images.Disque0)));
    }

    [Fact]
    public void VersLAutreDisque()
    {
        _ = Images.Dossier;
        var disques = Disques.Lister();
        try
        {
            string r;
            using (var source = Disques.Ouvrir(disques[0]))
            using (var dest = new DestinationDisque(Disques.Ouvrir(disques[1])))
                r = new Sauvetage().Lancer(source, dest, null, null, CancellationToken.None);
            Assert.StartsWith("Sauvetage complet.", r);
            Assert.True(File.ReadAllBytes(Images.Disque1).AsSpan().SequenceEqual(File.ReadAllBytes(Images.Disque0)));
        }
        finally
        {
            // The other tests want the second disk blank again.
            using var f = File.Create(Images.Disque1);
            f.SetLength(Images.Taille);
        }
    }
}
