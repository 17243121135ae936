/*
 * Reads a range recursively, halving on each failure so that only the unreadable sectors end up
 * zeroed.
 */
namespace SecteurFacile;

public static class Lecture
{
    /// <summary>Lit ce qu'on peut : au secteur où Windows lâche, la lecture se
    /// termine avec une erreur ; là on descend par moitiés (taille de secteur
    /// minimum du disque), jusqu'au secteur fautif, qui est mis à zéro. Secteurs
    /// perdus : désignés par le nombre de zéros rendus.</summary>
    public static long Tolerante(IDisque d, long pos, Span<byte> dest,
        CancellationToken ct = default)
    {
        try { d.Lire(pos, dest); return 0; }
        catch (ErreurDisque e) when (!e.Disparu)
        {
            ct.ThrowIfCancellationRequested();
            int s = d.TailleSecteur;
            if (dest.Length <= s) { dest.Clear(); return dest.Length; }
            // Splits on a sector boundary: 4096 bytes with 512-byte sectors gives 2048. A length
            // under two sectors gives 0, which is raised to one sector. Errors marked Disparu are
            // not caught here and propagate.
            int moitie = dest.Length / 2 / s * s;
            if (moitie == 0) moitie = s;
            return Tolerante(d, pos, dest[..moitie], ct) + Tolerante(d, pos + moitie, dest[moitie..], ct);
        }
    }
}
