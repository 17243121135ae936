/*
 * Writes the rescued image into a file sized to the source in advance. An existing file is opened
 * without truncation, so a resumed rescue keeps the bytes it has already copied.
 */
namespace SecteurFacile;

/// <summary>Destination fichier. La taille est fixée à l'avance.</summary>
public sealed class DestinationFichier : IDestination {
    private readonly FileStream f;

    public unsafe DestinationFichier(string chemin, long taille) {
        f = new FileStream(chemin, FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.Read, 1 << 20);
        // Fichier creux : seuls les morceaux écrits prennent de la place sur le disque.
        Win.DeviceIoControl(f.SafeFileHandle, Win.FSCTL_SET_SPARSE, null, 0, null, 0, out int _, IntPtr.Zero);
        if (f.Length != taille) {
            // Sur NTFS, ça crée un fichier creux en un instant. A size that the volume refuses
            // closes the file again before the error goes on.
            try {
                f.SetLength(taille);
            } catch {
                f.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Each write seeks first, because passes write out of order, including backwards.
    /// </summary>
    public void Ecrire(long pos, ReadOnlySpan<byte> donnees) {
        f.Position = pos;
        f.Write(donnees);
    }

    public void Vider() {
        // Flush(true) also flushes the operating system's buffers to disk.
        f.Flush(true);
    }

    public void Dispose() {
        f.Dispose();
    }
}
