/*
 * The two contracts that every job reads and writes through: IDisque, a disk or a piece of one
 * read and written by whole sectors, and IDestination, where a rescue puts what it has read.
 */
namespace SecteurFacile;

/// <summary>Un disque, lu et écrit par secteurs entiers. Une lecture ratée lève ErreurDisque ;
/// écrire demande OuvrirEcriture d'abord.</summary>
public interface IDisque : IDisposable
{
    string Nom { get; }
    long Longueur { get; }
    int TailleSecteur { get; }
    int SecteurPhysique { get; }
    void Lire(long pos, Span<byte> dest);
    void OuvrirEcriture();
    void Ecrire(long pos, ReadOnlySpan<byte> donnees);
    void FermerEcriture();
}

/// <summary>Où va la copie d'un sauvetage : un fichier image ou un autre disque.</summary>
public interface IDestination : IDisposable
{
    void Ecrire(long pos, ReadOnlySpan<byte> donnees);
    void Vider();
}
