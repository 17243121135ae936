/*
 * A window onto part of another disk, such as one partition, whose position zero is the start of
 * that part. Disposing it leaves the disk underneath open.
 */
namespace SecteurFacile;

/// <summary>Une partie d'un disque, lue comme un disque entier.</summary>
public sealed class Tranche(IDisque disque, long debut, long longueur, string nom) : IDisque
{
    public string Nom => nom;
    public long Longueur => longueur;
    public int TailleSecteur => disque.TailleSecteur;
    public int SecteurPhysique => disque.SecteurPhysique;

    public void Lire(long pos, Span<byte> dest)
    {
        if (pos < 0 || pos + dest.Length > longueur) throw new ErreurDisque(38, $"{nom} : lecture hors de la partition.");
        disque.Lire(debut + pos, dest);
    }

    public void OuvrirEcriture() => disque.OuvrirEcriture();

    public void Ecrire(long pos, ReadOnlySpan<byte> donnees)
    {
        if (pos < 0 || pos + donnees.Length > longueur) throw new ErreurDisque(38, $"{nom} : écriture hors de la partition.");
        disque.Ecrire(debut + pos, donnees);
    }

    public void FermerEcriture() => disque.FermerEcriture();

    public void Dispose() { }
}
