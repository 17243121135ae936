/*
 * Reads a disk through a cache of 64 KiB blocks and decodes small values from it. Every read goes
 * through Lire, which crosses block boundaries; bytes that cannot be read, or that lie past the
 * disk's end, come back as zero. Integer helpers come in little-endian and big-endian forms, Est
 * compares bytes at a position, and Chercher scans forward for a pattern.
 */
using System.Buffers.Binary;

namespace SecteurFacile;

/// <summary>
/// Lecture par blocs de 64 Ko, les 64 derniers blocs gardés en mémoire. Un élément se lit
/// le plus souvent dans le même bloc.
/// </summary>
internal sealed class Lecteur {
    private const int TailleBloc = 1 << 16;
    private readonly IDisque d;
    /// <summary>
    /// Cached blocks by block number; ordre keeps their load order for eviction.
    /// </summary>
    private readonly Dictionary<long, byte[]> blocs = new();
    private readonly Queue<long> ordre = new();

    public long Longueur => d.Longueur;

    public Lecteur(IDisque d) {
        this.d = d;
    }

    private byte[] Bloc(long numero) {
        if (blocs.TryGetValue(numero, out byte[]? b)) {
            return b;
        }
        b = new byte[TailleBloc];
        long pos = numero * TailleBloc;
        // The last block may be short, and it is cut down to whole sectors. Example: on a
        // 70000-byte disk with 512-byte sectors, block 1 has 4464 bytes left, 4096 of them are
        // read, and the last 368 stay zero.
        int n = (int)Math.Min(TailleBloc, d.Longueur - pos);
        n -= n % d.TailleSecteur;
        if (n > 0) {
            // On lit ce qui se lit ; le reste restera à zéro.
            Lecture.Tolerante(d, pos, b.AsSpan(0, n));
        }
        blocs[numero] = b;
        ordre.Enqueue(numero);
        // Eviction follows load order, not last use: loading a 65th block drops the oldest one,
        // even if it was just read.
        if (ordre.Count > 64) {
            blocs.Remove(ordre.Dequeue());
        }
        return b;
    }

    /// <summary>Faux si la position est hors du disque ; les octets illisibles ou au-delà
    /// de la fin valent zéro.</summary>
    public bool Lire(long pos, Span<byte> dest) {
        // A start outside the disk clears the whole destination and returns false. A start inside
        // returns true even if the span runs past the end.
        if (pos < 0 || pos >= d.Longueur) {
            dest.Clear();
            return false;
        }
        int fait = 0;
        while (fait < dest.Length) {
            long o = pos + fait;
            if (o >= d.Longueur) {
                dest.Slice(fait).Clear();
                break;
            }
            byte[] b = Bloc(o / TailleBloc);
            // Each step copies from one cached block, up to that block's end or up to what is
            // still needed. Example: pos 65530 with 10 bytes takes 6 bytes from block 0 and 4 from
            // block 1.
            int debut = (int)(o % TailleBloc);
            int n = Math.Min(TailleBloc - debut, dest.Length - fait);
            b.AsSpan(debut, n).CopyTo(dest.Slice(fait));
            fait += n;
        }
        return true;
    }

    /// <summary>
    /// -1 marks a position outside the disk, distinct from any byte value 0 to 255.
    /// </summary>
    public int Octet(long pos) {
        Span<byte> t = stackalloc byte[1];
        return Lire(pos, t) ? t[0] : -1;
    }

    /// <summary>
    /// Out-of-range positions read as zero through Lire, so these helpers return 0 there instead of
    /// failing.
    /// </summary>
    public uint U16(long pos) {
        Span<byte> t = stackalloc byte[2]; Lire(pos, t); return BinaryPrimitives.ReadUInt16LittleEndian(t);
    }

    public uint U16B(long pos) {
        Span<byte> t = stackalloc byte[2]; Lire(pos, t); return BinaryPrimitives.ReadUInt16BigEndian(t);
    }

    public uint U32(long pos) {
        Span<byte> t = stackalloc byte[4]; Lire(pos, t); return BinaryPrimitives.ReadUInt32LittleEndian(t);
    }

    public uint U32B(long pos) {
        Span<byte> t = stackalloc byte[4]; Lire(pos, t); return BinaryPrimitives.ReadUInt32BigEndian(t);
    }

    public ulong U64(long pos) {
        Span<byte> t = stackalloc byte[8]; Lire(pos, t); return BinaryPrimitives.ReadUInt64LittleEndian(t);
    }

    public ulong U64B(long pos) {
        Span<byte> t = stackalloc byte[8]; Lire(pos, t); return BinaryPrimitives.ReadUInt64BigEndian(t);
    }

    /// <summary>
    /// Also returns false when the start lies outside the disk.
    /// </summary>
    public bool Est(long pos, ReadOnlySpan<byte> attendu) {
        Span<byte> t = stackalloc byte[attendu.Length];
        return Lire(pos, t) && t.SequenceEqual(attendu);
    }

    /// <summary>Cherche la première occurrence d'un motif avant la limite indiquée.</summary>
    public long Chercher(long pos, long limite, ReadOnlySpan<byte> motif) {
        // Windows are 64 KiB plus the pattern length and advance by 64 KiB, so consecutive windows
        // overlap and a match that crosses a block boundary is still found.
        limite = Math.Min(limite, d.Longueur);
        var tampon = new byte[TailleBloc + motif.Length];
        for (; pos + motif.Length <= limite; pos += TailleBloc) {
            // Windows are cut at limite, so a match must end by it; a short window is the last
            // one, which ends the search.
            int n = (int)Math.Min(tampon.Length, limite - pos);
            Lire(pos, tampon.AsSpan(0, n));
            int i = tampon.AsSpan(0, n).IndexOf(motif);
            if (i >= 0) {
                return pos + i;
            }
            if (n < tampon.Length) {
                break;
            }
        }
        return -1;
    }
}
