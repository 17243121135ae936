/*
 * The rescue in real mode, through DisquePhysique over the kernel32 stand-in: into an image file,
 * stopped part way and resumed from its map, and onto the other disk; an image whose flush fails
 * saves no map.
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

    /// <summary>A file whose flush fails, as when the disk that holds it is pulled out.</summary>
    private sealed class ViderEchoue(IDestination dest) : IDestination
    {
        public void Ecrire(long pos, ReadOnlySpan<byte> donnees) => dest.Ecrire(pos, donnees);
        public void Vider() => throw new IOException("disque retiré");
        public void Dispose() => dest.Dispose();
    }

    [Fact]
    public void UneImageQuiNeSeVidePasDonneUneErreurEtPasDeCarte()
    {
        string image = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sauvetage.img"), carte = image + ".map";
        var source = new FauxDisque(4 << 20, 9);
        using (var dest = new ViderEchoue(new DestinationFichier(image, source.Longueur)))
            Assert.Throws<IOException>(() => new Sauvetage().Lancer(source, dest, carte, null, CancellationToken.None));
        Assert.False(File.Exists(carte));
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
