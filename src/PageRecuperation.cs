/*
 * A page that recovers files from a drive, a whole disk or a disk image. Disque and OuvrirImage
 * fill the source list, and Analyser opens the chosen source in a background job through
 * f.Travailler. That job builds the full list tous, either from Ntfs.Analyser or from
 * Signatures.Analyser. Filtrer derives the shown list affiches from tous, the genre filter and the
 * name filter. The opened source stays in ouvert, tranche and ntfs after the analysis, so
 * Recuperer must come after a successful Analyser. Recuperer then copies every ticked entry
 * through Recuperation.Copier into a folder that must be on another disk.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform.Storage;

namespace SecteurFacile;

/// <summary>
/// Récupérer les fichiers supprimés, sur un lecteur ou dans une image de disque.
/// Deux façons de lire le disque : son système de fichiers (rapide, et on trouve les noms et
/// dossiers d'origine) ou une recherche par signatures, qui retrouve même les fichiers de la
/// formatation.
/// </summary>
internal sealed class PageRecuperation : UserControl
{
    private readonly Fenetre f;
    private readonly ComboBox sources = new() { Width = 520, PlaceholderText = "Où chercher" };
    /// <summary>
    /// Analyser reads the index directly: 0 is the quick NTFS table read, 1 passes true to
    /// Ntfs.Analyser for the deep search, and 2 uses signatures.
    /// </summary>
    private readonly ComboBox mode = new()
    {
        ItemsSource = new[] { "Rapide : lire la table des fichiers (NTFS)", "Profonde : chercher les fiches de fichiers partout (NTFS, lent)", "Par signatures : photos, vidéos, musique, documents (lent)" },
        SelectedIndex = 0,
        Width = 520,
    };
    /// <summary>
    /// The indices matter. Filtrer keeps only deleted entries for 0 and only present ones for 2.
    /// Analyser switches to 1 (all files) in some cases.
    /// </summary>
    private readonly ComboBox filtreGenre = new()
    {
        ItemsSource = new[] { "Fichiers supprimés", "Tous les fichiers", "Fichiers encore présents" },
        SelectedIndex = 0,
        Width = 210,
    };
    private readonly TextBox filtreNom = new() { Watermark = "Chercher dans les noms (ex. : .jpg, facture, Photos\\2023)", Width = 380 };
    private readonly ListBox liste = new() { Background = Ui.Creux };
    private readonly TextBlock titre = Ui.Texte("", 15.5, true, null),
                               compte = Ui.Texte("", 13, false, Ui.Doux),
                               avancement = Ui.Texte("", 13.5, false, null),
                               note = Ui.Texte("", 13, false, Ui.Orange);
    /// <summary>
    /// Sources from opened image files are kept here, so they survive every rebuild of the list
    /// done by Disque.
    /// </summary>
    private readonly List<Source> images = new();
    /// <summary>
    /// The name filter is debounced. Each keystroke restarts this timer, so Filtrer runs once, 350
    /// ms after the last key.
    /// </summary>
    private readonly DispatcherTimer attente = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// tous holds every result of the last analysis. affiches is the filtered subset bound to the
    /// list. Cocher ticks within affiches, while Recuperer collects ticks from tous.
    /// </summary>
    private List<Fichier> tous = new(), affiches = new();
    /// <summary>
    /// The header and every row share this definition, so their columns stay aligned.
    /// </summary>
    private const string Colonnes = "34,2*,3*,90,130,170";

    private InfoDisque? disque;
    /// <summary>
    /// ouvert is the opened device or image file, and Fermer disposes it. tranche is either the
    /// same object or a Tranche window over one partition of it. Copying reads from tranche.
    /// </summary>
    private IDisque? ouvert, tranche;
    private Ntfs? ntfs;
    /// <summary>
    /// This is -1 before any analysis, -2 for an image, and otherwise the disk number. Recuperer
    /// refuses a same-disk folder only when the value is 0 or more.
    /// </summary>
    private int disqueSource = -1;
    private readonly Stopwatch chrono = new();
    /// <summary>
    /// The lost-partition search writes this from the worker thread, and the progress callback of
    /// Analyser reads it.
    /// </summary>
    private double progresRecherche;

    public PageRecuperation(Fenetre f)
    {
        this.f = f;
        // With recycling off, every item gets a freshly built row from Ligne.
        liste.ItemTemplate = new FuncDataTemplate<Fichier>((x, _) => x == null ? null : Ligne(x), supportsRecycling: false);
        attente.Tick += (_, _) => { attente.Stop(); Filtrer(); };
        filtreNom.TextChanged += (_, _) => { attente.Stop(); attente.Start(); };
        filtreGenre.SelectionChanged += (_, _) => Filtrer();

        // En-tête du tableau
        var entete = new Grid { ColumnDefinitions = new(Colonnes), Margin = new(12, 0, 12, 0) };
        string[] entetes = ["", "Nom", "Dossier", "Taille", "Modifié le", "État"];
        for (int i = 0; i < entetes.Length; i++) entete.Children.Add(Ui.Dans(Ui.Texte(entetes[i], 12, true, Ui.Doux), 0, i));

        Content = new Grid
        {
            RowDefinitions = new("Auto,Auto,Auto,*,Auto"), RowSpacing = 8,
            Children =
            {
                Ui.Dans(Ui.Cadre(Ui.Colonne(8,
                    titre,
                    Ui.Rangee(8, sources, Ui.Bouton("Ouvrir une image de disque…", () => _ = OuvrirImage(),
                        aide: "Travailler sur l'image faite par le Sauvetage, plutôt que sur le disque abîmé lui-même")),
                    Ui.Rangee(8, mode, Ui.Bouton("Analyser", () => _ = Analyser(), principal: true)),
                    note), 14), 0, 0),
                Ui.Dans(Ui.Rangee(8, filtreGenre, filtreNom, compte), 1, 0),
                Ui.Dans(entete, 2, 0),
                Ui.Dans(liste, 3, 0),
                Ui.Dans(Ui.Rangee(8, Ui.Bouton("Cocher tout ce qui est affiché", () => Cocher(true)),
                         Ui.Bouton("Tout décocher", () => Cocher(false)),
                         Ui.Bouton("Récupérer les fichiers cochés…", () => _ = Recuperer(), principal: true), avancement), 4, 0)
            },
        };

        note.IsVisible = false;
    }

    private static Control Ligne(Fichier x)
    {
        var z = new Grid { ColumnDefinitions = new(Colonnes) };
        var b = new CheckBox { MinWidth = 0, Padding = new(0) };
        // The checkbox is bound two-way to Coche on the row's Fichier, so a click changes the item
        // itself. Cocher, Recuperer and Demo read and set that same flag.
        b.Bind(ToggleButton.IsCheckedProperty, new Binding("Coche") { Mode = BindingMode.TwoWay });
        z.Children.Add(Ui.Dans(b, 0, 0));
        z.Children.Add(Ui.Dans(Cellule(x.Nom), 0, 1));
        z.Children.Add(Ui.Dans(Cellule(x.Dossier, Ui.Doux), 0, 2));
        z.Children.Add(Ui.Dans(Cellule(x.TailleTexte), 0, 3));
        z.Children.Add(Ui.Dans(Cellule(x.DateTexte, Ui.Doux), 0, 4));
        // States beginning with these words are shown in orange. Plain deleted entries are green,
        // and the rest use the soft colour.
        bool alerte = x.Etat.StartsWith("Écrasé") || x.Etat.StartsWith("Fiche") || x.Etat.StartsWith("Chiffré");
        // The Etat text appears only for deleted entries or entries with Debut of 0 or more. Every
        // other row reads "Présent".
        z.Children.Add(Ui.Dans(Cellule(x.Supprime || x.Debut >= 0 ? x.Etat : "Présent",
            alerte ? Ui.Orange : x.Supprime ? Ui.Vert : Ui.Doux), 0, 5));
        return z;
    }

    public void Disque(InfoDisque? d)
    {
        disque = d;
        titre.Text = d == null ? "Aucun disque choisi" : "Retrouver des fichiers sur " + d.Titre;
        var liste = new List<Source>();
        // In demo mode no real volume or disk entry is offered, so only opened images appear.
        if (d != null && !Program.Demo)
        {
            // Only volumes of this disk over 64 MiB (64L << 20 = 67,108,864 bytes) are listed.
            foreach (Volume v in f.Volumes.Where(v => v.Disque == d.Numero && v.Longueur > 64L << 20))
                liste.Add(new Source("Lecteur " + v.Titre.Trim() + " · " + v.Detail, v, d, null, null));
            liste.Add(new Source("Tout le " + d.Titre + " (partitions perdues, ou par signatures)", null, d, null, null));
        }
        liste.AddRange(images);
        sources.ItemsSource = liste;
        sources.SelectedIndex = liste.Count > 0 ? 0 : -1;
    }

    private async Task OuvrirImage(string? chemin = null)
    {
        // When Demo passes a path, the picker is skipped. A cancelled picker, or a file with no
        // local path, yields null and nothing happens.
        chemin ??= (await f.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Ouvrir une image de disque",
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Images de disque") { Patterns = new[] { "*.img", "*.dd", "*.bin", "*.raw", "*.vhd", "*.iso" } },
                new FilePickerFileType("Tous les fichiers") { Patterns = new[] { "*" } },
            },
        })).FirstOrDefault()?.TryGetLocalPath();
        if (chemin == null) return;
        try
        {
            List<Partition> dedans;
            long tout;
            // The image is opened here only to read its partition table and length, then disposed.
            // Analyser opens it again.
            using (var i = new ImageDisque(chemin, false))
            {
                dedans = Partitions.Lire(i);
                tout = i.Longueur;
            }
            var nom = System.IO.Path.GetFileName(chemin);
            // Opening the same path again replaces its earlier entries instead of adding
            // duplicates.
            images.RemoveAll(s => s.Image == chemin);
            // Each partition over 16 MiB becomes its own source, and one more entry covers the
            // whole image.
            foreach (Partition p in dedans.Where(p => p.Longueur > 16L << 20))
                images.Add(new Source($"Image {nom} · {p.Nom} · {p.Type} · {Format.Taille(p.Longueur)}", null, null, chemin, p));
            images.Add(new Source("Image " + nom + " entière · " + Format.Taille(tout), null, null, chemin, null));
            Disque(disque);                         // on remonte le titre et on resélectionne l'image chargée
            // First picks the first entry for this path, which is the first large partition, or
            // the whole image when there is none.
            sources.SelectedItem = images.First(s => s.Image == chemin);
        }
        catch (Exception ex) { await f.Info("Impossible d'ouvrir cette image : " + ex.Message); }
    }

    /// <summary>
    /// Only ouvert is disposed, because tranche is either that same object or a window over it.
    /// Errors while disposing are ignored.
    /// </summary>
    private void Fermer()
    {
        try { ouvert?.Dispose(); } catch { }
        ouvert = tranche = null;
        ntfs = null;
    }

    private async Task Analyser()
    {
        if (sources.SelectedItem is not Source s) { await f.Info("Choisis d'abord où chercher : un lecteur, un disque, ou une image de disque."); return; }
        if (f.Occupe) { await f.Info("Un autre travail est déjà en cours."); return; }
        int m = mode.SelectedIndex;
        // Earlier results and the open source are dropped before anything starts. After a failure,
        // tous therefore stays empty and Recuperer sees no tranche.
        Fermer();
        tous = new();
        Filtrer();
        note.IsVisible = false;
        var remarque = "";
        chrono.Restart();
        Ntfs? n = null;
        Signatures? sig = null;

        // Rapide et Profonde lisent le même système de fichiers ; les signatures, elles, n'ont
        // besoin d'aucune structure : c'est la dernière manière qui reste quand tout a été formaté.
        string? faits = await f.Travailler("Analyse de " + s.Titre + "…", ct =>
        {
            // An image sets disqueSource to -2. A volume is flushed through Volumes.Vider first
            // when it is readable, ignoring any error, and is then opened directly.
            if (s.Image != null) { ouvert = new ImageDisque(s.Image, false); disqueSource = -2; }
            else if (s.Volume != null) { if (s.Volume.Lisible) try { Volumes.Vider(s.Volume); } catch { } ouvert = Disques.Ouvrir(s.Volume); disqueSource = s.Disque!.Numero; }
            else { ouvert = f.Ouvrir(s!.Disque!); disqueSource = s.Disque!.Numero; }
            // An image partition is read through a Tranche window. Every other source is used
            // whole.
            tranche = s.Partition == null ? ouvert : new Tranche(ouvert, s.Partition.Debut, s.Partition.Longueur, s.Partition.Nom);
            if (m == 2)                             // par signatures
            {
                sig = new Signatures();
                var trouves = sig.Analyser(tranche, ct);
                ct.ThrowIfCancellationRequested();
                // Results are sorted by folder, then by name, both ignoring case.
                trouves.Sort((x, y) =>
                {
                    int c = string.Compare(x.Dossier, y.Dossier, StringComparison.OrdinalIgnoreCase);
                    return c != 0 ? c : string.Compare(x.Nom, y.Nom, StringComparison.OrdinalIgnoreCase);
                });
                tous = trouves;
                var octetsIllisibles = sig.OctetsIllisibles;
                if (octetsIllisibles > 0) remarque += " " + Format.Taille(octetsIllisibles) + " n'ont pas pu être lus pendant l'analyse (secteurs abîmés).";
                return Format.Nombre(trouves.Count) + " fichier(s) retrouvé(s) par leur signature.";
            }
            // Ntfs.Ouvrir returns null when it finds no readable NTFS volume. The fallbacks below
            // rely on that.
            n = Ntfs.Ouvrir(tranche);
            // Volume choisi → on s'y tient : c'est ce qu'on veut sauver. Disque entier :
            // s'il n'y a pas de volume NTFS, on en cherche un dedans.
            if (n == null && s.Partition == null && s.Volume == null)
            {
                // Partitions are tried largest first, and the first one that opens as NTFS becomes
                // tranche. With 500 GB and 100 MB partitions, the 500 GB one is tried first.
                foreach (var p in Partitions.Lire(ouvert!).Where(p => p.Longueur > 16L << 20).OrderByDescending(p => p.Longueur).ToList())
                {
                    var cand = new Tranche(ouvert!, p.Debut, p.Longueur, p.Nom);
                    if ((n = Ntfs.Ouvrir(cand)) != null)
                    {
                        tranche = cand;
                        remarque = "Partition utilisée : " + p.Nom + " (" + Format.Taille(p.Longueur) + "). ";
                        break;
                    }
                }
                if (n == null)
                {
                    // The code runs on the worker here, so the status text is posted to the UI
                    // thread.
                    AfficherEtat("Aucune partition NTFS dans la table : recherche des partitions perdues sur tout le disque…");
                    // The lost partitions found are tried largest first, in the same way as the
                    // table's partitions.
                    var perdues = Partitions.ChercherNtfs(ouvert!, p => progresRecherche = p, ct).OrderByDescending(p => p.Longueur).ToList();
                    ct.ThrowIfCancellationRequested();
                    foreach (var p in perdues)
                    {
                        var cand = new Tranche(ouvert!, p.Debut, p.Longueur, p.Nom);
                        if ((n = Ntfs.Ouvrir(cand)) != null)
                        {
                            tranche = cand;
                            remarque = "Partition perdue retrouvée à " + Format.Taille(p.Debut) + " (" + Format.Taille(p.Longueur) + "). ";
                            break;
                        }
                    }
                }
            }
            // With no NTFS anywhere, the job ends with this error, which points the user to the
            // signature mode.
            if (n == null) throw new IOException("Aucun lecteur NTFS lisible ici (ni son secteur d'amorçage, ni sa copie de secours).\n\nChoisis « Par signatures » : cette méthode retrouve les photos, vidéos, musiques et documents sans se fier à aucune table.");
            ntfs = n;
            var trouvesNtfs = n.Analyser(m == 1, ct);
            // The note of Ntfs comes after any remark about which partition was used.
            remarque += n.Note;
            ct.ThrowIfCancellationRequested();
            trouvesNtfs.Sort((x, y) =>
            {
                int c = string.Compare(x.Dossier, y.Dossier, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.Compare(x.Nom, y.Nom, StringComparison.OrdinalIgnoreCase);
            });
            tous = trouvesNtfs;
            var octets = n.OctetsIllisibles;
            if (octets > 0) remarque += " " + Format.Taille(octets) + " n'ont pas pu être lus pendant l'analyse (secteurs abîmés).";
            int nSupprimes = trouvesNtfs.Count(x => x.Supprime);
            return Format.Nombre(trouvesNtfs.Count) + " fichier(s) listé(s), dont " + Format.Nombre(nSupprimes) + " supprimé(s).";
        }, () =>
        {
            // n and sig are filled in by the worker. Until one exists, the progress of the
            // lost-partition search is shown.
            double p = n?.Progres ?? sig?.Progres ?? progresRecherche;
            long extra = n?.Trouves ?? sig?.Trouves ?? 0;
            avancement.Text = $"Analyse : {p * 100:0.0} % · {Format.Nombre(extra)} fichier(s) vus · depuis {Format.Duree(chrono.Elapsed)}";
        });
        chrono.Stop();
        // When the job gives back no text, the source is closed again, so a later Recuperer asks
        // for a new analysis.
        avancement.Text = faits ?? "";
        if (faits == null) Fermer();

        // After a signature scan, the filter moves to all files. After an NTFS scan that found
        // entries but none deleted, a deleted-only filter also moves to all, so the list is not
        // left empty.
        if (m == 2 && filtreGenre.SelectedIndex != 1) filtreGenre.SelectedIndex = 1;
        else if (m != 2 && tous.Count > 0 && !tous.Any(x => x.Supprime) && filtreGenre.SelectedIndex == 0) filtreGenre.SelectedIndex = 1;

        Filtrer();
        if (remarque.Trim() != "") { note.Text = remarque.Trim(); note.IsVisible = true; }
    }

    /// <summary>
    /// This can be called from the worker thread, so f.Etat runs through the UI dispatcher.
    /// </summary>
    private void AfficherEtat(string t) => Dispatcher.UIThread.Post(() => f.Etat(t));

    /// <summary>
    /// The genre filter is applied first. The text then matches, ignoring case, any of name, folder
    /// or full path, so "Photos\2023" can match through Chemin.
    /// </summary>
    private void Filtrer()
    {
        var txt = filtreNom.Text?.Trim() ?? "";
        int g = filtreGenre.SelectedIndex;
        IEnumerable<Fichier> v = tous;
        if (g == 0) v = v.Where(x => x.Supprime);
        else if (g == 2) v = v.Where(x => !x.Supprime);
        if (txt != "") v = v.Where(x => x.Nom.Contains(txt, StringComparison.OrdinalIgnoreCase)
                                      || x.Dossier.Contains(txt, StringComparison.OrdinalIgnoreCase)
                                      || x.Chemin.Contains(txt, StringComparison.OrdinalIgnoreCase));
        affiches = v.ToList();
        liste.ItemsSource = affiches;
        // Negative sizes count as zero in the total, so an entry of size -1 adds nothing.
        compte.Text = tous.Count == 0 ? "" : Format.Nombre(affiches.Count) + " affiché(s) sur " + Format.Nombre(tous.Count)
            + " · " + Format.Taille(affiches.Sum(x => Math.Max(0, x.Taille)));
    }

    /// <summary>
    /// Unticking clears every entry in tous, including those the filters hide.
    /// </summary>
    private void Cocher(bool oui)
    {
        // "Tout cocher", ce sont ceux que l'on voit : on ne coche pas sans le vouloir un fichier
        // qu'un filtre indiquait encore dans la liste.
        foreach (var x in oui ? affiches : tous) x.Coche = oui;
    }

    private async Task Recuperer()
    {
        // The entries are taken from tous, so ticked files hidden by the current filter are copied
        // too.
        var choisis = tous.Where(x => x.Coche).ToList();
        if (choisis.Count == 0) { await f.Info("Coche d'abord les fichiers à récupérer (la case à gauche de chaque ligne, ou « Cocher tout ce qui est affiché »)."); return; }
        if (tranche == null) { await f.Info("Relance l'analyse avant de récupérer."); return; }
        if (f.Occupe) { await f.Info("Un autre travail est déjà en cours."); return; }

        var dossier = (await f.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Dans quel dossier mettre les fichiers récupérés (sur un autre disque)"
        })).FirstOrDefault()?.TryGetLocalPath();
        // A cancelled picker, or a folder with no local path, ends here silently.
        if (dossier == null) return;

        // Jamais sur le disque que l'on sauve : on y détruirait ce qu'on essaie de récupérer.
        if (disqueSource >= 0 && Disques.DisqueDuDossier(dossier) == disqueSource)
        {
            await f.Info("Choisis un dossier sur un AUTRE disque.\n\nÉcrire les fichiers récupérés sur le disque d'où ils viennent écraserait justement ce qu'on essaie de récupérer.");
            return;
        }
        long prevu = choisis.Sum(x => Math.Max(0, x.Taille));
        // A negative free-space value skips the check. Needing 10 GB with 4 GB free refuses the
        // copy.
        long dispo = Win.EspaceLibre(dossier);
        if (dispo >= 0 && dispo < prevu)
        {
            await f.Info($"Pas assez de place : il faut {Format.Taille(prevu)} et il reste {Format.Taille(dispo)} dans ce dossier.");
            return;
        }

        var r = new Recuperation();
        chrono.Restart();
        string? fait = await f.Travailler("Récupération de " + Format.Nombre(choisis.Count) + " fichier(s)…", ct =>
        {
            // In signature mode ntfs is null, and Copier receives it as null.
            r.Copier(tranche!, ntfs, choisis, dossier, ct);
            // The report is named with the current date and time. It is written only when Copier
            // left lines in it, in UTF-8 with a byte-order mark.
            var trace = Path.Combine(dossier, "Rapport de récupération " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".txt");
            if (r.Rapport.Count > 0) File.WriteAllLines(trace, r.Rapport, new System.Text.UTF8Encoding(true));
            return Format.Nombre(r.Faits) + " fichier(s) récupéré(s) (" + Format.Taille(r.Octets) + ")"
                + (r.Abimes > 0 ? ", dont " + Format.Nombre(r.Abimes) + " abîmé(s)" : "")
                + (r.Echecs > 0 ? ", " + Format.Nombre(r.Echecs) + " échec(s)" : "")
                + (r.Vides > 0 ? ". " + Format.Nombre(r.Vides) + " fichier(s) supprimé(s) pas copié(s) : le disque avait déjà effacé leur contenu (ça arrive sur les SSD et certains disques durs récents)" : "")
                + (r.Rapport.Count > 0 ? ". Détail dans le rapport du dossier." : ".")
                + (ct.IsCancellationRequested ? " Arrêté avant la fin." : "");
        }, () => avancement.Text = $"{Format.Nombre(r.Faits)} sur {Format.Nombre(choisis.Count)} · {Format.Taille(r.Octets)} · {r.EnCours}");
        chrono.Stop();
        avancement.Text = fait ?? "";
        // A completed copy offers to open the folder in Explorer. A failure to start Explorer is
        // ignored.
        if (fait != null && await Dialogues.Question(f, fait + "\n\nOuvrir le dossier ?", "Ouvrir le dossier", "Fermer", false))
        {
            try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dossier + "\"") { UseShellExecute = true }); }
            catch { }
        }
    }

    /// <summary>
    /// Opens the given image, analyses it with the current mode, then ticks the first three deleted
    /// files. Nothing happens when the file does not exist.
    /// </summary>
    public async Task Demo(string? image)
    {
        if (image == null || !File.Exists(image)) return;
        await OuvrirImage(image);
        await Analyser();
        foreach (var x in tous.Where(x => x.Supprime).Take(3)) x.Coche = true;
    }

    /// <summary>
    /// A grid cell that trims long text with an ellipsis. Without a brush, it uses the default ink
    /// colour.
    /// </summary>
    internal static TextBlock Cellule(string t, IBrush? c = null) => new() { Text = t, FontSize = 13, Foreground = c ?? Ui.Encre, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 10, 0) };

    /// <summary>
    /// A source with an Image is an image file. Otherwise a set Volume is a single drive, and
    /// neither means the whole disk. Partition is set only for partitions inside an image. ToString
    /// supplies the text shown in the combo box.
    /// </summary>
    private sealed record Source(string Titre, Volume? Volume, InfoDisque? Disque, string? Image, Partition? Partition)
    {
        public override string ToString() => Titre;
    }
}
