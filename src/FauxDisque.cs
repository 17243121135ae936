/*
 * Simulates a 512-byte-sector disk over a seeded random byte array, with fault tables that drive
 * read and write behavior. Lire checks alignment and bounds, counts the call and may pause. It
 * then fails on hard, dead or weak sectors before copying. Ecrire requires OuvrirEcriture first
 * and refuses writes to dead sectors and partial writes over damaged physical sectors. It also
 * heals any hard or weak sectors it overwrites.
 */
namespace SecteurFacile;

/// <summary>Un disque en mémoire pour les essais : pannes simulées, écriture permise,
/// lenteurs simulées.</summary>
public sealed class FauxDisque : IDisque
{
    public readonly byte[] Donnees;
    public bool EnEcriture;
    public int Physique = 512;   // vrai format physique
    public long Lectures;
    public readonly HashSet<long> Durs = new();     // secteurs irrécupérables
    public readonly HashSet<long> Morts = new();    // secteurs qui refusent l'écriture
    public readonly Dictionary<long, int> Faibles = new();  // secteurs revenant après n essais
    public readonly Dictionary<long, int> Lents = new();    // méga-secteurs lents (ms)

    public FauxDisque(int octets, int graine)
    {
        Donnees = new byte[octets];
        new Random(graine).NextBytes(Donnees);
    }

    public string Nom => "Faux disque";
    public long Longueur => Donnees.Length;
    public int TailleSecteur => 512;
    public int SecteurPhysique => Physique;

    public void Lire(long pos, Span<byte> dest)
    {
        if (pos % 512 != 0 || dest.Length % 512 != 0) throw new ArgumentException("non aligné");
        if (pos < 0 || pos + dest.Length > Donnees.Length)
            throw new ErreurDisque(38, "hors du disque");
        Lectures++;
        // Delays apply only to reads of at least 1 MiB. They are keyed by the MiB index of pos, so
        // a read starting at 3 MiB uses Lents[3].
        if (dest.Length >= 1 << 20 && Lents.TryGetValue(pos >> 20, out int ms))
            Thread.Sleep(ms);
        for (long s = pos / 512; s < (pos + dest.Length) / 512; s++)
        {
            if (Durs.Contains(s) || Morts.Contains(s)) throw new ErreurDisque(23, $"Secteur {s} illisible (essai)");
            if (Faibles.TryGetValue(s, out int n))
            {
                // A weak sector only counts down on single-sector reads, so multi-sector reads
                // over it always fail. With n = 2, the first 512-byte read fails and leaves 1, and
                // the second succeeds and removes the entry.
                if (dest.Length == 512 && n <= 1) Faibles.Remove(s);
                else
                {
                    if (dest.Length == 512) Faibles[s] = n - 1;
                    throw new ErreurDisque(23, $"Secteur {s} faible (essai)");
                }
            }
        }
        Donnees.AsSpan((int)pos, dest.Length).CopyTo(dest);
    }

    public void OuvrirEcriture() => EnEcriture = true;
    public void Ecrire(long pos, ReadOnlySpan<byte> d)
    {
        if (!EnEcriture) throw new InvalidOperationException("écriture non préparée");
        if (pos % 512 != 0 || d.Length % 512 != 0) throw new ArgumentException("non aligné");
        if (Physique > 512)   // les écritures partielles sur vrai secteur abîmé sont refusées
        {
            int par = Physique / 512;
            // With Physique 4096, a 512-byte write at offset 512 covers only part of physical
            // sector 0. It is refused if any of logical sectors 0 to 7 is hard.
            for (long g = pos / Physique; g <= (pos + d.Length - 1) / Physique; g++)
                if ((pos > g * Physique || pos + d.Length < (g + 1) * Physique)
                    && Enumerable.Range(0, par).Any(k => Durs.Contains(g * par + k)))
                    throw new ErreurDisque(23, $"Vrai secteur {g} : écriture partielle refusée (essai)");
        }
        // Every dead sector of the range is checked before any is healed, so a refused write
        // changes nothing.
        for (long s = pos / 512; s < (pos + d.Length) / 512; s++)
            if (Morts.Contains(s)) throw new ErreurDisque(1117, $"Secteur {s} : écriture refusée (essai)");
        for (long s = pos / 512; s < (pos + d.Length) / 512; s++)
        {
            Durs.Remove(s);   // un secteur récrit redevient sain
            Faibles.Remove(s);
        }
        d.CopyTo(Donnees.AsSpan((int)pos));
    }
    public void FermerEcriture() => EnEcriture = false;

    public void Dispose() { }
}
