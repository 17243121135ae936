/*
 * Draws the whole disk as one horizontal bar, placing each block from CarteSauvetage at an x
 * position and width proportional to its offset and size out of Carte.Total, coloured by its state
 * character.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SecteurFacile;

// La barre horizontale : tout le disque de gauche à droite.
sealed class BarreSauvetage : Control
{
    /// <summary>
    /// Set by the owner; while it is null or Total is 0, only the background is drawn.
    /// </summary>
    public CarteSauvetage? Carte;
    public static readonly IBrush NonEssaye = Ui.B("#21344E"),
        Sauve = Ui.B("#2FBF71"), EnCours = Ui.Jaune, Mauvais = Ui.Rouge;

    public override void Render(DrawingContext g)
    {
        double w = Bounds.Width, h = Bounds.Height;
        g.DrawRectangle(NonEssaye, null, new Rect(0, 0, w, h), 5, 5);
        if (Carte is null || Carte.Total <= 0) return;
        var blocs = Carte.Tout();
        // d'abord le lu d'un trait, puis le difficile, puis le mauvais : le plus grave reste visible
        foreach (char genre in "+*/-")
            foreach (var (debut, taille, etat) in blocs)
            {
                if (etat != genre) continue;
                // A block starting at half of Total starts at half the width. Its width is at
                // least 0.5 px for '+' and 1.5 px for the other states, so that a lone bad block
                // stays visible, and it is clipped at the right edge.
                double x = debut * w / Carte.Total;
                double l = Math.Max(etat == '+' ? 0.5 : 1.5, taille * w / Carte.Total);
                g.DrawRectangle(etat == '+' ? Sauve : etat == '-' ? Mauvais : EnCours,
                    null, new Rect(x, 0, Math.Min(l, w - x), h));
            }
    }
}
