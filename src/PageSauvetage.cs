/*
 * Copies a failing disk, either into an image file or onto another whole disk, and shows the run's
 * progress. Disque must be called first: it sets the source, clears the last run and fills the
 * list of target disks, and Demarrer does nothing while no source is set. Demarrer checks the
 * destination, then finds the progress map: beside the image as ".map", or under
 * Documents/Sauvetages for a disk-to-disk copy. If a map is found it offers to resume from it. It
 * then runs Sauvetage.Lancer inside f.Travailler, with Rafraichir as the callback that redraws the
 * bar and figures from the shared sauvetage and chrono.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace SecteurFacile;

/// <summary>
/// Désosse un disque qui lâche : on le copie secteur par secteur sur un disque sain (ou dans
/// un fichier image), les bons secteurs d'abord, et on garde une carte de ce qui reste à
/// reprendre, ce qui permet de reprendre plus tard là où on s'était arrêté.
/// </summary>
internal sealed class PageSauvetage : UserControl
{
    private readonly Fenetre f;
    private readonly TextBlock titre, avancement, resultat, chiffres;
    private readonly RadioButton versFichier, versDisque;
    private readonly TextBox chemin;
    private readonly ComboBox cibles, reprises;
    private readonly BarreSauvetage barre;
    /// <summary>
    /// Restarted when a run starts and stopped when f.Travailler returns; Rafraichir reads it for
    /// the elapsed time.
    /// </summary>
    private readonly Stopwatch chrono = new();
    /// <summary>
    /// The current run; Disque sets it back to null, and Rafraichir does nothing until it and its
    /// Carte exist.
    /// </summary>
    private Sauvetage? sauvetage;
    private InfoDisque? disque;

    public PageSauvetage(Fenetre f)
    {
        this.f = f;
        titre = Ui.Texte("", 15.5, true);
        chiffres = Ui.Texte("", 13.5);
        avancement = Ui.Texte("", 13.5);
        resultat = Ui.Texte("", 14, true);

        versFichier = new RadioButton { Content = "Vers un fichier image, sur un autre disque", IsChecked = true, GroupName = "dest" };
        versDisque = new RadioButton { Content = "Vers un autre disque (tout son contenu sera effacé)", GroupName = "dest" };
        chemin = new TextBox { Width = 520, Watermark = "Où enregistrer l'image (.img)" };
        cibles = new ComboBox { Width = 520, PlaceholderText = "Choisis le disque qui recevra la copie" };
        cibles.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<InfoDisque>((d, _) => d == null ? null : Ui.Texte($"{d.Titre} · {d.Detail}", 13), false);
        // The order of these entries must match the switch in Demarrer, which turns indexes 0 to 4
        // into 0, 1, 3, 5 and 10 retries; index 2 is the default.
        reprises = new ComboBox { ItemsSource = new[] { "Aucune reprise", "1 reprise", "3 reprises", "5 reprises", "10 reprises" }, SelectedIndex = 2 };
        ToolTip.SetTip(reprises, "Nombre de nouveaux essais sur les secteurs qui n'ont pas pu être lus. Plus il y en a, plus on sauve de données, mais plus le disque travaille.");
        barre = new BarreSauvetage { Height = 46 };

        var destination = Ui.Colonne(8, titre,
            Ui.Texte("Copie tout le disque, secteur par secteur. Ce qui se lit bien est copié en premier ; les zones abîmées sont gardées pour la fin, pour ne pas achever le disque avant d'avoir sauvé le reste. Tu peux arrêter et continuer plus tard : l'avancement est gardé à côté de l'image.", 13, false, Ui.Doux),
            versFichier,
            Ui.Rangee(8, chemin, Ui.Bouton("Choisir…", () => ChoisirFichier())),
            versDisque,
            cibles,
            Ui.Rangee(10, Ui.Bouton("Démarrer ou continuer le sauvetage", () => Demarrer(), true), reprises));
        ((StackPanel)destination.Children[3]).Margin = new Thickness(28, 0, 0, 0);   // chemin et bouton,
        cibles.Margin = new Thickness(28, 0, 0, 0);                                   // rangés sous leurs choix

        var aide = Ui.Rangee(18,
            Ui.Rangee(6, new Border { Width = 13, Height = 13, Background = BarreSauvetage.Sauve }, Ui.Texte("Sauvé")),
            Ui.Rangee(6, new Border { Width = 13, Height = 13, Background = BarreSauvetage.EnCours }, Ui.Texte("Abîmé, à reprendre")),
            Ui.Rangee(6, new Border { Width = 13, Height = 13, Background = BarreSauvetage.Mauvais }, Ui.Texte("Illisible")),
            Ui.Rangee(6, new Border { Width = 13, Height = 13, Background = BarreSauvetage.NonEssaye }, Ui.Texte("Pas encore essayé")));

        Content = new ScrollViewer { Content = Ui.Colonne(12, Ui.Cadre(destination),
            barre, aide, chiffres, avancement, resultat) };
    }

    /// <summary>
    /// Targets leave out the source itself, system disks and any disk smaller than the source; for
    /// a 500 GB source, a 480 GB disk is not offered.
    /// </summary>
    public void Disque(InfoDisque? d)
    {
        disque = d;
        sauvetage = null;
        barre.Carte = null;
        barre.InvalidateVisual();
        resultat.Text = avancement.Text = chiffres.Text = "";
        titre.Text = d == null ? "Aucun disque choisi" : $"Sauver {d.Titre} · {Format.Taille(d.Taille)}";
        cibles.ItemsSource = d == null ? null
            : f.Disques.Where(x => x.Numero != d.Numero && !x.Systeme && x.Taille >= d.Taille).ToList();
    }

    /// <summary>
    /// With no overwrite prompt, an existing image can be picked again so its run is resumed. If
    /// the picker is cancelled or gives no local path, the current text stays.
    /// </summary>
    private async Task ChoisirFichier()
    {
        if (disque == null) return;
        var choix = await f.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = "Où enregistrer l'image du disque",
            SuggestedFileName = $"Sauvetage disque {disque.Numero} {disque.Modele}".Trim() + ".img",
            DefaultExtension = "img",
            ShowOverwritePrompt = false,
            FileTypeChoices = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Image de disque")
                { Patterns = new[] { "*.img" } } },
        });
        if (choix?.TryGetLocalPath() is { } chemin)
        {
            this.chemin.Text = chemin;
            versFichier.IsChecked = true;
        }
    }

    /// <summary>
    /// Map bytes are counted by state: '+' saved, '-' unreadable, '*' and '/' together as to retry,
    /// '?' as not yet tried.
    /// </summary>
    private void Rafraichir()
    {
        if (sauvetage?.Carte == null) return;
        barre.Carte = sauvetage.Carte;
        barre.InvalidateVisual();
        var total = sauvetage.Carte.Total;
        long sauve = sauvetage.Carte.Octets('+'), mort = sauvetage.Carte.Octets('-'),
             abime = sauvetage.Carte.Octets('*') + sauvetage.Carte.Octets('/');
        chiffres.Text = $"Sauvé : {Format.Taille(sauve)} sur {Format.Taille(total)} ({Sauvetage.Pourcent(sauve, total)})   ·   " +
                        $"Illisible : {Format.Nombre(mort / disque!.Secteur)} secteur(s)   ·   À reprendre : {Format.Taille(abime)}";
        var reste = "";
        // The estimate uses only untried bytes and shows only during "Copie rapide" above 0.5
        // Mo/s. For 10 GiB untried at 100 Mo/s, 10240 MiB / 100 = 102.4 s.
        if (sauvetage.Phase == "Copie rapide" && sauvetage.VitesseMo > 0.5)
            reste = " · reste environ " + Format.Duree(TimeSpan.FromSeconds(sauvetage.Carte.Octets('?') / 1048576.0 / sauvetage.VitesseMo));
        // An empty phase shows only the elapsed time.
        avancement.Text = sauvetage.Phase == ""
            ? "Durée : " + Format.Duree(chrono.Elapsed)
            : $"{sauvetage.Phase} · {sauvetage.VitesseMo:0.#} Mo/s{reste} · depuis {Format.Duree(chrono.Elapsed)}";
    }

    /// <summary>
    /// The old demo image and its map are deleted first so the demo always starts from zero; errors
    /// while deleting are ignored.
    /// </summary>
    public async Task Demo()
    {
        chemin.Text = Path.Combine(Path.GetTempPath(), "secteur-facile-demonstration.img");
        try { File.Delete(chemin.Text); File.Delete(chemin.Text + ".map"); } catch { }
        await Demarrer();
    }

    private async Task Demarrer()
    {
        if (disque is not { } d) return;
        // Only one job may run at a time in the window.
        if (f.Occupe) { await f.Info("Un autre travail est déjà en cours."); return; }

        var fichier = versFichier.IsChecked == true;
        string? image = null;
        InfoDisque? cible = null;
        string fichierCarte;

        if (fichier)
        {
            image = chemin.Text?.Trim();
            // An empty path opens the picker once; if it is still empty afterwards, the run is
            // dropped.
            if (string.IsNullOrEmpty(image)) { await ChoisirFichier(); image = chemin.Text?.Trim(); }
            if (string.IsNullOrEmpty(image)) return;
            // An invalid path or a folder that cannot be created is reported rather than thrown.
            try
            {
                image = Path.GetFullPath(image);
                Directory.CreateDirectory(Path.GetDirectoryName(image)!);
            }
            catch (Exception e) { await f.Info("Ce chemin ne convient pas : " + e.Message); return; }
            // Demo mode skips the same-disk and free-space checks.
            if (!Program.Demo)
            {
                if (Disques.DisqueDuDossier(image) == d.Numero)
                {
                    await f.Info("L'image doit être enregistrée sur un AUTRE disque que celui qu'on sauve. " +
                                 "Écrire sur un disque mourant l'achève et écrase ce qu'on veut sauver.");
                    return;
                }
                // An existing image already holds its space, so its length is added back. 200 GB
                // free plus a 300 GB image gives 500 GB, enough for a 500 GB disk. A negative
                // value skips the check.
                var libre = Win.EspaceLibre(image) + (File.Exists(image) ? new FileInfo(image).Length : 0);
                if (libre >= 0 && libre < d.Taille)
                {
                    await f.Info($"Pas assez de place : l'image fera {Format.Taille(d.Taille)} (la taille du disque entier) " +
                                 $"et il reste {Format.Taille(libre)} à cet endroit.");
                    return;
                }
            }
            fichierCarte = image + ".map";
        }
        else
        {
            cible = cibles.SelectedItem as InfoDisque;
            if (cible == null) { await f.Info("Choisis le disque qui recevra la copie. Il doit être au moins aussi gros que le disque à sauver."); return; }
            if (!await Dialogues.Confirmer(f, $"Tout ce qui se trouve sur {cible.Titre} ({Format.Taille(cible.Taille)}) va être effacé et remplacé par la copie de {d.Titre}.\n\nPour continuer, tape EFFACER.", "EFFACER"))
                return;
            var dossier = Path.Combine(Program.DossierDocuments, "Sauvetages");
            Directory.CreateDirectory(dossier);
            // The map name combines the model and serial of both disks, passed through NomPropre,
            // so the same pair always finds the same map.
            fichierCarte = Path.Combine(dossier, Recuperation.NomPropre($"disque {d.Modele} {d.Serie} vers {cible.Modele} {cible.Serie}.map"));
        }

        CarteSauvetage? carte = null;
        // In file mode a map is reused only if its image still exists, since the map describes
        // what is in that image.
        if (File.Exists(fichierCarte) && (!fichier || File.Exists(image)))
        {
            // The expected size is rounded down to whole sectors: 1000000 bytes with 512-byte
            // sectors gives 999936. A map that fails to load is treated as absent.
            try { carte = CarteSauvetage.Charger(fichierCarte, d.Taille - d.Taille % d.Secteur); }
            catch { carte = null; }
            if (carte != null && !Program.Demo)
            {
                var continuer = await Dialogues.Question(f, "Un sauvetage de ce disque a déjà été commencé ici : " +
                    $"{Sauvetage.Pourcent(carte.Octets('+'), carte.Total)} sont déjà sauvés.\n\nContinuer où il s'était arrêté ?",
                    "Continuer", "Recommencer à zéro", false);
                if (!continuer) carte = null;
            }
        }
        // When nothing is resumed, the old map is deleted so the new run starts fresh.
        if (carte == null) { try { File.Delete(fichierCarte); } catch { } }

        // Index 2 and any other value, such as -1 with nothing selected, give 3 retries.
        var s = sauvetage = new Sauvetage { Reprises = reprises.SelectedIndex switch { 0 => 0, 1 => 1, 3 => 5, 4 => 10, _ => 3 } };
        resultat.Text = "";
        chrono.Restart();
        var message = await f.Travailler("Sauvetage de " + d.Titre + "…", jeton =>
        {
            using var source = f.Ouvrir(d);
            // This is checked again against the length of the opened source, since the stored size
            // may differ.
            if (carte != null && carte.Total != source.Longueur) carte = null;   // un autre disque : on recommence
            using IDestination dest = fichier
                ? new DestinationFichier(image!, source.Longueur)
                : new DestinationDisque(f.Ouvrir(cible!));
            // Both the source and the destination are disposed when the lambda ends; the returned
            // text becomes the result line.
            return s.Lancer(source, dest, fichierCarte, carte, jeton);
        }, Rafraichir);
        chrono.Stop();
        // A null message leaves the result line empty.
        if (message == null) return;
        resultat.Text = message + (fichier ? "  Pour ravoir les fichiers : onglet Récupération, « Ouvrir une image de disque »." : "");
        // Green only when every byte of the map is saved.
        resultat.Foreground = s.Carte != null && s.Carte.Octets('+') == s.Carte.Total ? Ui.Vert : Ui.Encre;
    }
}
