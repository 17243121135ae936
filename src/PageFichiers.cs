/*
 * Lists the chosen disk's volumes larger than 64 MiB and runs check, repair, boot-time repair and
 * NTFS boot-sector restore on the selected one. Disque fills the list, and each selection change
 * runs Choix, which sets which buttons are enabled or shown and, for an unreadable volume, probes
 * the boot sector in the background. Every action asks for confirmation where it writes, then runs
 * through f.Travailler with a cancellation token. Worker code appends output through Ligne into a
 * locked line buffer with a dirty flag, and Rafraichir, passed as the refresh callback, copies
 * that buffer into the output box.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace SecteurFacile
{
    /// <summary>
    /// Partitions et systèmes de fichiers : chkdsk (vérifier/réparer), réparation au prochain
    /// démarrage pour le lecteur de Windows, copie de secours de l'amorçage NTFS.
    /// </summary>
    sealed class PageFichiers : UserControl
    {
        /// <summary>
        /// Owning window: it supplies the volume list, runs the background work, owns the dialogs
        /// and reloads the disks after a repair.
        /// </summary>
        readonly Fenetre f;
        readonly ListBox liste;
        readonly TextBox sortie;
        readonly TextBlock titre, verdict, amorce;
        readonly Button btnVerifier, btnReparer, btnFond, btnDemarrage, btnAmorce;
        /// <summary>
        /// Output buffer shared by the worker (Ligne) and the UI thread (Rafraichir), so it is only
        /// touched under a lock on itself.
        /// </summary>
        readonly List<string> lignes = new();
        /// <summary>
        /// derniereProvisoire marks the last line as temporary, to be replaced by the next one;
        /// sale means the buffer changed since the last Rafraichir.
        /// </summary>
        bool derniereProvisoire, sale;

        public PageFichiers(Fenetre f)
        {
            this.f = f;
            liste = new ListBox { Background = Ui.Creux, MaxHeight = 190 };
            // Each row shows the title and detail, with the detail in orange when Windows cannot
            // read the volume.
            liste.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Volume>((v, _) =>
                v == null ? null : Ui.Rangee(12,
                    Ui.Texte(v.Titre.Trim(), 13.5, true),
                    Ui.Texte(v.Detail, 12.5, false, v.Lisible ? Ui.Doux : Ui.Orange)));
            // Any selection change re-evaluates the buttons and, for an unreadable volume, starts
            // a new boot-sector probe.
            liste.SelectionChanged += (_, _) => Choix();
            sortie = new TextBox
            {
                IsReadOnly = true, AcceptsReturn = true, FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"), FontSize = 12.5,
                Background = Ui.Creux, TextWrapping = TextWrapping.NoWrap
            };
            titre = Ui.Texte("", 15.5, true);
            verdict = Ui.Texte("", 14, true);
            amorce = Ui.Texte("", 13, false, Ui.Doux);

            btnVerifier = Ui.Bouton("Vérifier (ne change rien)", () => Chkdsk(SystemeFichiers.Mode.Verifier), true);
            btnReparer = Ui.Bouton("Réparer", () => Chkdsk(SystemeFichiers.Mode.Reparer),
                aide: "Répare les erreurs du système de fichiers (chkdsk /f). Le lecteur est mis hors service pendant ce temps.");
            btnFond = Ui.Bouton("Réparer à fond", () => Chkdsk(SystemeFichiers.Mode.ReparerAFond),
                aide: "Répare, relit toute la surface et déplace les fichiers hors des secteurs abîmés (chkdsk /f /r). Peut prendre plusieurs heures sur un gros disque.");
            btnDemarrage = Ui.Bouton("Réparer au prochain démarrage", () => AuDemarrage(),
                aide: "Pour le lecteur de Windows : la réparation se fera avant l'ouverture de Windows, au prochain redémarrage.");
            btnAmorce = Ui.Bouton("Réparer le secteur d'amorçage", () => ReparerAmorce(), principal: true,
                aide: "Remet la copie de secours du premier secteur du lecteur. C'est souvent ce qui rend un lecteur « RAW ».");

            var expl = Ui.Texte("Les lecteurs du disque choisi. Si Windows réclame de formater un lecteur ou le montre « RAW », ne formate pas : essaie d'abord ici, puis l'onglet Récupération.", 13, false, Ui.Doux);

            var grille = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"), RowSpacing = 10 };
            grille.Children.Add(Ui.Dans(Ui.Cadre(Ui.Colonne(8, titre, expl, liste, amorce,
                Ui.Rangee(8, btnVerifier, btnReparer, btnFond, btnDemarrage, btnAmorce)), 14), 0, 0));
            grille.Children.Add(Ui.Dans(verdict, 1, 0));
            grille.Children.Add(Ui.Dans(sortie, 3, 0));
            Content = grille;
            // With nothing selected yet, this disables the check and repair buttons and hides the
            // other two.
            Choix();
        }

        /// <summary>Montre les lecteurs du disque choisi.</summary>
        public void Disque(InfoDisque? d)
        {
            titre.Text = d == null ? "Aucun disque choisi" : "Lecteurs de " + d.Titre;
            // Only volumes on this disk above 64 MiB (67,108,864 bytes) are kept, so a 16 MiB
            // partition on the same disk is left out.
            var vols = d == null ? new List<Volume>()
                : f.Volumes.Where(v => v.Disque == d.Numero && v.Longueur > 64L * 1024 * 1024).ToList();
            liste.ItemsSource = vols;
            // Preselects the first volume with a drive letter, otherwise the first volume,
            // otherwise nothing.
            liste.SelectedItem = vols.FirstOrDefault(v => v.Lettre != "") ?? vols.FirstOrDefault();
            verdict.Text = "";
            if (d != null && vols.Count == 0)
                verdict.Text = Program.Demo
                    ? "Pas de lecteur en mode démonstration."
                    : "Windows ne voit aucun lecteur sur ce disque. Va dans l'onglet Récupération : il peut chercher des partitions perdues.";
            Choix();
        }

        /// <summary>
        /// This is async void because it runs from the selection event; probe failures are caught
        /// below and shown as text rather than thrown.
        /// </summary>
        async void Choix()
        {
            var v = liste.SelectedItem as Volume;
            btnVerifier.IsEnabled = v != null && v.Lisible;
            // Repairing the system volume is disabled here; the boot-time repair button is shown
            // for it instead.
            btnReparer.IsEnabled = btnFond.IsEnabled = v != null && v.Lisible && !v.Systeme;
            btnDemarrage.IsVisible = v != null && v.Systeme;
            btnAmorce.IsVisible = false;
            amorce.Text = "";
            // The boot sector is only examined for an unreadable volume outside demo mode.
            if (v == null || v.Lisible || Program.Demo) return;
            amorce.Text = "Windows n'arrive pas à lire ce lecteur. Examen du secteur d'amorçage…";
            string etat;
            try
            {
                // The disk is opened and read on a worker thread and disposed as soon as the state
                // is known; ConfigureAwait(true) returns to the UI thread for the updates below.
                etat = await Task.Run(() =>
                {
                    using var disque = Disques.Ouvrir(v);
                    return SystemeFichiers.EtatAmorce(disque);
                }).ConfigureAwait(true);
            }
            catch (Exception ex) { etat = "erreur : " + ex.Message; }
            // If the user picked another volume during the probe, the stale result is dropped so
            // it cannot overwrite the new selection's text.
            if (!Equals(liste.SelectedItem, v)) return;
            // Known states get an explanation; any other string, including the "erreur : …" text,
            // is shown as is.
            amorce.Text = etat switch
            {
                "réparable" => "Le secteur d'amorçage NTFS est abîmé, mais sa copie de secours est intacte : il peut être réparé.",
                "bon" => "Le secteur d'amorçage est bon : le dégât est plus loin (table des fichiers). Utilise l'onglet Récupération pour sortir les fichiers.",
                "perdu" => "Le secteur d'amorçage et sa copie sont illisibles ou ce n'est pas du NTFS. Utilise l'onglet Récupération (analyse profonde ou par signatures).",
                _ => etat
            };
            // Restoring is offered only when the backup copy is intact.
            btnAmorce.IsVisible = etat == "réparable";
        }

        /// <summary>
        /// Called from the worker during chkdsk. Example: "10 %" provisional, then "11 %"
        /// provisional replaces it, then a final line with provisoire false stays.
        /// </summary>
        void Ligne(string texte, bool provisoire)
        {
            lock (lignes)
            {
                if (derniereProvisoire && lignes.Count > 0) lignes.RemoveAt(lignes.Count - 1);
                lignes.Add(texte);
                derniereProvisoire = provisoire;
                sale = true;
            }
        }

        /// <summary>
        /// Only the copy is made under the lock; the text box is updated outside it, so the worker
        /// is not held up by the UI.
        /// </summary>
        void Rafraichir()
        {
            string texte;
            lock (lignes)
            {
                if (!sale) return;
                sale = false;
                // Only the last 1500 lines are shown: with 2000 lines, the first 500 are skipped.
                texte = string.Join("\n", lignes.Count > 1500 ? lignes.Skip(lignes.Count - 1500) : lignes);
            }
            sortie.Text = texte;
            // Moving the caret to the end keeps the newest output in view.
            sortie.CaretIndex = texte.Length;
        }

        async Task Chkdsk(SystemeFichiers.Mode mode)
        {
            if (liste.SelectedItem is not Volume v) return;
            // Every mode except Verifier writes to the volume, so only those modes ask for
            // confirmation.
            bool reparer = mode != SystemeFichiers.Mode.Verifier;
            if (reparer && !await Dialogues.Question(f,
                    "Réparer le lecteur " + v.Titre.Trim() + " ?\n\nIl sera mis hors service pendant la réparation : ferme les fichiers et les fenêtres qui s'en servent." +
                    (mode == SystemeFichiers.Mode.ReparerAFond ? "\n\nLa réparation à fond relit toute la surface : compte plusieurs heures pour un gros disque." : "") +
                    "\n\nSi le disque est en mauvais état (onglet Santé), fais un Sauvetage avant : une réparation fait beaucoup travailler le disque.",
                    "Réparer", "Annuler", danger: true)) return;
            // The buffer is cleared and marked dirty, so the first refresh also empties the old
            // output.
            lock (lignes) { lignes.Clear(); derniereProvisoire = false; sale = true; }
            verdict.Text = "";
            // Stays -1 unless the worker gets as far as the chkdsk call.
            int code = -1;
            var quoi = (mode == SystemeFichiers.Mode.Verifier ? "Vérification de " : "Réparation de ") + v.Titre.Trim() + "…";
            var issue = await f.Travailler(quoi, ct =>
            {
                code = SystemeFichiers.Chkdsk(v, mode, Ligne, ct);
                // A cancelled run reports "Arrêté." instead of interpreting the exit code.
                return ct.IsCancellationRequested ? "Arrêté." : SystemeFichiers.Expliquer(code, mode);
            }, Rafraichir);
            // A null result leaves the verdict empty and skips the disk reload.
            if (issue == null) return;
            // After a repair the disks are reloaded, so the list and readability reflect the
            // volume's new state. It comes first, because showing the disk again clears the verdict.
            if (mode != SystemeFichiers.Mode.Verifier)
                await f.ChargerDisques();
            verdict.Text = issue;
            // Exit code 0 is shown in green, 1 or 2 in normal ink, and anything else, including
            // -1, in orange.
            verdict.Foreground = code == 0 ? Ui.Vert
                : code is 1 or 2 ? Ui.Encre : Ui.Orange;
        }

        async Task AuDemarrage()
        {
            if (liste.SelectedItem is not Volume v) return;
            if (!await Dialogues.Question(f,
                    "Demander à Windows de vérifier et réparer " + v.Lettre + " au prochain démarrage ?\n\nLe PC ne redémarre pas maintenant. Au prochain démarrage, la vérification se fera avant l'ouverture de Windows et peut durer un bon moment.",
                    "Oui, au prochain démarrage", "Annuler")) return;
            lock (lignes) { lignes.Clear(); derniereProvisoire = false; sale = true; }
            var issue = await f.Travailler("Demande de réparation au démarrage…", ct =>
            {
                // Only code 0 counts as accepted; any other code is reported as a refusal.
                int code = SystemeFichiers.AuDemarrage(v, Ligne, ct);
                return code == 0
                    ? "C'est noté : le lecteur sera vérifié et réparé au prochain démarrage du PC."
                    : "Windows a refusé la demande.";
            }, Rafraichir);
            if (issue != null) verdict.Text = issue;
        }

        async Task ReparerAmorce()
        {
            if (liste.SelectedItem is not Volume v) return;
            if (!await Dialogues.Question(f,
                    "Réparer le secteur d'amorçage de " + v.Titre.Trim() + " ?\n\nLa copie de secours (gardée par NTFS à la fin du lecteur) va être recopiée sur le premier secteur. L'ancien secteur est d'abord enregistré dans Documents\\Secteur Facile\\Copies, pour pouvoir revenir en arrière.",
                    "Réparer", "Annuler", danger: true)) return;
            // No refresh callback is passed because this work writes no output lines.
            var issue = await f.Travailler("Réparation du secteur d'amorçage…", ct =>
            {
                using var disque = Disques.Ouvrir(v);
                // The old sector is saved under Program.DossierDocuments\Copies before the backup
                // is written, and the returned path tells the user where it is.
                var archive = System.IO.Path.Combine(Program.DossierDocuments, "Copies");
                string trouve = SystemeFichiers.ReparerAmorce(disque, archive);
                return "Secteur d'amorçage réparé. L'ancien secteur est gardé ici : " + trouve;
            }, null);
            if (issue == null) return;
            // The disks are reloaded first, because showing the disk again clears the verdict.
            await f.ChargerDisques();
            // The restart advice is added to the message, followed by a hint to run a repair once
            // the drive is readable again.
            verdict.Text = issue + "  Débranche et rebranche le disque (ou redémarre) pour que Windows le relise, puis lance « Réparer ».";
        }
    }
}
