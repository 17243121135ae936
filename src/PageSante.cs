/*
 * Shows a drive's health report. Disque reads the chosen drive off the UI thread through
 * Sante.Lire; in demo mode, Demo instead fills two 512-byte tables and passes them to
 * Sante.Interpreter. Both paths end in Montrer, which clears the shared panel and rebuilds it from
 * a Bilan. It draws a coloured verdict badge with the drive's details and key facts, then, only
 * when the report is available, the remarks and a table with one row per attribute.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SecteurFacile;

/// <summary>
/// Le carnet de santé d'un disque (technologie SMART).
///
/// Valeur, Pire et Seuil sont des notes données par le fabricant ;
/// le vrai nombre d'erreurs est le chiffre « brut ».
/// </summary>
sealed class PageSante : UserControl
{
    readonly Fenetre f;
    /// <summary>
    /// Every display path clears and refills this panel; the constructor wraps it in a scroll view
    /// so long tables stay reachable.
    /// </summary>
    readonly StackPanel contenu = new() { Spacing = 12 };
    /// <summary>
    /// The drive chosen last: Demo reads it, and Disque compares against it to notice a newer
    /// choice.
    /// </summary>
    InfoDisque? disque;

    public PageSante(Fenetre f)
    {
        this.f = f;
        Content = new ScrollViewer { Content = contenu };
    }

    /// <summary>
    /// Records the choice before any await and shows a placeholder while reading. Any exception
    /// from the read becomes a Bilan carrying only the message as Raison.
    /// </summary>
    public async void Disque(InfoDisque? d)
    {
        disque = d;
        contenu.Children.Clear();
        if (d == null)
        { contenu.Children.Add(Ui.Texte("Aucun disque choisi.", 14, false, Ui.Doux)); return; }
        if (Program.Demo)
        { Demo(); return; }

        contenu.Children.Add(Ui.Texte("Lecture du carnet de santé…", 14, false, Ui.Doux));
        Bilan b;
        try { b = await Task.Run(() => Sante.Lire(d.Chemin)); }
        catch (Exception e) { b = new Bilan { Raison = e.Message }; }
        // If another drive was chosen while this read ran, the newer call already owns the panel,
        // so this stale result is dropped.
        if (disque == d) Montrer(d, b);
    }

    /// <summary>Aperçu d'écran : deux carnets imités, selon le disque choisi.</summary>
    public void Demo()
    {
        if (disque == null) return;
        // Drive number 1 gets the first list of tuples, any other drive the second; the third
        // tuple item goes only into the thresholds table.
        var donnees = new byte[512]; var seuils = new byte[512];
        (int id, int val, int seuil, long brut)[] ds = disque.Numero == 1
            ? new (int, int, int, long)[] {
                (1, 78, 6, 61234567), (3, 96, 0, 0), (4, 99, 20, 1873), (5, 98, 10, 16),
                (7, 82, 45, 152345678), (9, 71, 0, 25911), (10, 100, 97, 0), (12, 99, 20, 1202),
                (187, 92, 0, 8), (188, 100, 0, 0), (193, 62, 0, 77410), (194, 41, 0, 41),
                (197, 100, 0, 15), (198, 100, 0, 15), (199, 200, 0, 0) }
            : new (int, int, int, long)[] {
                (1, 83, 6, 1234567), (3, 97, 0, 0), (4, 100, 20, 212), (5, 100, 10, 0),
                (7, 88, 45, 4567890), (9, 96, 0, 3120), (10, 100, 97, 0), (12, 100, 20, 198),
                (187, 100, 0, 0), (193, 99, 0, 2210), (194, 34, 0, 34), (197, 100, 0, 0),
                (198, 100, 0, 0), (199, 200, 0, 0) };
        for (int i = 0; i < ds.Length; i++)
        {
            // Entries are 12 bytes long and start at offset 2. Each holds the id at +0, the
            // constant 50 at +1, the value at +3, the value minus 3 (at least 1) at +4, and six
            // raw bytes at +5 to +10. The thresholds table holds the id and the threshold at the
            // same offsets; for example, entry 3 starts at 38.
            int t = 2 + i * 12;
            donnees[t] = (byte)ds[i].id; donnees[t + 1] = 50;
            donnees[t + 3] = (byte)ds[i].val; donnees[t + 4] = (byte)Math.Max(1, ds[i].val - 3);
            // The raw count is stored lowest byte first: 1873 (0x0751) becomes 0x51, then 0x07,
            // then zeros.
            for (int k = 0; k < 6; k++) donnees[t + 5 + k] = (byte)(ds[i].brut >> 8 * k);
            seuils[t] = (byte)ds[i].id; seuils[t + 1] = (byte)ds[i].seuil;
        }
        var b = new Bilan();
        Sante.Interpreter(b, donnees, seuils);
        Montrer(disque, b);
    }

    void Montrer(InfoDisque d, Bilan b)
    {
        contenu.Children.Clear();

        // Only these three verdict strings get a colour; any other string falls back to the muted
        // brush.
        var couleur = b.Verdict switch { "Bon" => Ui.Vert, "À surveiller" => Ui.Jaune,
                                         "En danger" => Ui.Rouge, _ => Ui.Doux };
        var badge = new Border
        {
            Background = couleur, CornerRadius = new(8), Padding = new(18, 12),
            MinWidth = 150,
            Child = new TextBlock { Text = b.Disponible ? b.Verdict : "Inconnu",
                                    FontSize = 20, FontWeight = FontWeight.Bold,
                                    Foreground = Ui.Creux,
                                    HorizontalAlignment = HorizontalAlignment.Center },
        };

        var faits = new List<string>();
        // Temperatures outside 1 to 99 °C are left out.
        if (b.Temperature is int tp && tp is > 0 and < 100) faits.Add($"{b.Temperature} °C");
        if (b.Heures is long h && h > 0)
        {
            // A year counts as 8766 hours and a month as 730, so 25911 hours gives 2 years and 11
            // months; under one year no bracket is added.
            long ans = h / 8766, mois = (h % 8766) / 730;
            faits.Add($"{Format.Nombre(h)} heures de marche" +
                $"{(ans > 0 ? $" ({ans} an{(ans > 1 ? "s" : "")}" + (mois > 0 ? $" et {mois} mois" : "") + " allumé)" : "")}");
        }
        // Replaced and pending counts appear only when the report could be read.
        if (b.Disponible) faits.Add($"{Format.Nombre(b.Realloues)} secteur(s) remplacé(s), {Format.Nombre(b.EnAttente)} en attente");

        var tete = new Grid { ColumnDefinitions = new("Auto,*") };
        tete.Children.Add(Ui.Dans(badge, 0, 0));
        var libelle = Ui.Colonne(4, Ui.Texte(d.Titre, 17, true),
            Ui.Texte(d.Detail + (d.Serie != "" ? " · n° de série " + d.Serie : ""), 13, false, Ui.Doux),
            Ui.Texte(string.Join(" · ", faits), 13.5));
        libelle.Margin = new(18, 0, 0, 0);
        tete.Children.Add(Ui.Dans(libelle, 0, 1));
        contenu.Children.Add(Ui.Cadre(tete));

        // An unreadable report stops after the header and shows only its reason.
        if (!b.Disponible) { contenu.Children.Add(Ui.Cadre(Ui.Texte(b.Raison))); return; }

        var remarques = new StackPanel { Spacing = 6 };
        foreach (var r in b.Remarques) remarques.Children.Add(Ui.Texte("•  " + r, 13.5));
        contenu.Children.Add(Ui.Cadre(remarques));

        // Le tableau : une ligne par attribut, avec la note, le pire, le seuil et le brut.
        var tableau = new Grid { ColumnDefinitions = new("44,*,70,70,70,150,120") };
        string[] titres = { "N°", "Mesure", "Valeur", "Pire", "Seuil", "Chiffre brut", "État" };
        tableau.RowDefinitions.Add(new(GridLength.Auto));
        for (int c = 0; c < titres.Length; c++)
        {
            var t = Ui.Texte(titres[c], 12, true, Ui.Doux);
            t.Margin = new(0, 0, 0, 8);
            // Columns 2 to 5 hold numbers and are right-aligned in the header and in the rows
            // alike; the state column gets an extra left gap.
            if (c >= 2 && c <= 5) t.HorizontalAlignment = HorizontalAlignment.Right;
            if (c == 6) t.Margin = new(18, 0, 0, 8);
            tableau.Children.Add(Ui.Dans(t, 0, c));
        }
        int ligne = 1;
        foreach (var a in b.Attributs)
        {
            tableau.RowDefinitions.Add(new(GridLength.Auto));
            // "câble" shares the warning yellow; any state not listed counts as good and is green.
            var couleurEtat = a.Etat switch { "danger" => Ui.Rouge, "alerte" or "câble" => Ui.Jaune, _ => Ui.Vert };
            // The raw column keeps the low 48 bits, the six bytes of a raw counter, except for ids
            // 190 and 194, where only the low byte is shown.
            Control[] cols =
            {
                Ui.Texte(a.Id.ToString(), 13, false, Ui.Doux),
                Ui.Texte(a.Nom, 13.5),
                Ui.Texte(a.Valeur.ToString(), 13),
                Ui.Texte(a.Pire.ToString(), 13, false, Ui.Doux),
                Ui.Texte(a.Seuil > 0 ? a.Seuil.ToString() : "—", 13, false, Ui.Doux),
                Ui.Texte(Format.Nombre(a.Id is 190 or 194 ? a.Brut & 0xff : a.Brut & 0xFFFFFFFFFFFFL), 13),
                Ui.Texte(a.Etat switch { "danger" => "Mauvais", "alerte" => "À surveiller",
                                         "câble" => "Voir le câble", _ => "Bon" }, 13, true, couleurEtat),
            };
            for (int c = 0; c < cols.Length; c++)
            {
                cols[c].Margin = new(c == 6 ? 18 : 0, 4, 0, 4);
                if (c >= 2 && c <= 5) cols[c].HorizontalAlignment = HorizontalAlignment.Right;
                // Every cell carries the attribute's explanation as a tooltip, so hovering
                // anywhere on the row shows it.
                ToolTip.SetTip(cols[c], a.Explication);
                tableau.Children.Add(Ui.Dans(cols[c], ligne, c));
            }
            ligne++;
        }
        contenu.Children.Add(Ui.Cadre(tableau));
        contenu.Children.Add(Ui.Texte("Passe la souris sur une ligne pour savoir ce qu'elle mesure. Valeur, Pire et Seuil sont des notes données par le fabricant (plus haut = mieux) ; le chiffre brut est le vrai compteur.", 12, false, Ui.Doux));
    }
}
