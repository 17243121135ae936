/*
 * A real disk or volume of the machine, read and written through Win. Reads open the device
 * unbuffered, so every transfer goes through a sector-aligned buffer. Before writing to a whole
 * disk, each volume on it is flushed, locked and dismounted; a volume that another program holds
 * stops the write unless Forcer is set. FermerEcriture has Windows reread the disk and gives the
 * volumes back.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SecteurFacile;

/// <summary>Un vrai disque (numéro 0 ou plus) ou un lecteur (numéro -1), par Windows.</summary>
public sealed class DisquePhysique : IDisque
{
    private readonly string chemin;
    private readonly int numero;
    private readonly SafeFileHandle h;
    private SafeFileHandle? ecriture;
    /// <summary>
    /// The locked volumes; for a volume opened by itself, its only entry is the write handle.
    /// </summary>
    private readonly List<SafeFileHandle> verrous = [];

    /// <summary>Vrai secteur du disque, tel que Disques.Lister l'a lu ; 0 si inconnu.</summary>
    public int Physique { get; init; }
    /// <summary>Met hors service un lecteur même si un autre programme s'en sert.</summary>
    public bool Forcer { get; set; }
    /// <summary>Demandes de verrou faites à la dernière ouverture en écriture.</summary>
    public int EssaisDeVerrou { get; private set; }

    public string Nom { get; }
    public long Longueur { get; }
    public int TailleSecteur { get; }
    public int SecteurPhysique => Physique > 0 ? Physique : TailleSecteur;

    public DisquePhysique(string chemin, string nom, int numero)
    {
        this.chemin = chemin;
        this.numero = numero;
        Nom = nom;
        h = Win.Ouvrir(chemin, Win.GENERIC_READ);
        if (h.IsInvalid) throw Win.Erreur("Ouverture de " + nom);
        var (secteur, taille) = Win.Geometrie(h);
        TailleSecteur = secteur;
        Longueur = Win.Longueur(h);
        if (Longueur <= 0) Longueur = taille;
    }

    public unsafe void Lire(long pos, Span<byte> dest)
    {
        byte* b = (byte*)NativeMemory.AlignedAlloc((nuint)dest.Length, 4096);
        try
        {
            if (!Win.SetFilePointerEx(h, pos, out _, 0)) throw Win.Erreur(Nom + ", secteur " + pos / TailleSecteur);
            if (!Win.ReadFile(h, b, dest.Length, out int lus, IntPtr.Zero)) throw Win.Erreur(Nom + ", secteur " + pos / TailleSecteur);
            if (lus != dest.Length) throw new ErreurDisque(38, $"{Nom} : lecture au-delà de la fin du disque.");
            new Span<byte>(b, dest.Length).CopyTo(dest);
        }
        finally { NativeMemory.AlignedFree(b); }
    }

    /// <summary>
    /// Locks and dismounts every volume of the disk, then opens the disk itself for writing, write
    /// through; on a volume, the volume's own locked handle is the one written to.
    /// </summary>
    public void OuvrirEcriture()
    {
        if (ecriture != null) return;
        EssaisDeVerrou = 0;
        try
        {
            if (numero < 0) { ecriture = Verrouiller(chemin, Nom); return; }
            foreach (var v in Volumes.Lister().Where(v => v.Disque == numero)) Verrouiller(v.Chemin, v.Titre.Trim());
            ecriture = Win.Ouvrir(chemin, Win.GENERIC_READ | Win.GENERIC_WRITE, Win.FILE_FLAG_NO_BUFFERING | Win.FILE_FLAG_WRITE_THROUGH);
            if (ecriture.IsInvalid) throw Win.Erreur("Ouverture en écriture de " + Nom);
        }
        catch { FermerEcriture(); throw; }
    }

    /// <summary>
    /// Flushes the volume, asks for its lock up to ten times, 200 ms apart, and dismounts it.
    /// </summary>
    private SafeFileHandle Verrouiller(string volume, string nom)
    {
        var v = Win.Ouvrir(volume, Win.GENERIC_READ | Win.GENERIC_WRITE, Win.FILE_FLAG_NO_BUFFERING | Win.FILE_FLAG_WRITE_THROUGH);
        if (v.IsInvalid) throw Win.Erreur("Ouverture du lecteur " + nom);
        verrous.Add(v);
        Win.FlushFileBuffers(v);
        bool pris = false;
        for (int i = 0; i < 10 && !pris; i++)
        {
            EssaisDeVerrou++;
            pris = Win.Controle(v, Win.FSCTL_LOCK_VOLUME);
            if (!pris) Thread.Sleep(200);
        }
        if (!pris && !Forcer)
            throw new LecteurOccupe($"Le lecteur {nom} est utilisé par un autre programme : il ne peut pas être mis hors service. Rien n'a été écrit.");
        Win.Controle(v, Win.FSCTL_DISMOUNT_VOLUME);
        return v;
    }

    public unsafe void Ecrire(long pos, ReadOnlySpan<byte> donnees)
    {
        if (ecriture == null) throw new InvalidOperationException("écriture non préparée");
        byte* b = (byte*)NativeMemory.AlignedAlloc((nuint)donnees.Length, 4096);
        try
        {
            donnees.CopyTo(new Span<byte>(b, donnees.Length));
            if (!Win.SetFilePointerEx(ecriture, pos, out _, 0) || !Win.WriteFile(ecriture, b, donnees.Length, out int ecrits, IntPtr.Zero))
                throw Win.Erreur(Nom + ", écriture au secteur " + pos / TailleSecteur);
            if (ecrits != donnees.Length) throw new ErreurDisque(38, $"{Nom} : écriture au-delà de la fin du disque.");
        }
        finally { NativeMemory.AlignedFree(b); }
    }

    public void FermerEcriture()
    {
        if (numero >= 0 && ecriture != null)
        {
            if (!ecriture.IsInvalid) Win.Controle(ecriture, Win.IOCTL_DISK_UPDATE_PROPERTIES);
            ecriture.Dispose();
        }
        ecriture = null;
        foreach (var v in verrous)
        {
            Win.Controle(v, Win.FSCTL_UNLOCK_VOLUME);
            v.Dispose();
        }
        verrous.Clear();
    }

    public void Dispose()
    {
        FermerEcriture();
        h.Dispose();
    }
}
