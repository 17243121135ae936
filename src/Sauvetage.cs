/*
 * Runs the rescue passes over a source disk, writing readable data to an IDestination and
 * recording every result in a CarteSauvetage. Lancer runs the passes in a fixed order: a forward
 * copy in large blocks, a backward copy of the skipped areas, trimming of failed blocks from both
 * ends, scraping of what remains, then retries of bad sectors. Every read goes through Essayer or
 * Secteur, which mark the map. Avancer then updates Position, the speed and the periodic mapfile
 * save. Cancellation is checked between reads.
 */
using System.Diagnostics;

namespace SecteurFacile;

/// <summary>
/// Sauvetage des données qui restent lisibles sur un disque ou une clé endommagés,
/// en plusieurs passes et en reprenant là où ça s'est arrêté. Le plan est celui de
/// GNU ddrescue : on copie d'abord tout ce qui se lit vite, puis on revient vers ce
/// qui a planté. Rien n'écrit sur le disque que l'on sauve.
/// </summary>
public sealed class Sauvetage {
    /// <summary>
    /// 1 MiB read size for the copy passes; the skip sizes in Copier are multiples of it.
    /// </summary>
    public const int Bloc = 1 << 20;

    public event Action<string>? Ligne;
    /// <summary>"Copie rapide" ou "Découpe des blocs abîmés" : ce qu'affiche la fenêtre.</summary>
    public string Phase = "";
    /// <summary>
    /// Maximum number of retry passes over '-' zones.
    /// </summary>
    public int Reprises = 3;
    public CarteSauvetage? Carte;
    public long Position;
    public double VitesseMo;

    private string? fichierCarte;
    private long dernierEnregistrement;
    /// <summary>
    /// Bytes read since the last speed update; tVitesse is the time of that update on horloge.
    /// </summary>
    private long octetsDepuis;
    private long tVitesse;
    private readonly Stopwatch horloge = new();

    /// <summary>Renvoie le résumé du sauvetage.</summary>
    public string Lancer(IDisque source, IDestination dest, string? fichierCarte,
                         CarteSauvetage? carte, CancellationToken ct) {
        this.fichierCarte = fichierCarte;
        // A given map is resumed as it is; each pass only reads zones in the state it handles, so
        // bytes already saved are never read again.
        Carte = carte ?? new CarteSauvetage(source.Longueur);
        horloge.Restart();
        // secteur is the logical sector size; grain is the read unit for the later passes and
        // starts at one sector.
        int secteur = source.TailleSecteur;
        int grain = secteur;
        try {
            // Plan ddrescue : une passe en avançant, puis une en reculant sur ce qui
            // a été sauté.
            Copier(source, dest, arriere: false, ct);
            Copier(source, dest, arriere: true, ct);
            // Si toutes les zones restantes sont alignées sur l'unité physique, on lit
            // par unités physiques ; sinon, secteur par secteur.
            int unite = source.SecteurPhysique;
            // Example: with 512-byte sectors on a 4096-byte physical unit, if every '*', '/' and
            // '-' zone starts and ends on a multiple of 4096 and the disk length is one too, grain
            // becomes 4096.
            if (unite > secteur && unite % secteur == 0 && source.Longueur % unite == 0
                && new[] { CarteSauvetage.ADecouper, CarteSauvetage.AGratter, CarteSauvetage.Mauvais }
                   .All(e => Carte.Zones(e).All(z => z.pos % unite == 0 && z.len % unite == 0))) {
                grain = unite;
            }
            // Order matters: scraping works on the '/' zones that Decouper leaves, and retries
            // work on the '-' sectors found by both passes.
            Decouper(source, dest, grain, ct);
            ParSecteur(source, dest, grain, CarteSauvetage.AGratter,
                "Grattage des zones abîmées", arriere: false, ct);
            for (int n = 1; n <= Reprises && !ct.IsCancellationRequested && Carte.Octets(CarteSauvetage.Mauvais) > 0; n++) {
                // Une reprise en sens normal, une en sens inverse : ddrescue alterne.
                ParSecteur(source, dest, grain, CarteSauvetage.Mauvais,
                    $"Reprise {n} sur {Reprises}", arriere: n % 2 == 0, ct);
            }
        } finally {
            Phase = "";
            // Flushing and the forced save also run on cancellation or exception, so a later run
            // can resume from the mapfile. A failed flush (the disk or key gone before the end)
            // is thrown before that save, so the map keeps its last save and the window shows
            // the error rather than a finished rescue.
            dest.Vider();
            Enregistrer(forcer: true);
        }

        long sauve = Carte.Octets(CarteSauvetage.Sauve);
        long mauvais = Carte.Octets(CarteSauvetage.Mauvais);
        // restant covers everything neither saved nor bad: the '?', '*' and '/' bytes.
        long restant = Carte.Total - sauve - mauvais;
        string resume = $"{Format.Taille(sauve)} sauvés sur {Format.Taille(Carte.Total)} ({Pourcent(sauve, Carte.Total)})";
        if (mauvais > 0) {
            // Bad areas are counted in logical sectors, whatever grain was used.
            resume += $", {Format.Nombre(mauvais / secteur)} secteur(s) illisible(s) ({Format.Taille(mauvais)})";
        }
        if (restant > 0) {
            resume += $", {Format.Taille(restant)} pas encore essayés";
        }
        return (ct.IsCancellationRequested ? "Arrêté. "
            : mauvais == 0 && restant == 0 ? "Sauvetage complet. " : "Sauvetage terminé. ") + resume + ".";
    }

    /// <summary>
    /// Rounds down to hundredths and stays below 100 until everything is saved. Example: 9999 of
    /// 10000 gives 99.99 %, and 1 of 3 gives 33.33 %.
    /// </summary>
    public static string Pourcent(long a, long total) {
        return total <= 0 ? "0 %" : a >= total ? "100 %"
            : Math.Min(99.99, Math.Floor(a * 10000.0 / total) / 100).ToString("0.00", Format.Fr) + " %";
    }

    /// <summary>Enregistre la carte, au plus toutes les 30 s.</summary>
    private void Enregistrer(bool forcer = false) {
        if (fichierCarte == null) {
            return;
        }
        long maintenant = horloge.ElapsedMilliseconds;
        if (!forcer && maintenant - dernierEnregistrement < 30_000) {
            return;
        }
        dernierEnregistrement = maintenant;
        try {
            Carte!.Enregistrer(fichierCarte, Position);
        } catch {
            // Un échec d'écriture de la carte n'arrête pas le sauvetage.
        }
    }

    /// <summary>Méthode de copie de ddrescue : en avançant en sautant les blocs abîmés,
    /// puis en reculant sur les zones sautées, par blocs de <see cref="Bloc"/> octets.</summary>
    private void Copier(IDisque source, IDestination dest, bool arriere, CancellationToken ct) {
        Phase = arriere ? "Copie des zones sautées (en reculant)" : "Copie rapide";
        var tampon = new byte[Bloc];
        // grosBloc is the largest skip: 1 % of the disk, kept between 1 MiB and 256 MiB and
        // rounded down to whole blocks. Example: a 32 GiB disk gives about 327.7 MiB, which is
        // capped to 256 MiB.
        long grosBloc = Math.Max(Bloc, Math.Min(Carte!.Total / 100, 256L << 20));
        grosBloc -= grosBloc % Bloc;
        // Works on a copy of the '?' zones, because Essayer changes the map while the loop runs.
        var zones = Carte.Zones(CarteSauvetage.NonEssaye).ToList();
        if (arriere) {
            zones.Reverse();
        }
        foreach (var (pos0, len) in zones) {
            long pos = pos0, fin = pos0 + len, saut = 0;
            if (!arriere) {
                while (pos < fin && !ct.IsCancellationRequested) {
                    int n = (int)Math.Min(Bloc, fin - pos);
                    if (Essayer(source, dest, pos, n, tampon)) {
                        saut = 0;
                        pos += n;
                    } else {
                        // Each further failure doubles the skip: 1 MiB, 2, 4 and so on, up to
                        // grosBloc; a success resets it. Skipped bytes stay '?' for the backward
                        // pass.
                        saut = saut == 0 ? Bloc : Math.Min(saut * 2, grosBloc);
                        pos += n + saut;
                    }
                    // Position is clamped to the zone end, because a skip can jump past it.
                    Avancer(Math.Min(pos, fin), n);
                }
            } else {
                // Reads the zone from its end downwards in blocks of Bloc, without skipping; the
                // lowest block can be shorter. Failed blocks are marked '*' by Essayer.
                long bas = pos;
                while (fin > bas && !ct.IsCancellationRequested) {
                    int n = (int)Math.Min(Bloc, fin - bas);
                    fin -= n;
                    Essayer(source, dest, fin, n, tampon);
                    Avancer(fin, n);
                }
            }
            if (ct.IsCancellationRequested) {
                return;
            }
        }
    }

    /// <summary>
    /// A read error marks the block '*' for Decouper. An error whose Disparu is set is not caught,
    /// so it ends the rescue after Lancer's finally block has run.
    /// </summary>
    private bool Essayer(IDisque source, IDestination dest, long pos, int n, byte[] tampon) {
        try {
            source.Lire(pos, tampon.AsSpan(0, n));
        } catch (ErreurDisque e) when (!e.Disparu) {
            Carte!.Marquer(pos, n, CarteSauvetage.ADecouper);
            return false;
        }
        dest.Ecrire(pos, tampon.AsSpan(0, n));
        // The map is marked saved only after the destination write returns.
        Carte!.Marquer(pos, n, CarteSauvetage.Sauve);
        return true;
    }

    /// <summary>Découpe les zones marquées '*' bloc par bloc de <paramref name="s"/> octets.</summary>
    private void Decouper(IDisque source, IDestination dest, int s, CancellationToken ct) {
        Phase = "Découpe des blocs abîmés";
        byte[] tampon = new byte[s];
        // The zone list is read once at the start, so the '/' and '-' marks made inside the loop
        // do not change the list being walked.
        foreach (var (pos0, len) in Carte!.Zones(CarteSauvetage.ADecouper)) {
            long bas = pos0;
            long haut = pos0 + len;
            // Par le début, puis par la fin, jusqu'au premier bloc illisible de chaque côté.
            while (bas < haut && !ct.IsCancellationRequested) {
                bool lu = Secteur(source, dest, bas, tampon);
                bas += s;
                Avancer(bas, s);
                if (!lu) {
                    break;
                }
            }
            while (haut > bas && !ct.IsCancellationRequested) {
                haut -= s;
                bool lu = Secteur(source, dest, haut, tampon);
                Avancer(haut, s);
                if (!lu) {
                    break;
                }
            }
            // The untouched middle is marked '/' for scraping; if the run was cancelled it is
            // marked '*', so a resumed run trims it again.
            if (haut > bas) {
                Carte.Marquer(bas, haut - bas, ct.IsCancellationRequested
                    ? CarteSauvetage.ADecouper : CarteSauvetage.AGratter);
            }
            if (ct.IsCancellationRequested) {
                return;
            }
        }
    }

    /// <summary>Essaie bloc par bloc les zones dans l'état indiqué.</summary>
    private void ParSecteur(IDisque source, IDestination dest, int s, char etat, string phase,
                            bool arriere, CancellationToken ct) {
        Phase = phase;
        byte[] tampon = new byte[s];
        // Reads every block of each zone, with Secteur marking each result.
        var zones = Carte!.Zones(etat);
        if (arriere) {
            zones.Reverse();
        }
        foreach (var (pos0, len) in zones) {
            long fin = pos0 + len;
            for (long d = 0; d < len && !ct.IsCancellationRequested; d += s) {
                // Backwards, offsets are counted from the zone end. Example: a zone at 4096 with
                // len 1536 and s 512 reads 5120, 4608, then 4096.
                long pos = arriere ? fin - s - d : pos0 + d;
                Secteur(source, dest, pos, tampon);
                Avancer(pos, s);
            }
            if (ct.IsCancellationRequested) {
                return;
            }
        }
    }

    /// <summary>
    /// Reads exactly tampon.Length bytes, so the buffer size sets the grain; a failure marks those
    /// bytes '-'.
    /// </summary>
    private bool Secteur(IDisque source, IDestination dest, long pos, byte[] tampon) {
        try {
            source.Lire(pos, tampon);
        } catch (ErreurDisque e) when (!e.Disparu) {
            Carte!.Marquer(pos, tampon.Length, CarteSauvetage.Mauvais);
            return false;
        }
        dest.Ecrire(pos, tampon);
        Carte!.Marquer(pos, tampon.Length, CarteSauvetage.Sauve);
        return true;
    }

    /// <summary>
    /// Every call gives Enregistrer a chance to save. At most once a second, the speed is
    /// recomputed in MiB/s from the bytes counted since the last update. Example: 3 MiB over 1500
    /// ms gives 2 MiB/s.
    /// </summary>
    private void Avancer(long pos, int n) {
        Position = pos;
        octetsDepuis += n;
        long maintenant = horloge.ElapsedMilliseconds;
        if (maintenant - tVitesse >= 1000) {
            VitesseMo = octetsDepuis / 1048576.0 / ((maintenant - tVitesse) / 1000.0);
            octetsDepuis = 0;
            tVitesse = maintenant;
        }
        Enregistrer();
    }

    /// <summary>
    /// Raises Ligne with the text; if nothing is subscribed, the text goes nowhere.
    /// </summary>
    internal void Dire(string t) {
        Ligne?.Invoke(t);
    }
}
