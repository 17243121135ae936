/*
 * Writes the rescue onto a whole disk through IDisque. The disk is opened for writing when this
 * object is built and closed again when it is disposed.
 */
namespace SecteurFacile;

/// <summary>Un disque complet de même taille.</summary>
public sealed class DestinationDisque : IDestination {
    private readonly IDisque d;

    public DestinationDisque(IDisque d) {
        this.d = d;
        d.OuvrirEcriture();
    }

    public void Ecrire(long pos, ReadOnlySpan<byte> donnees) {
        d.Ecrire(pos, donnees);
    }

    public void Vider() {
        // Rien à vider : les écritures vont directement sur le disque.
    }

    /// <summary>
    /// The disk is disposed even if closing write access throws.
    /// </summary>
    public void Dispose() {
        try {
            d.FermerEcriture();
        } finally {
            d.Dispose();
        }
    }
}
