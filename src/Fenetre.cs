/*
 * Builds the main window: a disk list on one side and tabbed pages for health, sectors, rescue,
 * file system and recovery, with a stop button and a status line. Changing the selected disk hands
 * it to every page through DisqueChange. Long disk jobs all go through Travailler, which allows
 * only one job at a time, runs it off the UI thread, refreshes the page every 250 ms and turns
 * cancellation or failure into a status text or a dialog. In demo mode the disk list is fixed and
 * Ouvrir returns simulated disks that keep their state between openings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Runtime.InteropServices;

namespace SecteurFacile;

public sealed class Fenetre : Window
{
    private readonly ListBox listeDisques;
    private readonly TextBlock etat;
    private readonly Button btnArret;
    /// <summary>
    /// Parallel to pages: index i in both lists belongs to the same tab, because AjouterOnglet adds
    /// to both together.
    /// </summary>
    private readonly List<Button> onglets = [];
    private readonly List<Control> pages = [];
    /// <summary>
    /// Simulated disks by disk number, kept so that reopening a demo disk returns the same object
    /// with the same damage and changes.
    /// </summary>
    private readonly Dictionary<int, FauxDisque> disquesDemo = [];
    /// <summary>
    /// Non-null exactly while a job runs; Occupe, the close handler and the stop button all depend
    /// on Travailler clearing it.
    /// </summary>
    private CancellationTokenSource? tache;
    /// <summary>
    /// Set once the user agrees to stop the job, so the second Close call is not cancelled again by
    /// Fermeture.
    /// </summary>
    private bool fermetureAcceptee;
    /// <summary>
    /// Assigned after construction; they must be set before the first selection change reaches
    /// DisqueChange.
    /// </summary>
    internal PageSante Sante = null!;
    internal PageSecteurs Secteurs = null!;
    internal PageSauvetage Sauvetage = null!;
    internal PageFichiers Fichiers = null!;
    internal PageRecuperation Recup = null!;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint etat);

    public List<InfoDisque> Disques { get; private set; } = [];
    public List<Volume> Volumes { get; private set; } = [];
    public InfoDisque? Choisi  => listeDisques.SelectedItem as InfoDisque;
    public bool Occupe  => tache != null;

    /// <summary>
    /// Lays out the disk list, the tabs and their pages, and the status line; the pages exist
    /// before the list gets its first disks. Once the window is open, the disks are read, then an
    /// automatic repair or the demo runs.
    /// </summary>
    public Fenetre()
    {
        Title = "Secteur Facile" + (Program.Demo ? " · démonstration" : "");
        Width = 1280; Height = 860; MinWidth = 960; MinHeight = 600;
        Background = Ui.Fond;

        listeDisques = new ListBox { Background = Ui.Creux, ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<InfoDisque>(ModeleDisque) };
        listeDisques.SelectionChanged += ListeDisquesSelectionChange;
        var relire = Ui.Bouton("Relire la liste des disques", null, aide: "Après avoir branché ou rebranché un disque (F5).");
        relire.Click += RelireClic;
        relire.HorizontalAlignment = HorizontalAlignment.Stretch;
        var gauche = new DockPanel { Margin = new Thickness(12, 12, 0, 12) };
        var titreDisques = Ui.Texte("Disques", 15.5, true);
        titreDisques.Margin = new Thickness(2, 0, 0, 8);
        DockPanel.SetDock(titreDisques, Dock.Top);
        DockPanel.SetDock(relire, Dock.Bottom);
        relire.Margin = new Thickness(0, 8, 0, 0);
        gauche.Children.Add(titreDisques);
        gauche.Children.Add(relire);
        gauche.Children.Add(listeDisques);

        Sante = new PageSante(this);
        Secteurs = new PageSecteurs(this);
        Sauvetage = new PageSauvetage(this);
        Fichiers = new PageFichiers(this);
        Recup = new PageRecuperation(this);
        var barreOnglets = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var zone = new Panel { Margin = new Thickness(0, 12, 0, 0) };
        AjouterOnglet("Santé", Sante, "Ce que le disque dit de lui-même (SMART)", barreOnglets, zone);
        AjouterOnglet("Secteurs", Secteurs, "Tester la surface et réparer les secteurs abîmés", barreOnglets, zone);
        AjouterOnglet("Sauvetage", Sauvetage, "Copier un disque qui lâche vers une image ou un autre disque", barreOnglets, zone);
        AjouterOnglet("Système de fichiers", Fichiers, "Vérifier et réparer les lecteurs (chkdsk), réparer l'amorçage NTFS", barreOnglets, zone);
        AjouterOnglet("Récupération", Recup, "Retrouver des fichiers supprimés ou perdus", barreOnglets, zone);
        AjouterOnglet("Aide", PageAide(), "Dans quel ordre s'y prendre, et ce que chaque chose veut dire", barreOnglets, zone);
        var droite = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(barreOnglets, Dock.Top);
        droite.Children.Add(barreOnglets);
        droite.Children.Add(zone);

        etat = Ui.Texte("Prêt.", 13, false, Ui.Doux);
        btnArret = Ui.Bouton("Arrêter", Arreter, danger: true, aide: "Arrête le travail en cours. Ce qui est fait est gardé.");
        btnArret.IsVisible = false;
        var bas = new DockPanel { Background = Ui.Barre };
        var dansBas = Ui.Rangee(12, btnArret, etat);
        dansBas.Margin = new Thickness(12, 6);
        bas.Children.Add(dansBas);

        var grille = new Grid { ColumnDefinitions = new("300,*"), RowDefinitions = new("*,Auto") };
        grille.Children.Add(Ui.Dans(gauche, 0, 0));
        grille.Children.Add(Ui.Dans(droite, 0, 1));
        grille.Children.Add(Ui.Dans(bas, 1, 0, 2));
        Content = grille;

        Montrer(0);
        if (int.TryParse(Program.Option("--onglet"), out var onglet)) Montrer(onglet);
        Closing += Fermeture;
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.F5) Relire(); };
        Opened += async (_, _) =>
        {
            await ChargerDisques();
            if (int.TryParse(Program.Option("--reparer"), out var numero)) await ReparerAuto(numero, Program.Option("--serie") ?? "");
            else await PreparerDemo();
        };
    }

    /// <summary>
    /// Shows page n and highlights its tab, hiding all others; an index outside the tab range is
    /// ignored and leaves the display unchanged.
    /// </summary>
    public void Montrer(int n)
    {
        if (n < 0 || n >= pages.Count) return;
        for (var i = 0; i < pages.Count; i++)
        {
            pages[i].IsVisible = i == n;
            onglets[i].Background = i == n ? Ui.Accent : Ui.Panneau;
            onglets[i].Foreground = i == n ? Brushes.White : Ui.Encre;
            onglets[i].FontWeight = i == n ? FontWeight.SemiBold : FontWeight.Normal;
        }
    }

    private Control PageAide()
    {
        var p = new StackPanel { Spacing = 14, MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left };
        void Bloc(string titre, string texte) => p.Children.Add(
            Ui.Cadre(Ui.Colonne(6, Ui.Texte(titre, 15.5, true), Ui.Texte(texte, 13.5, false, Ui.Doux)), 14));

        Bloc("Dans quel ordre s'y prendre",
            "1. Santé : regarde ce que le disque dit de lui-même.\n" +
            "2. S'il y a des données importantes dessus et qu'il est « à surveiller » ou « en danger », fais d'abord un Sauvetage vers un autre disque. Une réparation fait travailler le disque : mieux vaut avoir une copie avant.\n" +
            "3. Secteurs : teste toute la surface, puis répare les secteurs abîmés.\n" +
            "4. Système de fichiers : fais réparer le lecteur par Windows une fois les secteurs traités.\n" +
            "5. Récupération : pour ravoir des fichiers supprimés, ou ceux d'un lecteur devenu illisible.");
        Bloc("Ce que « réparer un secteur » veut dire",
            "Un disque dur garde des secteurs de réserve. Quand un secteur devient illisible, il attend qu'on écrive dessus pour le remplacer par un secteur de réserve. " +
            "Secteur Facile relit chaque secteur abîmé plusieurs fois : s'il finit par se lire, son contenu est réécrit et rien n'est perdu. " +
            "Sinon des zéros sont écrits dessus, ce qui force le remplacement. Le contenu de ce secteur-là était déjà perdu.");
        Bloc("Ce qu'aucun logiciel ne peut faire",
            "Un disque qui claque, qui ne tourne plus, qui n'est plus vu par le PC ou dont la tête est brisée a une panne mécanique ou électronique. Aucun programme ne répare ça : il faut un laboratoire de récupération. " +
            "Si le disque fait des bruits anormaux, éteins-le et ne le force pas.");
        Bloc("Les protections",
            "Le disque où Windows est installé ne peut pas être modifié par Secteur Facile. Avant d'écrire, chaque lecteur du disque est verrouillé : si un fichier est ouvert dessus, rien n'est écrit tant que tu n'as pas fermé ce qui s'en sert (ou accepté de mettre le lecteur hors service de force). " +
            "Le sauvetage refuse d'écrire sur le disque qu'il est en train de sauver. Tout ce qui est fait est noté dans Documents\\Secteur Facile\\Journaux.");
        return new ScrollViewer { Content = p };
    }

    /// <summary>
    /// Reloads disks and volumes, then reselects: first the disk with the previously chosen number,
    /// else the first non-system disk with Plateaux true, else any non-system disk, else the first
    /// disk. If listing throws, the previous lists are kept and only a dialog is shown.
    /// </summary>
    public async Task ChargerDisques()
    {
        var garde = Choisi?.Numero;
        if (Program.Demo)
        {
            Disques =
            [
                new(0, "demo0", "Samsung SSD 990 PRO 2TB", "S0", "NVMe", false, 268435456L, 512, 4096, false, true),
                new(1, "demo1", "ST4000DM004 (exemple abîmé)", "S1", "SATA", false, 268435456L, 512, 4096, true, false),
                new(2, "demo2", "WD Elements (exemple neuf)", "S2", "USB", false, 335544320L, 512, 4096, true, false)
            ];
            Volumes = [];
        }
        else
        {
            etat.Text = "Lecture de la liste des disques…";
            try
            {
                (Disques, Volumes) = await Task.Run(() => (Disques: SecteurFacile.Disques.Lister(), Volumes: SecteurFacile.Volumes.Lister()));
            }
            catch (Exception e) { await Dialogues.Info(this, "Impossible de lister les disques : " + e.Message); }
            // The status is left alone while a job runs, so its progress text is not replaced.
            if (!Occupe) etat.Text = "Prêt.";
        }
        listeDisques.ItemsSource = Disques;
        listeDisques.SelectedItem = Disques.FirstOrDefault(d => d.Numero == garde)
                                    ?? Disques.FirstOrDefault(d => !d.Systeme && d.Plateaux == true)
                                    ?? Disques.FirstOrDefault(d => !d.Systeme) ?? Disques.FirstOrDefault();
    }

    private void DisqueChange()
    {
        var d = Choisi;
        Sante.Disque(d);
        Secteurs.Disque(d);
        Sauvetage.Disque(d);
        Fichiers.Disque(d);
        Recup.Disque(d);
    }

    /// <summary>
    /// Outside demo mode every call opens the real disk. In demo mode the simulated disk is built
    /// once and cached.
    /// </summary>
    public IDisque Ouvrir(InfoDisque d)
    {
        if (!Program.Demo) return SecteurFacile.Disques.Ouvrir(d);
        if (!disquesDemo.TryGetValue(d.Numero, out var f))
        {
            f = new FauxDisque((int)d.Taille, d.Numero);
            if (d.Numero == 1)
            {
                // Fixed seed, so disk 1 gets the same damaged positions on every run.
                var rng = new Random(3);
                for (var i = 0; i < 9; i++)
                {
                    var pos = (long)rng.Next(60000, 480000);
                    f.Durs.Add(pos);
                    // For i = 0, 3 and 6 the next position is added as well, giving 9 entries in
                    // Durs plus 3 adjacent pairs.
                    if (i % 3 == 0) f.Durs.Add(pos + 1);
                }
                for (var i = 0; i < 5; i++) f.Faibles[rng.Next(100000, 500000)] = 3;
                f.Morts.Add(301234);
                for (var i = 0; i < 40; i++) f.Lents[rng.Next(0, 256)] = rng.Next(25, 260);
                // Entries 150 to 157 grow by 90 each: 30, 120, 210 and so on up to 660.
                for (var i = 150; i < 158; i++) f.Lents[i] = 30 + (i - 150) * 90;
            }
            else
            {
                // A fresh Random seeded with i each time, so the 20 positions are the same on
                // every run; equal draws overwrite one another.
                for (var i = 0; i < 20; i++) f.Lents[new Random(i).Next(0, 320)] = 25;
            }
            disquesDemo[d.Numero] = f;
        }
        return f;
    }

    /// <summary>
    /// Matches on disk number and exact start offset; returns null when no listed volume starts
    /// there.
    /// </summary>
    public Volume? VolumeDe(InfoDisque d, long debut) => Volumes.FirstOrDefault(v => v.Disque == d.Numero && v.Debut == debut);

    public Task Info(string texte) => Dialogues.Info(this, texte);

    /// <summary>
    /// A disk that disappeared gets a reconnect explanation; an AggregateException is unwrapped to
    /// its inner exception, repeatedly if nested; any other exception shows only its message.
    /// </summary>
    public static string MessageErreur(Exception e) => e switch
    {
        ErreurDisque { Disparu: true } => "Le disque ne répond plus : il a décroché (câble, alimentation, boîtier USB) ou a été débranché.\n\nVérifie le branchement, clique « Relire la liste des disques », puis recommence. Ce qui a déjà été fait est gardé.\n\nDétail : " + e.Message,
        AggregateException { InnerException: { } i } => MessageErreur(i),
        _ => e.Message
    };

    /// <summary>
    /// Returns null when another job is running or the job failed (after showing the error),
    /// "Arrêté." when it was cancelled, otherwise the job's own text, which also becomes the
    /// status.
    /// </summary>
    public async Task<string?> Travailler(string nom, Func<CancellationToken, string> travail, Action? rafraichir)
    {
        if (tache != null)
        {
            await Info("Un autre travail est déjà en cours. Attends qu'il finisse, ou clique « Arrêter » en bas.");
            return null;
        }
        tache = new CancellationTokenSource();
        etat.Text = nom;
        btnArret.IsVisible = true;
        listeDisques.IsEnabled = false;
        // The flags set here are reset after the job, on every outcome, because exceptions are
        // caught into erreur rather than leaving the method.
        SetThreadExecutionState(0x80000001);
        var minuteur = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Runs on the UI thread; refresh errors are swallowed so a failing refresh cannot stop the
        // timer or the job.
        minuteur.Tick += (_, _) => { try { rafraichir?.Invoke(); } catch { } };
        minuteur.Start();
        string? resultat = null;
        Exception? erreur = null;
        var jeton = tache.Token;
        try { resultat = await Task.Run(() => travail(jeton)); }
        catch (Exception e) { erreur = e; }
        minuteur.Stop();
        SetThreadExecutionState(0x80000000);
        // One last refresh after the timer stops, so the page shows the final state and not the
        // state up to 250 ms earlier.
        try { rafraichir?.Invoke(); } catch { }
        tache.Dispose();
        // Cleared before any dialog, so the close handler's wait loop ends as soon as the job
        // returns.
        tache = null;
        btnArret.IsVisible = false;
        listeDisques.IsEnabled = true;
        if (erreur is OperationCanceledException) resultat = "Arrêté.";
        else if (erreur != null)
        {
            etat.Text = "Arrêté sur une erreur.";
            await Info(MessageErreur(erreur));
            return null;
        }
        etat.Text = resultat ?? "Prêt.";
        return resultat;
    }

    public void Etat(string texte) => etat.Text = texte;

    /// <summary>
    /// Proceeds only if the disk with this number exists and its serial matches after trimming,
    /// ignoring case; an empty serial always refuses. It then selects the disk, shows tab 1, waits
    /// 300 ms and starts the sector job.
    /// </summary>
    public async Task ReparerAuto(int numero, string serie)
    {
        await ChargerDisques();
        var d = Disques.FirstOrDefault(x => x.Numero == numero);
        if (d == null || string.IsNullOrWhiteSpace(serie) || !d.Serie.Trim().Equals(serie.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            await Info($"Le disque {numero} n'a pas le numéro de série attendu ({serie}) : rien n'est lancé.");
            return;
        }
        listeDisques.SelectedItem = d;
        Montrer(1);
        await Task.Delay(300);
        Secteurs.EssaisParSecteur(2);
        await Secteurs.Lancer(true, false);
    }

    /// <summary>
    /// The page indexes follow the order in which tabs were added; only the visible page runs its
    /// demo, after selecting simulated disk 1.
    /// </summary>
    public async Task PreparerDemo()
    {
        if (!Program.Demo) return;
        await Task.Delay(300);
        listeDisques.SelectedItem = Disques.FirstOrDefault(d => d.Numero == 1);
        if (pages[0].IsVisible) Sante.Demo();
        if (pages[1].IsVisible) await Secteurs.Lancer(true, false);
        if (pages[2].IsVisible) await Sauvetage.Demo();
        if (pages[4].IsVisible) await Recup.Demo(Program.Option("--image"));
    }

    private void ListeDisquesSelectionChange(object? sender, SelectionChangedEventArgs e) => DisqueChange();

    private void Relire() => _ = ChargerDisques();

    /// <summary>
    /// n is taken before the page is added, so it equals the new page's index in pages and onglets
    /// and the click handler shows the matching page.
    /// </summary>
    private void AjouterOnglet(string nom, Control page, string aide, StackPanel barreOnglets, Panel zone)
    {
        var n = pages.Count;
        var bouton = new Button
        {
            Content = nom,
            Padding = new Thickness(16, 9),
            CornerRadius = new CornerRadius(8, 8, 0, 0),
            FontSize = 14
        };
        ToolTip.SetTip(bouton, aide);
        bouton.Click += (_, _) => Montrer(n);
        onglets.Add(bouton);
        barreOnglets.Children.Add(bouton);
        page.IsVisible = false;
        pages.Add(page);
        zone.Children.Add(page);
    }

    private void Arreter() => tache?.Cancel();

    private async void RelireClic(object? sender, EventArgs e) => await ChargerDisques();

    /// <summary>
    /// With a job running, the first close is cancelled and the user is asked; on agreement the job
    /// is cancelled and the handler polls every 100 ms until Travailler clears tache, then closes
    /// again.
    /// </summary>
    private async void Fermeture(object? sender, WindowClosingEventArgs e)
    {
        if (tache == null || fermetureAcceptee) return;
        e.Cancel = true;
        if (!await Dialogues.Question(this, "Un travail est en cours sur un disque. L'arrêter et fermer ?", "Arrêter et fermer", "Continuer le travail", true)) return;
        tache?.Cancel();
        while (tache != null) await Task.Delay(100);
        fermetureAcceptee = true;
        Close();
    }

    /// <summary>
    /// Item template for the disk list: title, then a detail line in orange for the system disk; a
    /// null item renders nothing.
    /// </summary>
    private static Control? ModeleDisque(InfoDisque? d, INameScope portee)
    {
        if (d == null) return null;
        var p = new StackPanel { Margin = new Thickness(2, 5) };
        p.Children.Add(Ui.Texte(d.Titre, 13.5, true));
        p.Children.Add(Ui.Texte(d.Detail, 12, false, d.Systeme ? Ui.Orange : Ui.Doux));
        return p;
    }
}
