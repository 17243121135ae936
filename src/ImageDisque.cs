/*
 * A disk image file read as a disk with 512-byte sectors, such as the image a rescue writes.
 * Opened read-only unless asked otherwise.
 */
using Microsoft.Win32.SafeHandles;

namespace SecteurFacile;

/// <summary>Un fichier image de disque, lu comme un disque.</summary>
public sealed class ImageDisque : IDisque
{
    private readonly SafeFileHandle f;
    private readonly bool ecriture;
    private bool ouvert;

    public ImageDisque(string chemin, bool ecriture)
    {
        this.ecriture = ecriture;
        f = File.OpenHandle(chemin, FileMode.Open, ecriture ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite);
        Nom = Path.GetFileName(chemin);
        Longueur = RandomAccess.GetLength(f);
    }

    public string Nom { get; }
    public long Longueur { get; }
    public int TailleSecteur => 512;
    public int SecteurPhysique => 512;

    public void Lire(long pos, Span<byte> dest)
    {
        if (pos < 0 || pos + dest.Length > Longueur) throw new ErreurDisque(38, $"{Nom} : lecture hors de l'image.");
        RandomAccess.Read(f, dest, pos);
    }

    public void OuvrirEcriture()
    {
        if (!ecriture) throw new InvalidOperationException(Nom + " est ouverte en lecture seule.");
        ouvert = true;
    }

    public void Ecrire(long pos, ReadOnlySpan<byte> donnees)
    {
        if (!ouvert) throw new InvalidOperationException("écriture non préparée");
        RandomAccess.Write(f, donnees, pos);
    }

    public void FermerEcriture() => ouvert = false;

    public void Dispose() => f.Dispose();
}
