/*
 * The health report: the verdicts drawn from made tables, as the program's self-test builds
 * them, a disk that gives no report, and one whose tables the kernel32 stand-in hands on.
 */
namespace SecteurFacile.Tests;

public class SanteTests
{
    /// <summary>
    /// Turns each tuple of attribute id, current value, threshold and raw count into the two tables
    /// Sante.Interpreter reads, and returns the Bilan it fills.
    /// </summary>
    private static Bilan Lire(params (int id, int valeur, int seuil, long brut)[] attributs)
    {
        var (valeurs, seuils) = Essais.DonnéesSmart(attributs);
        var b = new Bilan();
        Sante.Interpreter(b, valeurs, seuils);
        return b;
    }

    [Fact]
    public void LesTroisVerdicts()
    {
        // Only the hours attribute (9) and attribute 194 carry raw counts here, so every attribute
        // reads bon, hours come straight from attribute 9's raw 12345, and the verdict is Bon.
        var bon = Lire((5, 100, 10, 0), (9, 90, 0, 12345), (194, 60, 0, 193_274_839_078), (197, 100, 0, 0), (198, 100, 0, 0), (199, 200, 0, 0));
        Assert.Equal((true, "Bon", 38, 12345L), (bon.Disponible, bon.Verdict, bon.Temperature, bon.Heures));
        Assert.All(bon.Attributs, a => Assert.Equal("bon", a.Etat));

        // Values stay above their thresholds but raw counts are nonzero on 5, 197 and 199, so the
        // verdict is a warning rather than danger: 5 and 197 become alerte, 199 becomes câble,
        // reallocated and pending counts come from the raw 8 and 2, and three remarks follow.
        var surveiller = Lire((5, 100, 10, 8), (197, 100, 0, 2), (199, 200, 0, 14));
        Assert.Equal(("À surveiller", 8L, 2L), (surveiller.Verdict, surveiller.Realloues, surveiller.EnAttente));
        Assert.Equal(["alerte", "alerte", "câble"], surveiller.Attributs.Select(a => a.Etat));
        Assert.Equal(3, surveiller.Remarques.Count);

        // Attribute 5's value 5 has fallen below its threshold 10, which marks it danger and turns
        // the whole verdict to En danger.
        var danger = Lire((5, 5, 10, 2_400), (197, 100, 0, 50));
        Assert.Equal("En danger", danger.Verdict);
        Assert.Equal((10, "danger"), (danger.Attributs[0].Seuil, danger.Attributs[0].Etat));
    }

    [Fact]
    public void UnDisqueDonneSonCarnetOuSaRaison()
    {
        _ = Images.Dossier;
        // The first listed disk is given no table file, so its report is unavailable and carries a
        // reason instead.
        var b = Sante.Lire(Disques.Lister()[0].Chemin);
        Assert.False(b.Disponible);
        Assert.Contains("carnet de santé", b.Raison);

        var (valeurs, seuils) = Essais.DonnéesSmart((5, 100, 10, 0), (9, 90, 0, 4321), (194, 60, 0, 41), (197, 100, 0, 3));
        string smart = Path.Combine(Images.Dossier, "PhysicalDrive1.smart");
        File.WriteAllBytes(smart, [.. valeurs, .. seuils]);
        // The file is deleted even when reading fails, so later tests see disk 1 without tables.
        try { b = Sante.Lire(Disques.Lister()[1].Chemin); }
        finally { File.Delete(smart); }
        Assert.Equal((true, "À surveiller", 41, 4321L, 3L), (b.Disponible, b.Verdict, b.Temperature, b.Heures, b.EnAttente));
        Assert.Equal([(5, 10), (9, 0), (194, 0), (197, 0)], b.Attributs.Select(a => (a.Id, a.Seuil)));
    }
}
