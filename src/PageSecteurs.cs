/*
 * Builds the sector test page from a panel of options and buttons, a surface map, a legend,
 * progress text, a result line and a log list. Disque resets everything for a newly chosen disk.
 * Lancer reads the options into an OptionsSurface, creates a fresh Surface, wires its log and
 * locked-drive callbacks, and hands the scan to f.Travailler with Rafraichir as the progress
 * callback. Rafraichir, Legende and the Pause button only act on that current Surface, so they
 * have nothing to show or change until Lancer has set one.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace SecteurFacile;

// ---------------------------------------------------------------------
//  Secteurs : test et réparation du disque, secteur par secteur
// ---------------------------------------------------------------------
sealed class PageSecteurs : UserControl
{
    readonly Fenetre f;
    readonly CarteSurface carte = new() { MinHeight = 220 };
    readonly TextBlock titre = Ui.Texte("", 15.5, true);
    readonly TextBlock avancement = Ui.Texte("", 13.5);
    readonly TextBlock resultat = Ui.Texte("", 14, true);
    /// <summary>
    /// Start and end of the zone to scan, as whole percentages of the disk size from 0 to 100.
    /// </summary>
    readonly NumericUpDown de = Pourcent(0), a = Pourcent(100);
    /// <summary>
    /// Lancer maps the selected index to the attempt count (0→3, 2→10, 3→30, anything else→5), so
    /// the order of these entries must match that mapping.
    /// </summary>
    readonly ComboBox essais = new() {
        ItemsSource = new[] { "3 essais par secteur", "5 essais par secteur", "10 essais par secteur", "30 essais par secteur" },
        SelectedIndex = 1 };
    readonly CheckBox remplacer = new() { Content = "Remplacer les secteurs qui restent illisibles", IsChecked = true },
        rafraichir = new() { Content = "Rafraîchir aussi les blocs très lents", IsChecked = false };
    /// <summary>
    /// Backing store for the log list; Lancer keeps it to at most 3000 lines by dropping the
    /// oldest.
    /// </summary>
    readonly ObservableCollection<string> lignes = new();
    readonly ListBox journal = new() { Background = Ui.Creux, FontSize = 12.5, Height = 130 };
    /// <summary>
    /// One label per legend entry, with the same index as CarteSurface.Couleurs and the cases in
    /// Legende; each Tag keeps the bare title so a count can be appended again on every refresh.
    /// </summary>
    readonly TextBlock[] legendes = new TextBlock[10];
    readonly Button btnPause;
    /// <summary>
    /// Elapsed time of the current run; Lancer restarts and stops it, and Rafraichir reads it.
    /// </summary>
    readonly System.Diagnostics.Stopwatch chrono = new();

    /// <summary>
    /// Surface of the current or last run; it is null before the first run and again after Disque
    /// switches disks.
    /// </summary>
    Surface? surface;
    InfoDisque? disque;

    static NumericUpDown Pourcent(int v) => new()
    { Minimum = 0, Maximum = 100, Value = v, Increment = 1, FormatString = "0", Width = 118 };

    public PageSecteurs(Fenetre f)
    {
        this.f = f;
        journal.ItemsSource = lignes;
        ToolTip.SetTip(remplacer, "Des zéros sont écrits sur le secteur pour que le disque le remplace par un secteur de réserve. Ce que contenait ce secteur est perdu de toute façon, puisqu'il ne se lit plus.");
        ToolTip.SetTip(rafraichir, "Les blocs qui répondent très lentement sont relus puis réécrits à l'identique. Rien n'est perdu.");
        // Pause only flips the flag on the current Surface and relabels the button; with no
        // surface yet it does nothing.
        btnPause = Ui.Bouton("Pause", () =>
        {
            if (surface is null) return;
            surface.Pause = !surface.Pause;
            btnPause.Content = surface.Pause ? "Reprendre" : "Pause";
        });

        var actions = Ui.Rangee(8,
            Ui.Bouton("Tester (lecture seule)", () => Lancer(false),
                principal: true, aide: "Lit tout le disque et mesure chaque bloc. Rien n'est écrit : aucun risque."),
            Ui.Bouton("Tester et réparer", () => Lancer(true),
                danger: true, aide: "Teste, puis répare les secteurs abîmés trouvés."),
            btnPause);

        var zone = Ui.Rangee(8,
            Ui.Texte("Zone : de", 13, couleur: Ui.Doux), de,
            Ui.Texte("% à", 13, couleur: Ui.Doux), a,
            Ui.Texte("% du disque", 13, couleur: Ui.Doux));
        var options = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var c in new Control[] { zone, essais, remplacer, rafraichir })
        {
            c.Margin = new(0, 4, 22, 4);
            c.VerticalAlignment = VerticalAlignment.Center;
            options.Children.Add(c);
        }

        var legende = new WrapPanel { Orientation = Orientation.Horizontal };
        var titres = new[] { "Pas encore testé", "Rapide", "Bon", "Lent", "Très lent", "Faible", "Réparé", "Remplacé", "Illisible", "Irréparable" };
        for (int i = 0; i < 10; i++)
        {
            legendes[i] = Ui.Texte(titres[i], 12.5);
            legendes[i].Tag = titres[i];
            var pastille = new Border
            {
                Width = 13, Height = 13,
                Background = i == 9 ? Ui.Rouge : CarteSurface.Couleurs[i],
                BorderBrush = i == 9 ? Brushes.White : null,
                BorderThickness = new(i == 9 ? 2 : 0)
            };
            var ligne = Ui.Rangee(6, pastille, legendes[i]);
            ligne.Margin = new(0, 2, 18, 2);
            legende.Children.Add(ligne);
        }

        var panneau = Ui.Colonne(8, titre, actions, options);
        var grille = new Grid
        {
            RowDefinitions = new("Auto,*,Auto,Auto,Auto,Auto"),
            RowSpacing = 10
        };
        grille.Children.Add(Ui.Dans(Ui.Cadre(panneau), 0));
        grille.Children.Add(Ui.Dans(carte, 1));
        grille.Children.Add(Ui.Dans(legende, 2));
        grille.Children.Add(Ui.Dans(avancement, 3));
        grille.Children.Add(Ui.Dans(resultat, 4));
        grille.Children.Add(Ui.Dans(journal, 5));
        Content = grille;
    }

    /// <summary>
    /// Drops the previous run's surface and log so the map, legend and texts start empty, then
    /// titles the page; a system disk is marked as test only.
    /// </summary>
    public void Disque(InfoDisque? d)
    {
        disque = d;
        surface = null;
        carte.Surface = null;
        carte.InvalidateVisual();
        lignes.Clear();
        resultat.Text = "";
        avancement.Text = "";
        titre.Text = d is null
            ? "Aucun disque choisi"
            : d.Titre + " · " + Format.Taille(d.Taille) +
              (d.Systeme ? " · test seulement (disque de Windows)" : "");
        Legende();
    }

    void Legende()
    {
        for (int i = 0; i < 10; i++)
        {
            // Entry 0 never shows a count. Entry 8 is the bad sectors left untreated: for example,
            // 12 bad with 5 recovered, 3 replaced and 1 irreparable gives 3. Entry 6 adds
            // recovered and refreshed sectors, and the other entries read Surface.Compte.
            long n = surface is null ? 0 : i switch
            {
                0 => 0,
                8 => surface.SecteursMauvais - surface.Recuperes - surface.Remplaces - surface.Irreparables,
                6 => surface.Recuperes + surface.Rafraichis,
                7 => surface.Remplaces,
                9 => surface.Irreparables,
                _ => surface.Compte[i]
            };
            legendes[i].Text = (string)legendes[i].Tag! + (n > 0 ? " : " + Format.Nombre(n) : "");
            // Only the two last entries, unreadable and irreparable, turn bold, and only when
            // their count is above zero.
            legendes[i].FontWeight = n > 0 && i >= 8 ? FontWeight.Bold : FontWeight.Normal;
        }
    }

    /// <summary>
    /// Redraws the map, updates the legend counts and writes the progress line from the current
    /// Surface.
    /// </summary>
    void Rafraichir()
    {
        if (surface is null) return;
        carte.InvalidateVisual();
        Legende();
        // Max(1, …) keeps the divisions below from dividing by zero when Fin does not exceed
        // Debut, and the Clamp keeps the percentage between 0 and 100.
        long total = Math.Max(1, surface.Fin - surface.Debut);
        long fait = Math.Clamp(surface.Position - surface.Debut, 0, total);
        string reste = "";
        // The remaining time is shown only in the read phase and above 0.5 Mo/s. It is computed as
        // bytes left / 1048576 / speed, so 2 GiB left at 100 Mo/s gives about 20 seconds.
        if (surface.Phase == "Test de lecture" && surface.VitesseMo > 0.5)
            reste = " · reste environ " +
                    Format.Duree(TimeSpan.FromSeconds((total - fait) / 1048576.0 / surface.VitesseMo));
        // An empty Phase shows only the elapsed time; otherwise the line gives the percentage, the
        // current sector (Position divided by the disk's sector size) and the speed.
        avancement.Text = surface.Phase == ""
            ? "Durée : " + Format.Duree(chrono.Elapsed)
            : $"{surface.Phase} : {fait * 100.0 / total:0.0} % · secteur {Format.Nombre(surface.Position / disque!.Secteur)} · {surface.VitesseMo:0} Mo/s{reste} · depuis {Format.Duree(chrono.Elapsed)}";
    }

    /// <summary>
    /// Selects the attempts entry by index, using the same mapping that Lancer applies.
    /// </summary>
    public void EssaisParSecteur(int choix) => essais.SelectedIndex = choix;

    /// <summary>
    /// Runs a read-only test, or a test followed by repair; passing demander as false skips the
    /// confirmation dialog.
    /// </summary>
    public async Task Lancer(bool reparer, bool demander = true)
    {
        var d = disque;
        // Nothing starts without a disk or while another job runs, and only the busy case tells
        // the user.
        if (d is null || f.Occupe) { if (f.Occupe) await f.Info("Un autre travail est déjà en cours."); return; }
        // On the system disk, repair is refused before any confirmation is asked.
        if (reparer && d.Systeme)
        {
            await f.Info("C'est le disque où Windows est installé : il peut être testé, mais pas réparé pendant que Windows tourne dessus.\n\nPour le réparer, branche-le comme deuxième disque dans un autre PC et lance Secteur Facile là-bas.");
            return;
        }
        if (reparer && demander && !await Dialogues.Question(f,
            "Tester et réparer " + d.Titre + " ?\n\n" +
            "• Le disque est d'abord lu en entier, puis seuls les secteurs abîmés sont réécrits.\n" +
            "• Pendant la réparation, les lecteurs de ce disque sont mis hors service : ferme les fichiers et les fenêtres qui s'en servent.\n" +
            "• Un secteur qui ne se lit plus du tout est remplacé : ce qu'il contenait est perdu (il l'était déjà).\n\n" +
            "S'il y a des données importantes sur ce disque, fais d'abord un Sauvetage.",
            "Tester et réparer", "Annuler", true)) return;

        // Empty boxes fall back to the full range of 0 to 100.
        double a0 = (double)(de.Value ?? 0), b0 = (double)(a.Value ?? 100);
        if (b0 <= a0) { await f.Info("La zone à tester est vide : le début doit être avant la fin."); return; }
        // Percentages become byte offsets: on a 1 000 000 000-byte disk, 10 % to 50 % gives 100
        // 000 000 to 500 000 000. An end of 100 % or more is passed as Fin 0 instead of the size,
        // and no log file is set in demo mode.
        var options = new OptionsSurface
        {
            Reparer = reparer,
            Tentatives = essais.SelectedIndex == 0 ? 3 : essais.SelectedIndex == 2 ? 10 : essais.SelectedIndex == 3 ? 30 : 5,
            Remplacer = remplacer.IsChecked ?? false,
            Rafraichir = rafraichir.IsChecked ?? false,
            Debut = (long)(d.Taille * a0 / 100),
            Fin = b0 >= 100 ? 0 : (long)(d.Taille * b0 / 100),
            FichierJournal = Program.Demo ? null : Path.Combine(Program.DossierDocuments, "Journaux",
                $"Secteurs disque {d.Numero} {DateTime.Now:yyyy-MM-dd HH-mm-ss}.txt")
        };
        // A new Surface for each run keeps counters from carrying over; s holds it for the
        // callbacks below.
        surface = new Surface();
        carte.Surface = surface;
        lignes.Clear();
        resultat.Text = "";
        btnPause.Content = "Pause";
        var s = surface;
        // Log lines can come from the worker, so they are posted to the UI thread, capped at 3000
        // lines and scrolled to the newest.
        s.Ligne += t => Dispatcher.UIThread.Post(() =>
        {
            lignes.Add(t);
            if (lignes.Count > 3000) lignes.RemoveAt(0);
            journal.ScrollIntoView(lignes.Count - 1);
        });
        // The calling thread blocks until the user answers the force dialog on the UI thread, and
        // the dialog's answer is returned.
        s.LecteurOccupe = mesg => Dispatcher.UIThread.InvokeAsync(() => Dialogues.Question(f,
                mesg.Replace(" Rien n'a été écrit.", "") + "\n\nSi tu ne trouves pas ce qui le tient ouvert (c'est souvent l'antivirus ou l'indexation de Windows), Secteur Facile peut le mettre hors service de force, comme le fait la réparation de Windows. Un programme qui avait un fichier ouvert sur ce lecteur perdra ce qu'il n'a pas enregistré.",
                "Forcer et réparer", "Annuler la réparation", true)).GetAwaiter().GetResult();
        chrono.Restart();
        // The disk handle is opened inside the job and disposed when s.Lancer returns.
        string? r = await f.Travailler((reparer ? "Test et réparation de " : "Test de ") + d.Titre + "…",
            ct => { using var disque = f.Ouvrir(d); return s.Lancer(disque, options, ct); }, Rafraichir);
        chrono.Stop();
        // A null result leaves the result line and the log untouched.
        if (r is null) return;
        string bilan = "";
        // The advice added depends on the mode: repair is suggested after a test on a non-system
        // disk, replacing the drive after irreparable sectors, and a file system check after
        // repairs.
        if (!reparer && s.SecteursMauvais > 0)
            bilan = d.Systeme ? "" : "  Clique « Tester et réparer » pour les traiter.";
        else if (reparer && s.Irreparables > 0)
            bilan = "  Des secteurs résistent : le disque n'a plus de réserve ou il lâche. Sauve tes données et remplace-le.";
        else if (reparer && s.Recuperes + s.Remplaces > 0)
            bilan = "  Passe maintenant à l'onglet Système de fichiers pour faire vérifier le lecteur.";
        resultat.Text = r + bilan;
        // Green means no bad sectors; orange means irreparable sectors remain or the run was only
        // a test; otherwise Ui.Encre is used.
        resultat.Foreground = s.SecteursMauvais == 0 ? Ui.Vert : s.Irreparables > 0 || !reparer ? Ui.Orange : Ui.Encre;
        // The log file path is listed only when a file was set and bad sectors were found.
        if (options.FichierJournal is not null && s.SecteursMauvais > 0)
            lignes.Add("Journal complet : " + options.FichierJournal);
    }
}
