/*
 * Draws a surface map of up to 6000 square cells, one per entry of Surface.Carte, coloured by
 * their Etat value through Couleurs over a rounded background; defective cells also get an inner
 * red square.
 */
using Avalonia;
using Avalonia.Media;

namespace SecteurFacile;

/// <summary>Le carré d'un secteur de la grille.</summary>
sealed class CarteSurface : Avalonia.Controls.Control
{
    public Surface? Surface;

    public override void Render(DrawingContext g)
    {
        double largeur = Bounds.Width, hauteur = Bounds.Height;
        g.DrawRectangle(Ui.Creux, null, new Rect(0, 0, largeur, hauteur), 6, 6);

        int taille = 22;
        // Shrinks cells from 22 px, stopping at 3 px, until 6000 fit inside an 8 px margin; an
        // 800×600 area settles at 8 px, giving 98 columns by 73 rows.
        while (taille > 3 && ((int)((largeur - 16) / taille)) * ((int)((hauteur - 16) / taille)) < Surface.Cases)
            taille--;
        int colonnes = Math.Max(1, (int)((largeur - 16) / taille));
        double x0 = 8 + (largeur - 16 - colonnes * taille) / 2;

        var cases = Surface?.Carte;
        for (int n = 0; n < Surface.Cases; n++)
        {
            // With no surface set, every cell is drawn as not tested.
            var etat = cases == null ? Etat.NonTeste : cases[n];
            var rectangle = new Rect(x0 + n % colonnes * taille, 8 + n / colonnes * taille,
                taille - 1, taille - 1);
            // When even 3 px cells do not fit, drawing stops at the first cell past the bottom
            // edge.
            if (rectangle.Bottom > hauteur) break;
            g.DrawRectangle(Couleurs[(int)etat], null, rectangle);
            if (etat == Etat.Irreparable)
                g.DrawRectangle(Ui.Rouge, null, rectangle.Deflate(Math.Max(1, taille / 5)));
        }
    }

    public static readonly IBrush[] Couleurs =
    {
        Ui.B("#21344E"), Ui.B("#2FBF71"), Ui.B("#8FD694"), Ui.Jaune, Ui.Orange,
        Ui.B("#E8703A"), Ui.B("#39B8E8"), Ui.B("#A98BF0"), Ui.Rouge, Ui.B("#FFFFFF"),
    };
}
