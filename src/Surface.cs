/*
 * Runs a surface test over a byte range of an IDisque and, on request, repairs what it found.
 * Lancer aligns the range, opens the log, runs Tester and then, if asked, Reparer. Tester reads 1
 * MiB blocks, times each one, paints the worst state into the Carte cells and hands failing blocks
 * to Couper, which narrows them down to single sectors recorded by AjouterMauvais. Reparer then
 * walks the Mauvais runs grain by grain, and afterwards the slow block positions that Tester
 * collected. Progress fields and counters are public and are updated as the work runs, and Pause
 * is polled between blocks.
 */
using System.Diagnostics;
using System.Text;

namespace SecteurFacile;

/// <summary>Erreur de lecture ou d'écriture sur le disque, avec son code Windows.</summary>
public sealed class ErreurDisque(int code, string message) : IOException(message)
{
    public int Code { get; } = code;
    /// <summary>
    /// Errors with Disparu set are never caught by the scan or repair handlers, so they leave
    /// Lancer instead of being counted as bad sectors.
    /// </summary>
    public bool Disparu => Code is 2 or 6 or 21 or 55 or 433 or 1167;
}

public sealed class LecteurOccupe(string message) : IOException(message);

/// <summary>
/// État d'une case de la carte, dans l'ordre de la légende de PageSecteurs et de
/// CarteSurface.Couleurs, que Compte indexe.
/// </summary>
public enum Etat : byte { NonTeste, Rapide, Bon, Lent, TresLent, Faible, Repare, Remplace, Mauvais, Irreparable }

public sealed class Surface
{
    public const int Cases = 6000;              // résolution de la carte (~800 ko d'écran)
    /// <summary>
    /// One read unit of 1 MiB, and also the longest run that AjouterMauvais lets a Mauvais entry
    /// grow to.
    /// </summary>
    public const int Bloc = 1 << 20;
    public const int MaxZones = 50_000;         // au-delà, on arrête le détail et on prévient

    /// <summary>
    /// Debut and Fin are byte offsets, and Position is the last byte offset reached, for display.
    /// </summary>
    public long Debut, Fin, Position;
    public double VitesseMo;
    public readonly Etat[] Carte = new Etat[Cases];
    /// <summary>
    /// Indexed by (int)Etat: each block adds one to the count of the state it was classed in.
    /// </summary>
    public readonly long[] Compte = new long[10];
    /// <summary>
    /// These two arrays are per map cell: how many bad sectors are still unresolved and whether any
    /// of them was replaced, both read by Resoudre.
    /// </summary>
    private readonly int[] mauvaisParCase = new int[Cases];
    private readonly bool[] remplaceDansCase = new bool[Cases];
    /// <summary>
    /// Runs are in sector numbers, not bytes.
    /// </summary>
    public readonly List<(long Debut, int Longueur)> Mauvais = [];
    public long SecteursMauvais, Recuperes, Remplaces, Irreparables, Rafraichis;
    public bool TropAbime;

    public string Phase = "";
    public event Action<string>? Ligne;
    public volatile bool Pause;
    /// <summary>
    /// Asked whether to force write access when OuvrirEcriture throws LecteurOccupe.
    /// </summary>
    public Func<string, bool>? LecteurOccupe;
    private StreamWriter? journal;
    /// <summary>
    /// secteur is the logical sector size; grain is the unit that Couper stops at and that Reparer
    /// reads and writes.
    /// </summary>
    private int secteur, grain;

    /// <summary>
    /// Log failures are swallowed, and each line is flushed so the log is complete up to the last
    /// message.
    /// </summary>
    private void Dire(string t)
    {
        try { journal?.WriteLine($"{DateTime.Now:HH:mm:ss}  {t}"); journal?.Flush(); } catch { }
        Ligne?.Invoke(t);
    }
    /// <summary>
    /// Maps a byte offset proportionally onto 0..Cases-1; for a 600 GB range, byte 300 GB lands in
    /// cell 3000, and the Max(1, …) guards a zero-length range.
    /// </summary>
    private int Case(long octet) => (int)Math.Clamp((octet - Debut) * Cases / Math.Max(1, Fin - Debut), 0, Cases - 1);
    /// <summary>
    /// Start offsets of blocks to refresh, capped at 100,000 entries in Tester.
    /// </summary>
    private readonly List<long> lents = [];

    /// <summary>
    /// Thresholds are milliseconds per MiB, so a block read in 45 ms/MiB is Bon.
    /// </summary>
    private static Etat Classer(double msParMo) => msParMo switch
    {
        <= 20 => Etat.Rapide,
        <= 60 => Etat.Bon,
        <= 200 => Etat.Lent,
        <= 600 => Etat.TresLent,
        _ => Etat.Faible,
    };
    /// <summary>
    /// A cell only moves to a higher Etat value, so it keeps the worst result of every block
    /// touching it.
    /// </summary>
    private void Noter(long pos, int n, Etat e)
    {
        Compte[(int)e]++;
        int a = Case(pos), b = Case(pos + n - 1);
        for (int i = a; i <= b; i++) if (Carte[i] < e) Carte[i] = e;
    }

    public string Lancer(IDisque d, OptionsSurface o, CancellationToken ct)
    {
        secteur = d.TailleSecteur;
        // Example: 512-byte logical sectors on a 4096-byte physical disk give a grain of 4096,
        // i.e. 8 sectors per grain.
        grain = Math.Max(secteur, d.SecteurPhysique);
        // Falls back to the logical sector when the physical size does not divide evenly.
        if (grain % secteur != 0 || Bloc % grain != 0) grain = secteur;
        // The start is rounded down to a grain boundary; Fin ≤ 0 or past the end means the whole
        // disk, otherwise Fin is rounded down to a sector.
        Debut = Math.Clamp(o.Debut - o.Debut % grain, 0, d.Longueur);
        Fin = o.Fin <= 0 || o.Fin > d.Longueur ? d.Longueur : o.Fin - o.Fin % secteur;
        if (Fin <= Debut) throw new ArgumentException("La zone à tester est vide.");
        // If the log cannot be created, the test still runs without one.
        if (o.FichierJournal != null)
            try { Directory.CreateDirectory(Path.GetDirectoryName(o.FichierJournal)!); journal = new StreamWriter(o.FichierJournal, false, new UTF8Encoding(true)); } catch { }
        try
        {
        Dire($"{d.Nom} : test de {Format.Taille(Fin - Debut)} (secteurs {Debut / secteur:N0} à {Fin / secteur - 1:N0}), secteurs de {secteur} octets"
             + (grain != secteur ? $" ({grain} en vrai sur le plateau : ils vont par {grain / secteur})." : "."));
        Tester(d, ct);
        string bilan = SecteursMauvais == 0 ? "Aucun secteur illisible trouvé." : Format.Nombre(SecteursMauvais) + " secteur(s) illisible(s) trouvé(s)" + (TropAbime ? " (au moins : le détail a été arrêté, il y en a trop)." : ".");
        Dire(bilan);
        // Repair is skipped after a cancellation and when there are neither bad runs nor slow
        // blocks to refresh.
        if (o.Reparer && !ct.IsCancellationRequested)
        {
            if (Mauvais.Count > 0 || (o.Rafraichir && lents.Count > 0))
            {
                Reparer(d, o, ct);
                bilan = $"{Format.Nombre(SecteursMauvais)} secteur(s) illisible(s) : {Format.Nombre(Recuperes)} récupéré(s) sans perte, {Format.Nombre(Remplaces)} remplacé(s) (contenu perdu), {Format.Nombre(Irreparables)} irréparable(s)."
                        + (Rafraichis > 0 ? " " + Format.Nombre(Rafraichis) + " bloc(s) lent(s) rafraîchi(s)." : "");
                Dire(bilan);
            }
        }
        if (ct.IsCancellationRequested) bilan = "Arrêté avant la fin. " + bilan;
        return bilan;
        }
        finally { Phase = ""; journal?.Dispose(); journal = null; }
    }

    /// <summary>
    /// Reads [Debut, Fin) sequentially, classifying each block by speed and splitting failing
    /// blocks to find the bad sectors.
    /// </summary>
    private void Tester(IDisque d, CancellationToken ct)
    {
        Phase = "Test de lecture";
        var buf = new byte[Bloc];
        var sw = new Stopwatch();
        var vitesse = Stopwatch.StartNew();
        long depuis = 0, mesurePrec = 0;

        for (long pos = Debut; pos < Fin && !ct.IsCancellationRequested; )
        {
            while (Pause && !ct.IsCancellationRequested) Thread.Sleep(100);
            // The last block may be shorter than Bloc.
            int n = (int)Math.Min(Bloc, Fin - pos);
            sw.Restart();
            try
            {
                d.Lire(pos, buf.AsSpan(0, n));
                // Scales the time to a full MiB: 512 KiB read in 15 ms gives 30 ms/MiB, so the
                // block is Bon.
                var e = Classer(sw.Elapsed.TotalMilliseconds * Bloc / n);
                Noter(pos, n, e);
                if (e >= Etat.Lent && lents.Count < 100_000) lents.Add(pos);
            }
            catch (ErreurDisque x) when (!x.Disparu)
            {
                Compte[(int)Etat.Mauvais]++;
                // Past MaxZones runs, failing blocks are counted whole without Couper, so
                // SecteursMauvais becomes a lower bound.
                if (Mauvais.Count >= MaxZones)  // trop pour détailler : on colorie et on compte
                { TropAbime = true; for (int i = Case(pos); i <= Case(pos + n - 1); i++) Carte[i] = Etat.Mauvais; SecteursMauvais += n / secteur; }
                else
                {
                    int avant = Mauvais.Count; long avantSecteurs = SecteursMauvais;
                    // Couper reuses buf, which is safe because a failed block's data is not kept.
                    Couper(d, pos, n, buf, ct);
                    // Cells still at their default value after Couper get Bon, so a readable part
                    // of the block still shows on the map.
                    for (int i = Case(pos); i <= Case(pos + n - 1); i++) if (Carte[i] == default) Carte[i] = Etat.Bon; // rien dans cette case
                    // Illisible d'un coup mais lisible par morceaux : encore grave, le compteur l'indique
                    // Such a block moves from the Mauvais count to the Faible one.
                    if (SecteursMauvais == avantSecteurs)
                    { Compte[(int)Etat.Mauvais]--; Noter(pos, n, Etat.Faible); if (lents.Count < 100_000) lents.Add(pos); Dire($"Bloc instable au secteur {pos / secteur:N0} : illisible d'un coup, lisible par morceaux."); }
                    else for (int i = avant; i < Mauvais.Count; i++) Dire(Mauvais[i].Longueur == 1 ? $"Secteur illisible : {Mauvais[i].Debut:N0}" : $"Secteurs illisibles : {Mauvais[i].Debut:N0} à {Mauvais[i].Debut + Mauvais[i].Longueur - 1:N0} ({Mauvais[i].Longueur})");
                }
            }
            // VitesseMo is recomputed at most once per second from the bytes read since the
            // previous measurement.
            pos += n; Position = pos; depuis += n;
            long maintenant = vitesse.ElapsedMilliseconds;
            if (maintenant - mesurePrec >= 1000)
            { VitesseMo = depuis / 1048576.0 / ((maintenant - mesurePrec) / 1000.0); depuis = 0; mesurePrec = maintenant; }
        }
    }

    /// <summary>
    /// Narrows a failing range to bad sectors: pieces are 64 KiB when that is a multiple of grain,
    /// otherwise one grain, and every piece that fails is split again. Example: a 1 MiB failure
    /// becomes 16 reads of 64 KiB, a failing 64 KiB becomes 16 reads of 4096, and a failing 4096
    /// marks its 8 sectors.
    /// </summary>
    private void Couper(IDisque d, long pos, int n, byte[] tampon, CancellationToken ct)
    {
        // At grain size the range cannot be split further, so every sector in it is recorded as
        // bad.
        if (n <= grain)
        {
            for (long s = pos / secteur; s < (pos + n) / secteur; s++) AjouterMauvais(s);
            return;
        }
        int coupe = (n > 65536 && 65536 % grain == 0) ? 65536 : grain;
        for (long p = pos; p < pos + n && !ct.IsCancellationRequested; p += coupe)
        {
            int l = (int)Math.Min(coupe, pos + n - p);
            try { d.Lire(p, tampon.AsSpan(0, l)); }
            catch (ErreurDisque x) when (!x.Disparu) { Couper(d, p, l, tampon, ct); }
        }
    }
    /// <summary>
    /// Consecutive sector numbers extend the last run: sectors 100, 101 and 102 become (100, 3).
    /// </summary>
    private void AjouterMauvais(long numero)
    {
        SecteursMauvais++;
        int c = Case(numero * secteur);
        mauvaisParCase[c]++; Carte[c] = Etat.Mauvais;
        if (Mauvais.Count > 0 && Mauvais[^1].Debut + Mauvais[^1].Longueur == numero && Mauvais[^1].Longueur < Bloc)
            Mauvais[^1] = (Mauvais[^1].Debut, Mauvais[^1].Longueur + 1);
        else Mauvais.Add((numero, 1));
    }

    /// <summary>
    /// Opens the disk for writing and reworks each bad run one grain at a time, then optionally
    /// rewrites slow blocks. The write handle is closed in the finally block whatever happens.
    /// </summary>
    private void Reparer(IDisque d, OptionsSurface o, CancellationToken ct)
    {
        Phase = "Réparation";
        Dire("Réparation : les lecteurs de ce disque sont mis hors service le temps du travail.");
        // If the drive is busy and the callback agrees, Forcer is set and the open is retried
        // once; a second failure propagates.
        try { d.OuvrirEcriture(); }
        catch (LecteurOccupe x) when (d is DisquePhysique p && LecteurOccupe != null && LecteurOccupe(x.Message))
        { Dire("Un lecteur était tenu ouvert par un autre programme : mise hors service forcée."); p.Forcer = true; d.OuvrirEcriture(); }
        try
        {
        var tampon = new byte[grain];
        var ecrit = new byte[grain];
        var zero = new byte[grain];
        // Number of logical sectors in one grain, used to update the counters and Resoudre.
        int secteursParGrain = grain / secteur;

        foreach (var zone in Mauvais)
        {
            long pos = zone.Debut * secteur, fin = (zone.Debut + zone.Longueur) * secteur;
            // Starts at the grain boundary below the run. Example: sector 9 with 512-byte sectors
            // and a 4096-byte grain gives p = 4096, which covers sectors 8 to 15.
            for (long p = pos - pos % grain; p < fin && !ct.IsCancellationRequested; p += grain)
            {
                while (Pause && !ct.IsCancellationRequested) Thread.Sleep(100);
                // A partial grain past the end of the disk is skipped.
                if (p + grain > d.Longueur) break;
                long num = p / secteur;
                string quoi = secteursParGrain == 1 ? $"Secteur {num:N0}" : $"Secteurs {num:N0} à {num + secteursParGrain - 1:N0}";
                Position = p;
                int c = Case(p);
                bool lu = false;
                int essai = 1;
                // At least one attempt is made even when Tentatives is 0 or negative; essai is
                // incremented once more after a success, so essai - 1 is the attempt that worked.
                for (; essai <= Math.Max(1, o.Tentatives) && !lu && !ct.IsCancellationRequested; essai++)
                    try { d.Lire(p, tampon); lu = true; }
                    catch (ErreurDisque x) when (!x.Disparu) { }

                // A cancellation with nothing read stops here without writing zeros.
                if (ct.IsCancellationRequested && !lu) break;
                try
                {
                    if (lu)
                    {
                        // On réécrit ce qui a été lu (le disque remappe la zone si besoin), puis on relit pour contrôler.
                        d.Ecrire(p, tampon); d.Lire(p, ecrit);
                        // A mismatch is thrown as an ordinary disk error so that the catch below
                        // counts the grain as irreparable.
                        if (!ecrit.AsSpan().SequenceEqual(tampon)) throw new ErreurDisque(23, "relecture différente");
                        Recuperes += secteursParGrain; Dire($"{quoi} : relu à l'essai {essai - 1}, réécrit, rien de perdu.");
                        for (int k = 0; k < secteursParGrain; k++) Resoudre(c, false);
                    }
                    else if (o.Remplacer)
                    {
                        // The zeros are read back without comparing, so the grain counts as
                        // replaced unless the write or the read fails.
                        d.Ecrire(p, zero); d.Lire(p, ecrit);
                        Remplaces += secteursParGrain; Dire($"{quoi} : illisible après {o.Tentatives} essais, remplacé (son contenu est perdu).");
                        for (int k = 0; k < secteursParGrain; k++) Resoudre(c, true);
                    }
                    else Dire(quoi + " : toujours illisible, laissé tel quel.");
                }
                catch (ErreurDisque x) when (!x.Disparu)
                { Irreparables += secteursParGrain; Carte[c] = Etat.Irreparable; Dire(quoi + " : irréparable, le disque refuse (" + x.Message + ")."); }
            }
            // A cancellation ends the whole walk, not just the current run.
            if (ct.IsCancellationRequested) break;
        }
        // Rafraîchir les blocs lents : relire + réécrire, le disque remappe les faibles, « Lent » disparaît.
        if (o.Rafraichir && !ct.IsCancellationRequested && lents.Count > 0)
        {
            Phase = "Rafraîchissement des blocs lents";
            var buf = new byte[Bloc];
            var sw = new Stopwatch();
            foreach (long pos in lents)
            {
                if (ct.IsCancellationRequested) break;
                // Each block is rewritten with its own data and then timed again.
                int n = (int)Math.Min(Bloc, Fin - pos);
                Position = pos;
                try
                {
                    d.Lire(pos, buf.AsSpan(0, n));
                    d.Ecrire(pos, buf.AsSpan(0, n));
                    sw.Restart(); d.Lire(pos, buf.AsSpan(0, n));
                    var z = Classer(sw.Elapsed.TotalMilliseconds * Bloc / n);
                    Rafraichis++;
                    // If the timed re-read now classes at or below Etat.Repare, Lent and TresLent
                    // cells of that block become Repare; other states are left alone.
                    if (z <= Etat.Repare) for (int i = Case(pos); i <= Case(pos + n - 1); i++) if (Carte[i] is Etat.Lent or Etat.TresLent) Carte[i] = Etat.Repare;
                }
                catch (ErreurDisque x) when (!x.Disparu) { Dire($"Bloc lent au secteur {pos / secteur:N0} : pas rafraîchi ({x.Message})."); }
            }
        }
        }
        finally { d.FermerEcriture(); }
    }
    /// <summary>
    /// Called once per sector resolved in cell c; when its count reaches zero and the cell still
    /// shows Mauvais, it becomes Remplace if any sector there was zero-filled, otherwise Repare.
    /// </summary>
    private void Resoudre(int c, bool remplace)
    {
        if (remplace) remplaceDansCase[c] = true;
        if (--mauvaisParCase[c] <= 0 && Carte[c] == Etat.Mauvais)
            Carte[c] = remplaceDansCase[c] ? Etat.Remplace : Etat.Repare;
    }
}
