/*
 * One file found by a recovery scan, from an NTFS record or from a signature, as the Récupération
 * list shows and ticks it. Coche tells the list when code changes it, so the check boxes follow
 * "Cocher tout ce qui est affiché" and "Tout décocher".
 */
using System.ComponentModel;

namespace SecteurFacile;

/// <summary>Un fichier retrouvé sur le disque.</summary>
public sealed class Fichier : INotifyPropertyChanged
{
    private bool coche;

    public string Nom { get; set; } = "";
    /// <summary>Dossiers séparés par des barres obliques inverses ; vide à la racine.</summary>
    public string Dossier { get; set; } = "";
    public string Chemin => Dossier == "" ? Nom : Dossier + "\\" + Nom;
    /// <summary>-1 quand la taille est inconnue.</summary>
    public long Taille { get; set; } = -1;
    /// <summary>Position sur le disque d'un fichier retrouvé par sa signature, -1 sinon.</summary>
    public long Debut { get; set; } = -1;
    public string Etat { get; set; } = "";
    public bool Supprime { get; set; }
    /// <summary>Position sur le disque de sa fiche NTFS.</summary>
    public long Fiche { get; set; }
    public long Numero { get; set; }
    public long Parent { get; set; }
    public ushort SeqParent { get; set; }
    public ushort Seq { get; set; }
    public ulong Journal { get; set; }
    public bool ListeAttributs { get; set; }
    public DateTime Date { get; set; }

    public bool Coche
    {
        get => coche;
        set
        {
            if (coche == value) return;
            coche = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Coche)));
        }
    }

    public string TailleTexte => Taille < 0 ? "" : Format.Taille(Taille);
    public string DateTexte => Date == default ? "" : Date.ToString("yyyy-MM-dd HH:mm", Format.Fr);

    public event PropertyChangedEventHandler? PropertyChanged;
}
