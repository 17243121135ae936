/*
 * Runs end-to-end checks of the rescue tool and writes each result as an OK or FAUTE line in
 * rapport.txt. Most checks build their input in memory: a FauxDisque with hard, weak and dead
 * sectors, hand-written files of many formats, and a small NTFS volume laid out byte by byte. As
 * administrator it also creates a 200 MB VHD with diskpart, fills and half-deletes it, then scans,
 * images, writes to and analyses it. Every test receives the same verifier delegate, which counts
 * failures without stopping the run, and Lancer turns the count into the exit code.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SecteurFacile;

/// <summary>
/// Essais de bout en bout, sur des choses fabriquées (un faux disque avec des secteurs abîmés,
/// un vrai NTFS à la main, de vrais fichiers docx et mp4),
/// mais aussi, quand on est administrateur, sur un vrai disque virtuel monté par Windows.
/// </summary>
public static class Essais
{
    /// <summary>
    /// Reports how large a workspace RtlCompressBuffer needs for a compression format; Compression
    /// calls it first and allocates exactly that many bytes.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int RtlGetCompressionWorkSpaceSize(ushort format, out int taille, out int fragment);

    /// <summary>
    /// Compresses with the Windows implementation, using the given chunk size and workspace, and
    /// returns an NTSTATUS whose zero value means success. `final` receives the compressed length,
    /// which sets how much is passed to Ntfs.Lznt1.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int RtlCompressBuffer(
        ushort format, byte[] source, int tailleSource, byte[] dest, int tailleDest,
        int tranche, out int final, byte[] travail);

    /// <summary>
    /// Runs the tests in a fixed order and writes the report to rapport.txt in dossier. An
    /// exception escaping any test stops the remaining ones, is logged with its stack trace and
    /// counts as one fault.
    /// </summary>
    public static int Lancer(string dossier)
    {
        var r = new StringBuilder();
        var fautes = 0;
        // Only counts and records, so a failed check never prevents the following ones from
        // running.
        void verifier(bool ok, string texte)
        {
            if (!ok) { fautes++; }
            r.AppendLine((ok ? "OK    " : "FAUTE ") + texte);
        }
        try
        {
            // The folder must exist before the tests write their maps, images, journal and report
            // into it.
            Directory.CreateDirectory(dossier);
            r.AppendLine($"Secteur Facile {Program.Version} · {RuntimeInformation.OSDescription} · administrateur : {Disques.EstAdministrateur()}");

            // Each fabricated test builds its own FauxDisque and uses file names of its own in
            // dossier, so none depends on another's output; only the listing and the administrator
            // part touch the real machine.
            Carte(verifier, dossier);
            SurfaceEtReparation(verifier, dossier);
            SauvetageComplet(verifier, dossier);
            SanteSmart(verifier);
            Compression(verifier);
            ParSignatures(verifier, dossier);
            NtfsFabrique(verifier, dossier);
            var disques = Disques.Lister();
            var volumes = Volumes.Lister();
            r.AppendLine($"Disques vus : {disques.Count}, lecteurs : {volumes.Count}");
            foreach (var d in disques) { r.AppendLine($"      {d.Titre} : {d.Detail}, secteurs {d.Secteur}/{d.SecteurPhysique}"); }
            foreach (var v in volumes) { r.AppendLine($"      {v.Titre} : {v.Detail}"); }
            // Needs at least one disk and a volume flagged as the Windows one; on a machine where
            // neither is detected, both checks fail.
            verifier(disques.Count > 0 && volumes.Any(v => v.Systeme), "liste des disques et des lecteurs, lecteur de Windows reconnu");
            verifier(disques.Any(x => x.Systeme), "le disque de Windows est marqué intouchable");
            // SMART reads and the VHD test run only as administrator; the health lines are
            // informational and never go through verifier.
            if (Disques.EstAdministrateur())
            {
                foreach (var d in disques)
                {
                    var h = Sante.Lire(d.Chemin);
                    r.AppendLine($"      santé du disque {d.Numero} : " + (h.Disponible
                        ? $"{h.Verdict}, {h.Attributs.Count} mesures, {h.Temperature} °C, {h.Heures} h, remplacés {h.Realloues}, en attente {h.EnAttente}"
                        : "indisponible : " + h.Raison));
                    // Each attribute is printed as id:value/worst/threshold/raw in hex, with "!"
                    // and its state appended when that state is not "bon".
                    if (h.Disponible) { r.AppendLine("        " + string.Join(" | ", h.Attributs.Select(z => $"{z.Id}:{z.Valeur}/{z.Pire}/{z.Seuil}/{z.Brut:X}" + (z.Etat != "bon" ? "!" + z.Etat : "")))); }
                }
                VraiDisqueVirtuel(verifier, r, dossier);
            }
            else
            {
                r.AppendLine("--    essais sur un vrai disque sautés (pas administrateur)");
                // Les accents de chkdsk doivent aller sur un vrai lecteur
                var f = Volumes.Lister().FirstOrDefault(x => x.Lettre != "" && !x.Systeme);
                if (f is not null)
                {
                    var refus = new StringBuilder();
                    // Without administrator rights chkdsk is expected to refuse, and only the
                    // wording of its output matters here.
                    SystemeFichiers.Chkdsk(f, SystemeFichiers.Mode.Verifier, (l, _) => refus.AppendLine(l));
                    var s = refus.ToString();
                    // Passes if "Accès refusé" appears intact or if no "Acc" appears at all;
                    // output decoded with the wrong code page would keep "Acc" followed by garbled
                    // bytes and fail. The second output line is quoted in the report.
                    verifier(s.Contains("Accès refusé") || !s.Contains("Acc"),
                        "accents de chkdsk : " + s.Split('\n').Skip(1).FirstOrDefault()?.Trim());
                }
            }
        }
        catch (Exception e) { fautes++; r.AppendLine("ERREUR " + e); }
        r.AppendLine(fautes == 0 ? "TOUT EST BON" : fautes + " FAUTE(S)");
        // UTF-8 without a byte-order mark, unlike chkdsk.txt further down, which is written with
        // one.
        File.WriteAllText(Path.Combine(dossier, "rapport.txt"), r.ToString(), new UTF8Encoding(false));
        // Exit code 0 only when no check failed, 1 otherwise.
        return fautes == 0 ? 0 : 1;
    }

    /// <summary>La carte du sauvetage : les cases, l'aller-retour dans le fichier, et le reprise qui ne gâche rien.</summary>
    private static void Carte(Action<bool, string> verifier, string dossier)
    {
        // Des cases collées comme à l'analyse en cours, puis renversées d'un coup
        var c = new CarteSauvetage(10_000);
        // Later marks overwrite earlier ones. Traced: 0–4100 '+', 4100–4200 '*', 4200–4300 '-',
        // 4300–5000 '*', 5000–9000 never marked, 9000–10000 '+'. That gives six ranges holding
        // 5100 '+', 800 '*', 100 '-' and 4000 '?' bytes, which is exactly what the check below
        // expects.
        c.Marquer(0, 4_000, '+');
        c.Marquer(4_000, 1_000, '*');
        c.Marquer(4_200, 100, '-');
        c.Marquer(3_900, 200, '+');
        c.Marquer(9_000, 1_000, '+');
        var tout = c.Tout();
        // The ranges must cover 0 to the full size without a gap, and two neighbours may never
        // share a state, which proves that adjacent equal ranges were merged.
        var colle = tout[0].pos == 0 && tout[^1].pos + tout[^1].len == 10_000;
        for (var i = 1; i < tout.Count; i++) { if (tout[i].pos != tout[i - 1].pos + tout[i - 1].len || tout[i].etat == tout[i - 1].etat) { colle = false; } }
        verifier(colle && c.Octets('+') == 5_100 && c.Octets('*') == 800 && c.Octets('-') == 100 && c.Octets('?') == 4_000 && tout.Count == 6,
            "carte du sauvetage : " + string.Join(" ", tout.Select(z => $"{z.pos}+{z.len}{z.etat}")));
        var chemin = Path.Combine(dossier, "carte.map");
        // 4200 is the current position saved with the map.
        c.Enregistrer(chemin, 4_200);
        var recu = CarteSauvetage.Charger(chemin, 10_000);
        // Reloading must give the same ranges. Charger must return null when the size passed
        // differs from the saved size, so a map cannot be resumed on a disk of another size.
        verifier(recu is not null && recu.Tout().SequenceEqual(tout) && CarteSauvetage.Charger(chemin, 20_000) is null,
            "carte enregistrée puis relue (et refusée pour un disque d'une autre taille)");
    }

    /// <summary>La surface : des disques à vrais secteurs de 4096, et la réparation qui ne garde plus l'erreur dans ses caches.</summary>
    private static void SurfaceEtReparation(Action<bool, string> verifier, string dossier)
    {
        // Un disque à vrais secteurs de 4096 octets, comme les disques 4Kn :
        // la réparation doit jeter les caches de 4096 octets
        {
            // 8 MiB fake disk with 4096-byte physical sectors; seed 5 fixes its random content,
            // which is snapshotted before any repair.
            var d = new FauxDisque(8 * 1024 * 1024, 5) { Physique = 4096 };
            var avant = (byte[])d.Donnees.Clone();
            // Logical sectors 4096–4103 are exactly one physical sector (4096×512 = 512×4096).
            // Sectors 9000–9015 start at byte 4 608 000 = 1125×4096 and span two physical sectors,
            // so all 24 bad logical sectors fill whole physical sectors.
            d.Durs.UnionWith(Enumerable.Range(4096, 8).Select(x => (long)x));      // les secteurs 4096 à 4103
            d.Durs.UnionWith(Enumerable.Range(9000, 16).Select(x => (long)x));
            var s = new Surface();
            // Read count taken before the run, so the report shows only the reads made by the
            // scan.
            long lu = d.Lectures;
            var bilan = s.Lancer(d, new OptionsSurface { Reparer = true, Tentatives = 3 }, CancellationToken.None);
            // All 24 logical sectors must be replaced and none left irreparable, and afterwards
            // the fake disk must list no hard sector.
            var ok = s.Remplaces == 24 && s.Irreparables == 0 && d.Durs.Count == 0;
            for (var i = 0; i < d.Donnees.Length / 512 && ok; i++)
            {
                var gâté = i is >= 9000 and < 9016 || i is >= 4096 and < 4104;
                var donnees = d.Donnees.AsSpan(i * 512, 512);
                // Replaced sectors must be all zero and every other sector byte-identical to the
                // snapshot, which shows that the repair wrote nowhere else.
                ok = gâté ? donnees.IndexOfAnyExcept((byte)0) < 0 : donnees.SequenceEqual(avant.AsSpan(i * 512, 512));
            }
            // Bad ranges are reported in logical sectors, one entry per contiguous run.
            verifier(ok && s.Mauvais.SequenceEqual(new (long, int)[] { (4096, 8), (9000, 16) }),
                $"disque à vrais secteurs de 4096 octets : {bilan} ({d.Lectures - lu} lectures)");
        }
        // 48 MiB disk with two adjacent hard sectors, one isolated hard sector, a weak sector that
        // fails three reads and a dead sector.
        var faux = new FauxDisque(48 * 1024 * 1024, 1);
        var avant2 = (byte[])faux.Donnees.Clone();
        faux.Durs.UnionWith(new long[] { 1_000, 1_001, 5_000 });
        faux.Faibles[20_000] = 3;
        faux.Morts.Add(70_000);

        var s1 = new Surface();
        var b1 = s1.Lancer(faux, new OptionsSurface(), CancellationToken.None);
        // Scan only: 1000 and 1001 merge into one range, and the weak sector still counts as bad
        // in this pass, so 2+1+1+1 = 5 bad sectors. The disk must not be left in write mode.
        verifier(s1.Mauvais.SequenceEqual(new (long, int)[] { (1_000, 2), (5_000, 1), (20_000, 1), (70_000, 1) })
                 && s1.SecteursMauvais == 5 && !faux.EnEcriture,
            "test de surface : " + string.Join(", ", s1.Mauvais.Select(m => $"{m.Debut}×{m.Longueur}")) + " → " + b1);
        // The map counts cells, not sectors: the four ranges give four bad cells, no cell may stay
        // untested, and the data must be unchanged byte for byte.
        verifier(s1.Carte.Count(e => e == Etat.Mauvais) == 4 && s1.Carte.All(e => e != Etat.NonTeste)
                 && faux.Donnees.AsSpan().SequenceEqual(avant2),
            "carte : 4 cases mauvaises, tout le reste testé, rien d'écrit pendant un test seul");

        // Set back to three failures before the repair run.
        faux.Faibles[20_000] = 3;                       // se casse encore 3 fois, puis redevient lisible
        var s2 = new Surface();
        // With five attempts the weak sector must read back (Recuperes 1), the three hard sectors
        // must be replaced (Remplaces 3), and the dead one stays irreparable. The journal goes to
        // a file in dossier.
        b1 = s2.Lancer(faux, new OptionsSurface { Reparer = true, Tentatives = 5,
            FichierJournal = Path.Combine(dossier, "journal surface.txt") }, CancellationToken.None);
        verifier(s2.Recuperes == 1 && s2.Remplaces == 3 && s2.Irreparables == 1, "réparation : " + b1);
        var tout = true;
        for (var i = 0; i < faux.Donnees.Length / 512; i++)
        {
            var avantLigne = avant2.AsSpan(i * 512, 512);
            var apresLigne = faux.Donnees.AsSpan(i * 512, 512);
            // Only sectors 1000, 1001 and 5000 may differ from the snapshot, and they must be
            // zero; the weak sector must keep its original bytes.
            if (i is 1_000 or 1_001 or 5_000 ? apresLigne.IndexOfAnyExcept((byte)0) >= 0 : !apresLigne.SequenceEqual(avantLigne)) { tout = false; }
        }
        verifier(tout && !faux.EnEcriture,
            "après réparation : secteur faible récupéré à l'identique, 3 secteurs remplacés par des zéros, tout le reste intact");
        // Counted in cells again: 1000–1001 and 5000 make two replaced cells, 20000 one repaired
        // cell, and 70000 one irreparable cell.
        verifier(s2.Carte.Count(e => e == Etat.Remplace) == 2 && s2.Carte.Count(e => e == Etat.Repare) == 1 && s2.Carte.Count(e => e == Etat.Irreparable) == 1,
            "carte après réparation : 2 cases remplacées, 1 réparée, 1 irréparable");

        var s3 = new Surface();
        s3.Lancer(faux, new OptionsSurface(), CancellationToken.None);
        // A fresh scan must find only the dead sector, which shows that the replaced and recovered
        // sectors now read cleanly.
        verifier(s3.SecteursMauvais == 1 && s3.Mauvais[0].Debut == 70_000, "nouveau test après réparation : il ne reste que le secteur mort");

        var s4 = new Surface();
        // The zone runs from byte 33 554 432 to 41 943 040 and contains the dead sector at 70
        // 000×512 = 35 840 000, so exactly one bad sector is expected. The Compte totals must add
        // up to 8 over these 8 MiB.
        s4.Lancer(faux, new OptionsSurface { Debut = 32 * 1024 * 1024, Fin = 40 * 1024 * 1024 }, CancellationToken.None);
        verifier(s4.SecteursMauvais == 1 && s4.Compte.Sum() == 8, "test d'une zone seulement (32 à 40 Mo)");
    }

    /// <summary>Le sauvetage complet : passage entier, reprise avec la carte, image, et arrêt en plein milieu puis suite.</summary>
    private static void SauvetageComplet(Action<bool, string> verifier, string dossier)
    {
        // Un disque à vrais secteurs de 4096 octets : on lit par bandes de secteurs de ce disque
        // et les secteurs mauvais ne doivent plus se cacher dans le buffer de Windows
        {
            // Same layout as the surface test: 24 bad logical sectors that fill three whole
            // physical sectors.
            var d = new FauxDisque(8 * 1024 * 1024, 6) { Physique = 4096 };
            d.Durs.UnionWith(Enumerable.Range(4096, 8).Select(x => (long)x));
            d.Durs.UnionWith(Enumerable.Range(9000, 16).Select(x => (long)x));
            var chemin = Path.Combine(dossier, "sauvetage-4096.img");
            // The old image and map are deleted so the run starts from nothing instead of
            // resuming.
            File.Delete(chemin);
            File.Delete(chemin + ".map");
            var s = new Sauvetage { Reprises = 1 };
            string b;
            using (var f = new DestinationFichier(chemin, d.Longueur))
            {
                // The destination is disposed before the image is read back, so the file is
                // complete when it is compared.
                b = s.Lancer(d, f, fichierCarte: chemin + ".map", null, CancellationToken.None);
            }
            var contenu = File.ReadAllBytes(chemin);
            // Exactly 24×512 bytes must be lost ('-') and all the rest rescued ('+'); in the
            // image, lost sectors must be zero and every other sector equal to the disk.
            var ok = s.Carte.Octets('-') == 24 * 512 && s.Carte.Octets('+') == d.Longueur - 24 * 512;
            for (var i = 0; i < contenu.Length / 512 && ok; i++)
            {
                ok = d.Durs.Contains(i) ? contenu.AsSpan(i * 512, 512).IndexOfAnyExcept((byte)0) < 0
                    : contenu.AsSpan(i * 512, 512).SequenceEqual(d.Donnees.AsSpan(i * 512, 512));
            }
            verifier(ok, $"sauvetage d'un disque à vrais secteurs de 4096 octets : {b} ({d.Lectures} lectures)");
        }
        var d2 = new FauxDisque(40 * 1024 * 1024, 2);
        d2.Durs.UnionWith(new long[] { 100, 30_000, 30_001 });
        // 3 + 300 hard sectors make étendue 303; sector 60000 is weak and fails six reads.
        for (long b = 50_000; b < 50_300; b++) { d2.Durs.Add(b); }
        d2.Faibles[60_000] = 6;
        var étendue = d2.Durs.Count;

        var image = Path.Combine(dossier, "sauvetage.img");
        var carte = image + ".map";
        File.Delete(image);
        File.Delete(carte);
        var s1 = new Sauvetage { Reprises = 1 };
        string rapport;
        using (var f = new DestinationFichier(image, d2.Longueur))
        {
            rapport = s1.Lancer(d2, f, fichierCarte: carte, null, CancellationToken.None);
        }
        var pertes = s1.Carte.Octets('-');
        // After a pass with Reprises 1 the weak sector is still lost too, so the losses are
        // (303+1)×512 = 155 648 bytes, and no byte may remain in the '?', '*' or '/' states.
        verifier(pertes == (étendue + 1) * 512 && s1.Carte.Octets('+') == d2.Longueur - pertes
                 && s1.Carte.Octets('?') + s1.Carte.Octets('*') + s1.Carte.Octets('/') == 0,
            "sauvetage, premier passage : " + rapport);

        // Reprise depuis la carte
        var chargée = CarteSauvetage.Charger(carte, d2.Longueur);
        // The resumed run with Reprises 5 must recover the weak sector, leaving exactly the 303
        // hard sectors lost.
        var s2 = new Sauvetage { Reprises = 5 };
        using (var f = new DestinationFichier(image, d2.Longueur))
        {
            rapport = s2.Lancer(d2, f, fichierCarte: carte, chargée, CancellationToken.None);
        }
        verifier(chargée is not null && s2.Carte.Octets('-') == étendue * 512, "sauvetage repris avec la carte : " + rapport);

        // L'image : identique au disque partout où il est lisible, et vide là où il les a perdus
        var octets = File.ReadAllBytes(image);
        var bon = octets.Length == d2.Donnees.Length;
        for (var i = 0; i < octets.Length / 512 && bon; i++)
        {
            var lu = octets.AsSpan(i * 512, 512);
            // Hard sectors must read as zeros, and every other sector, the recovered weak one
            // included, must equal the disk.
            if (d2.Durs.Contains(i) ? lu.IndexOfAnyExcept((byte)0) >= 0 : !lu.SequenceEqual(d2.Donnees.AsSpan(i * 512, 512))) { bon = false; }
        }
        verifier(bon, "image : identique au disque partout où il est lisible, zéros à la place des secteurs perdus");

        // Un arrêt au milieu, puis on continue là où il s'est arrêté
        File.Delete(image);
        File.Delete(carte);
        var d3 = new FauxDisque(40 * 1024 * 1024, 3);
        // The token source lives until the method ends, after both runs.
        using var arret = new CancellationTokenSource();
        var s3 = new Sauvetage();
        var tache = Task.Run(() =>
        {
            using var f = new DestinationFichier(image, d3.Longueur);
            return s3.Lancer(d3, f, fichierCarte: carte, null, arret.Token);
        });
        // Polls every millisecond until the rescue has passed 8 MiB or finished by itself, then
        // cancels and waits for the task, so the map file is final before it is loaded.
        while (s3.Position < 8 * 1024 * 1024 && !tache.IsCompleted) { Thread.Sleep(1); }
        arret.Cancel();
        tache.Wait();
        var arrêt = CarteSauvetage.Charger(carte, d3.Longueur);
        // -1 when no map could be loaded, which fails the plusLoin > 0 check.
        var plusLoin = arrêt?.Octets('+') ?? -1;
        var s4 = new Sauvetage();
        using (var f = new DestinationFichier(image, d3.Longueur))
        {
            // Resuming from the map must finish the disk. The whole image can then be compared
            // with the disk data because d3 has no bad sectors.
            s4.Lancer(d3, f, fichierCarte: carte, arrêt, CancellationToken.None);
        }
        verifier(plusLoin > 0 && s4.Carte.Octets('+') == d3.Longueur && File.ReadAllBytes(image).SequenceEqual(d3.Donnees),
            "sauvetage arrêté à " + Format.Taille(plusLoin) + " puis continué jusqu'au bout : image identique");
    }

    /// <summary>La santé : les mesures du disque et ce qu'on en conclut, sur des mesures fabriquées.</summary>
    private static void SanteSmart(Action<bool, string> verifier)
    {
        // Tuples are (id, value, threshold, raw). For 194 the raw 193 274 839 078 is 0x2D00140026:
        // its low byte is 38 while higher bytes are nonzero, and the expected temperature is 38.
        // The raw value of attribute 9 gives Heures 12345.
        var fabriqué = DonnéesSmart(
            (5, 100, 10, 0), (9, 90, 0, 12345), (194, 60, 0, 193_274_839_078),
            (197, 100, 0, 0), (198, 100, 0, 0), (199, 200, 0, 0));
        var a = new Bilan();
        Sante.Interpreter(a, fabriqué.valeurs, fabriqué.seuils);

        // Nonzero raw counts on 5 and 197 (8 and 2) with values above their thresholds must give
        // "À surveiller", Realloues 8 and EnAttente 2.
        var fabriqué2 = DonnéesSmart((5, 100, 10, 8), (197, 100, 0, 2), (199, 200, 0, 14));
        var b = new Bilan();
        Sante.Interpreter(b, fabriqué2.valeurs, fabriqué2.seuils);

        // Attribute 5 has value 5, under its threshold of 10, so the verdict must be "En danger".
        var fabriqué3 = DonnéesSmart((5, 5, 10, 2_400), (197, 100, 0, 50));
        var c = new Bilan();
        Sante.Interpreter(c, fabriqué3.valeurs, fabriqué3.seuils);

        verifier(a.Verdict == "Bon" && a.Temperature == 38 && a.Heures == 12345
                 && b.Verdict == "À surveiller" && b.Realloues == 8 && b.EnAttente == 2
                 && c.Verdict == "En danger",
            $"santé : {a.Verdict} ({a.Temperature} °C, {a.Heures} h) / {b.Verdict} / {c.Verdict}");
    }

    /// <summary>De la fausse mesure du disque, à la place de celle que Windows fabriquerait à partir des bytes de retour.</summary>
    internal static (byte[] valeurs, byte[] seuils) DonnéesSmart(params (int id, int valeur, int seuil, long brut)[] attributs)
    {
        // Both tables are 512 bytes; 12-byte entries begin at offset 2, so entry i starts at 2 +
        // 12i, which puts the first three at 2, 14 and 26.
        var valeurs = new byte[512];
        var seuils = new byte[512];
        for (var i = 0; i < attributs.Length; i++)
        {
            var d = 2 + i * 12;
            valeurs[d] = (byte)attributs[i].id;
            // Only the low byte of the two-byte flag field is set.
            valeurs[d + 1] = 0x33; // les drapeaux d'un vrai attribut
            // Current and worst values are set equal.
            valeurs[d + 3] = (byte)attributs[i].valeur;
            valeurs[d + 4] = (byte)attributs[i].valeur;
            // Raw value: the six low-order bytes of brut, little-endian, at entry offsets 5 to 10;
            // any higher bits of brut are dropped.
            for (var k = 0; k < 6; k++) { valeurs[d + 5 + k] = (byte)(attributs[i].brut >> (8 * k)); }
            // Threshold entries use the same id at the same offset, with the threshold in the next
            // byte.
            seuils[d] = (byte)attributs[i].id;
            seuils[d + 1] = (byte)attributs[i].seuil;
        }
        return (valeurs, seuils);
    }

    /// <summary>La compression NTFS : l'algorithme LZNT1 de Windows, décompressé par le nôtre.</summary>
    private static void Compression(Action<bool, string> verifier)
    {
        // Des données qui se compressent (une phrase répétée), puis du bruit, puis des zéros
        var entrée = new byte[64 * 1024];
        // The first 40 000 bytes repeat the phrase, 9 000 seeded random bytes follow, and the last
        // 16 536 bytes stay zero, so the input mixes repetitive, incompressible and empty
        // stretches.
        var texte = Encoding.UTF8.GetBytes("Secteur Facile répare les disques durs. ");
        for (var i = 0; i < 40000; i++) { entrée[i] = texte[i % texte.Length]; }
        new Random(5).NextBytes(entrée.AsSpan(40000, 9000));

        // Format 2 is COMPRESSION_FORMAT_LZNT1 and is passed to both calls.
        RtlGetCompressionWorkSpaceSize(2, out var taille, out _);
        // Twice the input size leaves room even when a chunk does not compress.
        var dest = new byte[entrée.Length * 2];
        // Compresses in 4096-byte chunks; `final` receives the compressed length.
        var code = RtlCompressBuffer(2, entrée, entrée.Length, dest, dest.Length, 4096, out var final, new byte[taille]);
        var relue = new byte[entrée.Length];
        // Only the first `final` bytes are decompressed, into a buffer of the original size. The
        // result must equal the input, and the compressed form must be smaller than it.
        var fait = Ntfs.Lznt1(dest.AsSpan(0, final), relue);
        verifier(code == 0 && final < entrée.Length && relue.AsSpan().SequenceEqual(entrée),
            $"décompression NTFS (LZNT1) : {entrée.Length} octets compressés en {final} par Windows, relus à l'identique ({fait})");
    }

    /// <summary>Un vrai fichier PNG : la signature, puis les morceaux IHDR, IDAT et IEND.</summary>
    private static byte[] Png()
    {
        using var ms = new MemoryStream();
        // Eight-byte PNG file signature.
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // Each chunk is a 4-byte big-endian length, a 4-byte type, the data and four trailing
        // bytes in the CRC position. The file totals 8 + 25 + 70 012 + 12 = 70 057 bytes, the size
        // the scanner must report.
        void Morceau(string type, byte[] d)
        {
            Span<byte> longueur = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(longueur, (uint)d.Length);
            ms.Write(longueur);
            ms.Write(Encoding.ASCII.GetBytes(type));
            ms.Write(d);
            ms.Write(new byte[] { 1, 2, 3, 4 });
        }
        Morceau("IHDR", new byte[13]);
        var données = new byte[70_000];
        // Random IDAT data keep the chunk at its full 70 000 bytes.
        new Random(9).NextBytes(données);            // des données qui ne se compressent pas
        Morceau("IDAT", données);
        Morceau("IEND", Array.Empty<byte>());
        return ms.ToArray();
    }

    /// <summary>Un vrai fichier JPEG : les marqueurs d'en-tête, quantification et Huffman, puis les données d'image.</summary>
    private static byte[] Jpeg()
    {
        using var ms = new MemoryStream();
        // Start of image followed by an APP0 segment whose length field of 16 counts its two
        // length bytes, "JFIF\0" and nine zero bytes.
        ms.Write(new byte[] { 0xff, 0xd8, 0xff, 0xe0, 0x00, 0x10 });
        ms.Write("JFIF\0"u8);
        ms.Write(new byte[9]);
        // Each length counts its own two bytes: 0x43 = 2 + 65, 0x0b = 2 + 9, 0x14 = 2 + 18 and
        // 0x08 = 2 + 6, matching the zero bodies written after them.
        ms.Write(new byte[] { 0xff, 0xdb, 0x00, 0x43 });      // table de quantification
        ms.Write(new byte[65]);
        ms.Write(new byte[] { 0xff, 0xc0, 0x00, 0x0b });      // image
        ms.Write(new byte[9]);
        ms.Write(new byte[] { 0xff, 0xc4, 0x00, 0x14 });      // table de Huffman
        ms.Write(new byte[18]);
        ms.Write(new byte[] { 0xff, 0xda, 0x00, 0x08 });      // le début des données d'image
        ms.Write(new byte[6]);
        var rnd = new Random(4);
        // Every random 0xff in the scan data is followed by 0x00 or, when i % 7 is 0, by the
        // restart marker 0xd3, so a scanner that ended the file at the first 0xff would cut it
        // short. Only the final 0xff 0xd9 ends it.
        for (var i = 0; i < 150_000; i++)                    // des données dont un 0xff suivi d'un non-marqueur
        {
            var o = (byte)rnd.Next(256);
            ms.WriteByte(o);
            if (o == 0xff) { ms.WriteByte((byte)(i % 7 == 0 ? 0xd3 : 0x00)); }
        }
        ms.Write(new byte[] { 0xff, 0xd9 });
        return ms.ToArray();
    }

    /// <summary>Un vrai .docx ou un vrai .xlsx : une archive zip, l'image y étant rangée sans compression.</summary>
    private static byte[] Zip(string dossierInterne)
    {
        using var ms = new MemoryStream();
        // leaveOpen is true so ms stays usable after the archive is disposed; the central
        // directory is written on dispose, so ToArray must come after this block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            // The inner folder is the only difference between the docx and xlsx fabrications.
            foreach (var nom in new[] { "[Content_Types].xml", dossierInterne + "document.xml", dossierInterne + "media/image1.bin" })
            {
                // The .bin entry is stored uncompressed with 90 000 random bytes; each XML entry
                // holds 3 000 random bytes with Optimal compression.
                using var s = zip.CreateEntry(nom, nom.EndsWith(".bin") ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open();
                var d = new byte[nom.EndsWith(".bin") ? 90000 : 3000];
                // Seeding by name length makes every build of the archive produce the same bytes.
                new Random(nom.Length).NextBytes(d);
                s.Write(d);
            }
        }
        return ms.ToArray();
    }

    /// <summary>Un vrai WAV : l'en-tête RIFF, puis le son brut.</summary>
    private static byte[] Wav()
    {
        var d = new byte[50000 + 44];
        "RIFF"u8.CopyTo(d);
        // RIFF size field: total minus 8 = 50 036.
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(4), (uint)(d.Length - 8));
        "WAVEfmt "u8.CopyTo(d.AsSpan(8));
        new Random(8).NextBytes(d.AsSpan(44));
        return d;
    }

    /// <summary>Un vrai MP3 : du son en trames (avec et sans bourrage), et la balise finale TAG.</summary>
    private static byte[] Mp3()
    {
        using var ms = new MemoryStream();
        ms.Write("ID3"u8);
        // ID3v2 header: version bytes, flags, then a size stored 7 bits per byte. 0,0,2,0 gives
        // 2×128 = 256, matching the 256 zero bytes that follow.
        ms.Write(new byte[] { 3, 0, 0, 0, 0, 2, 0 });
        ms.Write(new byte[256]);
        var rnd = new Random(6);
        for (var i = 0; i < 400; i++)
        {
            var bourré = i % 3 == 0;
            // A 128 kb/s MPEG-1 layer III frame at 44.1 kHz is 417 bytes, or 418 with padding. The
            // 134 frames with i % 3 == 0 are padded, so the file is 266 + 400×417 + 134 + 128 =
            // 167 328 bytes.
            var trame = new byte[417 + (bourré ? 1 : 0)];
            // The random body is filled first, then the four header bytes are overwritten.
            rnd.NextBytes(trame);
            trame[0] = 0xff; trame[1] = 0xfb;         // MPEG1, couche 3, pas de CRC
            // 0x02 is the padding bit; the sampling-rate bits stay zero.
            trame[2] = (byte)(0x90 | (bourré ? 0x02 : 0));  // 128 kb/s, bourrage noté ou pas
            trame[3] = 0x64;
            ms.Write(trame);
        }
        // 128-byte ID3v1 tag at the very end.
        ms.Write("TAG"u8);
        ms.Write(new byte[125]);
        return ms.ToArray();
    }

    /// <summary>Un vrai MP4 : les boîtes du conteneur ISO.</summary>
    private static byte[] Mp4()
    {
        using var ms = new MemoryStream();
        // Each box is a 4-byte big-endian size that includes the 8 header bytes, the type, and a
        // body seeded by the size. The total is 32 + 8 + 200 000 + 3 000 = 203 040 bytes.
        void Boite(string type, int taille)
        {
            Span<byte> l = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(l, (uint)taille);
            ms.Write(l);
            ms.Write(Encoding.ASCII.GetBytes(type));
            var d = new byte[taille - 8];
            new Random(taille).NextBytes(d);
            // The ftyp body begins with a major brand and a compatible brand.
            if (type == "ftyp") { "isomiso2"u8.CopyTo(d); }
            ms.Write(d);
        }
        Boite("ftyp", 32);
        // A free box of size 8 has an empty body.
        Boite("free", 8);
        Boite("mdat", 200_000);
        Boite("moov", 3000);
        return ms.ToArray();
    }

    /// <summary>Un vrai OGG : six pages Ogg, la première portant l'identifiant de Vorbis.</summary>
    private static byte[] Ogg()
    {
        using var ms = new MemoryStream();
        var rnd = new Random(12);
        for (var page = 0; page < 6; page++)
        {
            ms.Write("OggS"u8);
            ms.WriteByte(0);
            // 0x02 flags the first page as the beginning of a stream.
            ms.WriteByte(page == 0 ? (byte)0x02 : (byte)0);
            // Granule position, serial number, page sequence and checksum, all left zero.
            ms.Write(new byte[20]);
            var segments = page == 0 ? 1 : 20;
            ms.WriteByte((byte)segments);
            var segs = new byte[segments];
            // Page 0 has one 30-byte segment; pages 1–5 have 20 segments of 200 to 219 bytes, 4
            // 190 data bytes each. With 27 header bytes plus the lacing table, pages are 58 and
            // then 4 237 bytes, 21 243 in all.
            for (var s = 0; s < segments; s++) { segs[s] = (byte)(page == 0 ? 30 : 200 + s); }
            ms.Write(segs);
            var total = segs.Sum(x => x);
            var données = new byte[total];
            rnd.NextBytes(données);
            // The first packet starts with the Vorbis identification header.
            if (page == 0) { "\x01vorbis"u8.CopyTo(données); }
            ms.Write(données);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Builds one of five further formats named by quoi, filling it from a generator seeded by the
    /// name's length; any other name yields an empty array.
    /// </summary>
    private static byte[] Divers(string quoi)
    {
        using var ms = new MemoryStream();
        var rnd = new Random(quoi.Length);
        switch (quoi)
        {
            case "pdf":
                // Header, 30 000 random bytes, then a trailer ending in "%%EOF" and a newline: 9 +
                // 30 000 + 21 = 30 030 bytes.
                ms.Write("%PDF-1.7\n"u8);
                var pdf = new byte[30000];
                rnd.NextBytes(pdf);
                ms.Write(pdf);
                ms.Write("\nstartxref\n123\n%%EOF\n"u8);
                break;
            case "bmp":
                // 54-byte header followed by 12 000 random pixel bytes; the size field written
                // below is 12 054.
                var bmp = new byte[54 + 12000];
                rnd.NextBytes(bmp.AsSpan(54));
                bmp[0] = 0x42; bmp[1] = 0x4d;
                BinaryPrimitives.WriteUInt32LittleEndian(bmp.AsSpan(2), (uint)bmp.Length);
                bmp.AsSpan(6, 4).Clear();                 // pas défini
                BinaryPrimitives.WriteUInt32LittleEndian(bmp.AsSpan(10), 54);   // le début de l'image
                BinaryPrimitives.WriteUInt32LittleEndian(bmp.AsSpan(14), 40);   // les en-têtes suivant
                ms.Write(bmp);
                break;
            case "7z":
                // A 32-byte start header, then 5 000 and 300 bytes. The next-header offset 5 000
                // counts from the end of the start header and the header is 300 bytes long, so the
                // archive ends at 32 + 5 000 + 300 = 5 332, the array length.
                var c = new byte[5000 + 300 + 32];
                rnd.NextBytes(c);
                // Signature and version overwrite the random fill; the CRC fields keep random
                // bytes.
                new byte[] { 0x37, 0x7a, 0xbc, 0xaf, 0x27, 0x1c, 0, 4 }.CopyTo(c, 0);
                BinaryPrimitives.WriteUInt64LittleEndian(c.AsSpan(12), 5000);   // les en-têtes suivant
                BinaryPrimitives.WriteUInt64LittleEndian(c.AsSpan(20), 300);
                ms.Write(c);
                break;
            case "gif":
                // Total size: 6 + 7 + 6 + 8 + 11 + 40×251 + 2 = 10 080 bytes.
                ms.Write("GIF89a"u8);
                ms.Write(new byte[] { 10, 0, 10, 0, 0x80, 0, 0 });      // 10×10, table de couleurs de 2
                ms.Write(new byte[6]);                                  // 2 couleurs
                ms.Write(new byte[] { 0x21, 0xf9, 0x04, 0, 0, 0, 0, 0 });  // une extension graphique
                // The last byte, 2, is the LZW minimum code size that precedes the data
                // sub-blocks.
                ms.Write(new byte[] { 0x2c, 0, 0, 0, 0, 10, 0, 10, 0, 0, 2 });  // une image de 10×10
                for (var i = 0; i < 40; i++)
                {
                    // Each sub-block is a length byte of 250 followed by 250 bytes.
                    ms.WriteByte(250);
                    var bloc = new byte[250];
                    rnd.NextBytes(bloc);
                    ms.Write(bloc);                                     // 10 Ko de données d'image
                }
                ms.Write(new byte[] { 0x00, 0x3b });                    // pas de bloc, point de fin
                break;
            case "mkv":
                // 0x93 is a one-byte EBML size of 19, covering the doctype element (3 + 8 bytes)
                // and the 8 zero bytes after it.
                ms.Write(new byte[] { 0x1a, 0x45, 0xdf, 0xa3, 0x93 });  // l'en-tête EBML, de 19 octets
                ms.Write(new byte[] { 0x42, 0x82, 0x88 });              // doctype, 8 caractères
                ms.Write("matroska"u8);
                ms.Write(new byte[8]);                                  // le reste de l'en-tête EBML
                // The four-byte size 0x1000ea60 holds 60 000, the Segment body written next; the
                // file totals 5 + 19 + 8 + 60 000 = 60 032 bytes.
                ms.Write(new byte[] { 0x18, 0x53, 0x80, 0x67, 0x10, 0, 0xea, 0x60 });  // Segment de 60 Ko
                var seg = new byte[60000];
                rnd.NextBytes(seg);
                ms.Write(seg);
                break;
        }
        return ms.ToArray();
    }

    /// <summary>La récupération par signatures : un disque fabriqué avec tous ces fichiers et des trous dedans.</summary>
    private static void ParSignatures(Action<bool, string> verifier, string dossier)
    {
        // Positions start at 0 and are filled in when each file is placed on the disk.
        var places = new List<(string Type, long Position, byte[] Contenu)>
        {
            ("png", 0, Png()), ("jpg", 0, Jpeg()), ("docx", 0, Zip("word/")), ("xlsx", 0, Zip("xl/")),
            ("wav", 0, Wav()), ("mp3", 0, Mp3()), ("mp4", 0, Mp4()), ("ogg", 0, Ogg()),
            ("pdf", 0, Divers("pdf")), ("bmp", 0, Divers("bmp")), ("7z", 0, Divers("7z")),
            ("gif", 0, Divers("gif")), ("mkv", 0, Divers("mkv")),
        };
        // Real Windows sample files are added when present and under 20 MiB, typed by their
        // extension; without them the test runs on the fabricated files alone.
        foreach (var f in new[] { @"C:\Windows\Web\Wallpaper\Windows\img0.jpg", @"C:\Windows\Media\tada.wav", @"C:\Windows\Web\Screen\img100.jpg" })
        {
            if (File.Exists(f) && new FileInfo(f).Length < 20 * 1024 * 1024)
            {
                places.Add((Path.GetExtension(f)[1..], 0, File.ReadAllBytes(f)));
            }
        }
        // The disk holds every content plus 300 000 bytes per file and for four more, rounded down
        // to a whole sector; seed 21.
        var d = new FauxDisque((places.Sum(f => f.Contenu.Length) + (places.Count + 4) * 300_000) / 512 * 512, 21);
        // Bytes 0 and 4 of every sector of the random background are zeroed, so no filler sector
        // starts with a nonzero first byte.
        for (var i = 0; i < d.Donnees.Length; i += 512) { d.Donnees[i] = 0; d.Donnees[i + 4] = 0; }
        var attendu = new List<(string Type, long Position, byte[] Contenu)>();

        // The first file starts at sector 123, byte 62 976.
        var pos = 123L * 512;
        foreach (var (type, _, contenu) in places)
        {
            contenu.CopyTo(d.Donnees, pos);
            var fin = (int)(pos + contenu.Length);
            // Clears the rest of the last sector; (512 − fin % 512) % 512 is 0 when fin is already
            // aligned, so nothing is cleared then.
            d.Donnees.AsSpan(fin, (512 - fin % 512) % 512).Clear();
            attendu.Add((type, pos, contenu));
            // The next file starts about 200 000 bytes of random filler later, rounded down to a
            // sector boundary; since the filler exceeds 512 bytes, files never overlap.
            pos = (fin + 200_000) / 512 * 512;
        }
        // The second entry is the JPEG: its sector at index 40 becomes unreadable.
        d.Durs.Add(attendu[1].Position / 512 + 40);     // un secteur illisible au milieu du jpg

        var s = new Signatures();
        var trouvés = s.Analyser(d, CancellationToken.None);
        var pasBons = new List<string>();
        foreach (var (type, p, contenu) in attendu)
        {
            // Files are matched by exact start offset. The name must carry the right extension and
            // the size must equal the original length, even for the JPEG with its unreadable
            // sector.
            var f = trouvés.FirstOrDefault(f => f.Debut == p);
            if (f is null) { pasBons.Add(type + " pas trouvé"); }
            else
            {
                if (!f.Nom.EndsWith("." + type)) { pasBons.Add(type + " pris pour " + f.Nom); }
                if (f.Taille != contenu.Length) { pasBons.Add($"{type} : {f.Taille} octets au lieu de {contenu.Length}"); }
            }
        }
        // Also demands no extra finds; any extras are listed with name and offset.
        verifier(pasBons.Count == 0 && trouvés.Count == attendu.Count,
            $"signatures : {trouvés.Count} fichiers sur {attendu.Count} retrouvés avec la bonne taille ({string.Join(", ", attendu.Select(x => x.Type))})"
            + (pasBons.Count > 0 ? " — " + string.Join(" ; ", pasBons) : "")
            + (trouvés.Count != attendu.Count ? " — en trop : " + string.Join(", ", trouvés.Where(t => attendu.All(p => p.Position != t.Debut)).Select(t => t.Nom + "@" + t.Debut)) : ""));

        // Et on les recopie
        var sortie = Path.Combine(dossier, "récupérés par signature");
        if (Directory.Exists(sortie)) { Directory.Delete(sortie, true); }
        var rec = new Recuperation();
        // Copies from the raw disk with no file system (null).
        rec.Copier(d, null, trouvés, sortie, CancellationToken.None);
        var exacts = 0;
        foreach (var f in trouvés)
        {
            var p = attendu.FirstOrDefault(p => p.Position == f.Debut);
            // The output path is rebuilt from the folder reported by the scan, split on
            // backslashes, followed by the file name.
            var chemin = Path.Combine([sortie, .. f.Dossier.Split('\\'), f.Nom]);
            // Contenu is null when no expected entry starts at that offset, because FirstOrDefault
            // then returns the default tuple.
            if (p.Contenu is not null && File.Exists(chemin) && File.ReadAllBytes(chemin).AsSpan().SequenceEqual(p.Contenu)) { exacts++; }
        }
        // Every file must be copied, all identical except the JPEG, which must be the single one
        // flagged as damaged.
        verifier(exacts == attendu.Count - 1 && rec.Abimes == 1 && rec.Faits == attendu.Count,
            $"copie : {exacts} identiques, {rec.Abimes} signalé abîmé (le secteur illisible), {rec.Echecs} échec");
    }

    /// <summary>Un NTFS fabriqué à la main : MFT, arbre des dossiers, données résidentes, fichiers supprimés,
    /// écrasés, morcelés, orphelins, et le miroir de la table.</summary>
    private static void NtfsFabrique(Action<bool, string> verifier, string dossier)
    {
        // Resident attribute: a 24-byte header, with the total size rounded up to a multiple of 8,
        // the content length at 16 and the content offset 24 at 20. The 32-byte note.txt content
        // gives 56 bytes.
        byte[] Resident(uint type, byte[] contenu)
        {
            var taille = (24 + contenu.Length + 7) / 8 * 8;
            var a = new byte[taille];
            BinaryPrimitives.WriteUInt32LittleEndian(a, type);
            BinaryPrimitives.WriteUInt32LittleEndian(a.AsSpan(4), (uint)taille);
            BinaryPrimitives.WriteUInt32LittleEndian(a.AsSpan(16), (uint)contenu.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(a.AsSpan(20), 24);
            contenu.CopyTo(a, 24);
            return a;
        }
        // $FILE_NAME content: parent record number in the low 48 bits and parent sequence in the
        // high 16, a timestamp at 16, the name length in characters at 64 and the UTF-16 name from
        // 66. Callers choose the parent sequence to match or not match the parent record.
        byte[] Nom(string nom, long parent, ushort seqParent)
        {
            var a = new byte[66 + nom.Length * 2];
            BinaryPrimitives.WriteInt64LittleEndian(a, parent | ((long)seqParent << 48));
            BinaryPrimitives.WriteInt64LittleEndian(a.AsSpan(16), new DateTime(2024, 7, 14, 12, 0, 0, DateTimeKind.Utc).ToFileTimeUtc());
            a[64] = (byte)nom.Length;
            a[65] = 1;
            Encoding.Unicode.GetBytes(nom).CopyTo(a, 66);
            return Resident(0x30, a);
        }

        // Le disque : un NTFS de 8 Mo (secteurs de 512 octets, grappes de 8 secteurs), puis la copie de l'amorçage
        var faux = new FauxDisque(8 * 1024 * 1024 + 512, 30);
        var v = faux.Donnees;
        // The first 256 KiB (64 clusters) are zeroed, the same range marked used in $Bitmap;
        // beyond it the random content serves as file data.
        v.AsSpan(0, 256 * 1024).Clear();
        var boot = new byte[512];
        "NTFS    "u8.CopyTo(boot.AsSpan(3));
        // 512-byte sectors, 8 per cluster (4096-byte clusters), 16 384 sectors = 8 MiB, table at
        // cluster 4 = byte 16 384, mirror at cluster 40 = byte 163 840.
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(11), 512);
        boot[13] = 8;
        BinaryPrimitives.WriteInt64LittleEndian(boot.AsSpan(40), 16384);
        BinaryPrimitives.WriteInt64LittleEndian(boot.AsSpan(48), 4);
        BinaryPrimitives.WriteInt64LittleEndian(boot.AsSpan(56), 40);
        boot[64] = 0xf6;
        boot[510] = 0x55; boot[511] = 0xaa;
        boot.CopyTo(v, 0);
        // Backup copy in the last sector, at v.Length − 512.
        boot.CopyTo(v, v.Length - 512);

        // La table (à la grappe 4), la racine, et $Bitmap avec les grappes prises
        Fiche(0, 1, 1, new[] { Nom("$MFT", 5, 5), NonResident(131072, (4, 32)) }, v);
        Fiche(5, 3, 5, new[] { Nom(".", 5, 5) }, v);
        // 256 bytes = 2 048 bits, one per cluster of the 8 MiB volume (2 048 × 4 096); set are
        // clusters 0–63, 100–129 and 510–511.
        var grappes = new byte[256];
        for (var i = 0; i < 64; i++) { grappes[i >> 3] |= (byte)(1 << (i & 7)); }
        for (var i = 100; i < 130; i++) { grappes[i >> 3] |= (byte)(1 << (i & 7)); }
        for (var i = 510; i < 512; i++) { grappes[i >> 3] |= (byte)(1 << (i & 7)); }
        Fiche(6, 1, 6, new[] { Nom("$Bitmap", 5, 5), Resident(0x80, grappes) }, v);
        // Photos (record 30) sits under the root and Été 2024 (31) under Photos; each child's
        // parent sequence equals its parent's seq, so the chain resolves.
        Fiche(30, 3, 2, new[] { Nom("Photos", 5, 5) }, v);
        Fiche(31, 3, 4, new[] { Nom("Été 2024", 30, 2) }, v);    // accents et tout
        // Deleted directory with seq 9.
        Fiche(32, 2, 9, new[] { Nom("Vieux dossier", 5, 5) }, v);
        var fichier = Encoding.UTF8.GetBytes("Bonjour, je tiens dans la fiche.");
        Fiche(40, 1, 1, new[] { Nom("note.txt", 5, 5), Resident(0x80, fichier) }, v);
        // Two runs, clusters 100–109 and 300–314: 25 clusters for 100 000 bytes.
        Fiche(41, 1, 1, new[] { Nom("plage.jpg", 31, 4), NonResident(100_000, (100, 10), (300, 15)) }, v);
        // Deleted, and its clusters 400–412 are free in $Bitmap, so its expected state is "Bon".
        Fiche(42, 0, 2, new[] { Nom("supprimé.doc", 31, 4), NonResident(50_000, (400, 13)) }, v);
        // Deleted while its clusters are marked used, so its expected state is "Écrasé".
        Fiche(43, 0, 2, new[] { Nom("écrasé.zip", 30, 2), NonResident(30_000, (120, 8)) }, v);     // les grappes 120 à 127 sont marquées prises dans $Bitmap
        // Points to parent 32 with seq 8 while record 32 carries 9 and is a deleted directory; its
        // expected path still runs through "Vieux dossier".
        Fiche(44, 0, 3, new[] { Nom("dans vieux.txt", 32, 8), NonResident(5_000, (500, 2)) }, v);
        // Points to record 31 with seq 3 while 31 is in use with seq 4; its expected path is under
        // "Dossiers perdus".
        Fiche(45, 0, 3, new[] { Nom("orphelin.bin", 31, 3), NonResident(4096, (600, 1)) }, v);    // jeté, parent supprimé
        // Copies the first four records (4 096 bytes) to the mirror at cluster 40.
        v.AsSpan(16384, 4096).CopyTo(v.AsSpan(40 * 4096));    // le miroir de la table, à la grappe 40
        // Expected contents are read straight from the fabricated volume, cluster run by cluster
        // run, and cut to the file size.
        var attendus = new Dictionary<string, byte[]>
        {
            ["note.txt"] = fichier,
            ["Photos\\Été 2024\\plage.jpg"] = ContenuSurDisque(100_000, new[] { (100L, 10), (300L, 15) }, v),
            ["Photos\\Été 2024\\supprimé.doc"] = ContenuSurDisque(50_000, new[] { (400L, 13) }, v),
            ["Photos\\écrasé.zip"] = ContenuSurDisque(30_000, new[] { (120L, 8) }, v),
            ["Vieux dossier\\dans vieux.txt"] = ContenuSurDisque(5_000, new[] { (500L, 2) }, v),
            ["Dossiers perdus\\orphelin.bin"] = ContenuSurDisque(4096, new[] { (600L, 1) }, v),
        };

        // Quick analysis, then deep analysis with retirer true; both must give the same six files
        // with their paths, states and contents.
        foreach (var retirer in new[] { false, true })
        {
            // A fresh Ntfs for each pass, so nothing found in the first carries over into the
            // second.
            var ntfs = Ntfs.Ouvrir(faux);
            if (ntfs is null) { verifier(false, "NTFS fabriqué : lecteur pas reconnu"); return; }
            var fichiers = ntfs.Analyser(retirer, CancellationToken.None);
            var parChemin = fichiers.ToDictionary(f => f.Chemin);
            var pasBons = new List<string>();
            foreach (var (chemin, contenu) in attendus)
            {
                if (!parChemin.TryGetValue(chemin, out var f)) { pasBons.Add("absent : " + chemin); continue; }
                using var sortie = new MemoryStream();
                ntfs.Extraire(f, sortie, CancellationToken.None);
                if (!sortie.ToArray().AsSpan().SequenceEqual(contenu)) { pasBons.Add("contenu différent : " + chemin); }
            }
            // The six expected files must be the only ones listed.
            if (fichiers.Count != attendus.Count) { pasBons.Add($"{fichiers.Count} fichiers au lieu de {attendus.Count} : " + string.Join(", ", fichiers.Select(f => f.Chemin))); }
            // supprimé.doc must be deleted and "Bon", écrasé.zip "Écrasé", and plage.jpg in use
            // with the year taken from the timestamp written by Nom.
            var etats = parChemin.TryGetValue("Photos\\Été 2024\\supprimé.doc", out var sup) && sup.Supprime && sup.Etat == "Bon"
                && parChemin.TryGetValue("Photos\\écrasé.zip", out var zip) && zip.Etat == "Écrasé"
                && parChemin.TryGetValue("Photos\\Été 2024\\plage.jpg", out var plage) && !plage.Supprime && plage.Date.Year == 2024;
            verifier(pasBons.Count == 0 && etats,
                $"NTFS fabriqué, analyse {(retirer ? "profonde" : "rapide")} : {fichiers.Count} fichiers, chemins, états et contenus justes" + (pasBons.Count > 0 ? " — " + string.Join(" ; ", pasBons) : ""));
        }

        // L'amorçage effacé : on lit quand même le volume avec la copie de secours, puis on le répare
        Array.Clear(v, 0, 512);
        // The backup sector at the end is intact, so the state must read "réparable".
        verifier(SystemeFichiers.EtatAmorce(faux) == "réparable", "amorçage effacé : détecté comme réparable");
        var ntfs2 = Ntfs.Ouvrir(faux);
        // Sector 32 is byte 16 384, the start of the table; records 0–3 must then come from the
        // mirror, and Note must mention the backup copy.
        faux.Durs.Add(32);     // et le début de la table est illisible : son miroir prend le relais
        var sur = ntfs2?.Analyser(false, CancellationToken.None);
        verifier(ntfs2 is not null && ntfs2.Note.Contains("copie") && sur!.Count == attendus.Count,
            $"lecture avec l'amorçage de secours et le miroir de la table : {sur?.Count} fichiers. {ntfs2?.Note}");
        // Rewrites the boot sector from its backup, saves the old sector to a file under "copies"
        // and returns its path; afterwards the state must be "bon" and write mode closed.
        var garde = SystemeFichiers.ReparerAmorce(faux, Path.Combine(dossier, "copies"));
        verifier(SystemeFichiers.EtatAmorce(faux) == "bon" && File.Exists(garde) && !faux.EnEcriture,
            "amorçage NTFS réparé depuis sa copie de secours, ancien secteur gardé dans un fichier");

        // Le volume NTFS dans une partition (après un MBR)
        var f2 = new FauxDisque(4 * 1024 * 1024 + v.Length - v.Length % 512 + 1024 * 1024, 31);
        f2.Donnees.AsSpan().Clear();
        v.AsSpan(0, v.Length).CopyTo(f2.Donnees.AsSpan(2 * 1024 * 1024));
        var mbr = f2.Donnees.AsSpan(0, 512);
        // First MBR partition entry at offset 446: type byte at 450, start sector 4 096 (2 MiB) at
        // 454, and at 458 a sector count of 16 385, which is v.Length/512.
        mbr[450] = 7; BinaryPrimitives.WriteUInt32LittleEndian(mbr[454..], 4096);
        BinaryPrimitives.WriteUInt32LittleEndian(mbr[458..], (uint)(v.Length / 512));
        mbr[510] = 0x55; mbr[511] = 0xaa;
        var prises = Partitions.Lire(f2);
        // The table is read first, then wiped, so ChercherNtfs must locate the volume from its
        // boot sector alone, with its full length including the backup sector.
        mbr.Clear();
        var trouvées = Partitions.ChercherNtfs(f2, null, CancellationToken.None);
        verifier(prises.Count == 1 && prises[0].Debut == 2L * 1024 * 1024 && Partitions.Lire(f2).Count == 0
                 && trouvées.Count == 1 && trouvées[0].Debut == 2L * 1024 * 1024 && trouvées[0].Longueur == v.Length,
            "partitions : table MBR lue, puis effacée et partition NTFS retrouvée à " + Format.Taille(trouvées.FirstOrDefault()?.Debut ?? 0));
    }

    /// <summary>
    /// Hex SHA-256, so large buffers compare as two strings and mismatches read clearly.
    /// </summary>
    private static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b));

    /// <summary>
    /// Runs a program without a window, reads all of its standard output and then its error stream,
    /// waits for the exit and returns the code with both texts joined.
    /// </summary>
    private static (int Code, string Sortie) Executer(string programme, string arguments)
    {
        var info = new ProcessStartInfo(programme, arguments)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(info)!;
        var sortie = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, sortie);
    }

    /// <summary>
    /// Writes the lines as a script to diskpart.txt in dossier, overwriting it on each call, and
    /// runs diskpart /s on it.
    /// </summary>
    private static (int Code, string Sortie) Diskpart(string dossier, params string[] lignes)
    {
        var fichier = Path.Combine(dossier, "diskpart.txt");
        File.WriteAllLines(fichier, lignes);
        return Executer("diskpart.exe", "/s \"" + fichier + "\"");
    }

    /// <summary>
    /// Un vrai disque virtuel : Windows le monte comme un disque dur formaté en NTFS,
    /// avec MBR et amorçage comme les autres, et on s'en sert pour de vrai —
    /// on le teste, on l'analyse, et on en sort les fichiers, y compris supprimés,
    /// compressés et morcelés, sur de vrais NTFS.
    /// </summary>
    private static void VraiDisqueVirtuel(Action<bool, string> verifier, StringBuilder r, string dossier)
    {
        var fichier = Path.Combine(dossier, "essai-ntfs.vhd");
        // First free letter from Z down to P; First throws when all are taken, and Lancer records
        // that as an error.
        var lettre = "ZYXWVUTSRQP".First(c => !DriveInfo.GetDrives().Any(x => x.Name[0] == c));
        // Detaches any leftover attachment of the same file, ignoring the result, before the file
        // is deleted and recreated.
        Diskpart(dossier, $"select vdisk file=\"{fichier}\"", "detach vdisk");
        File.Delete(fichier);
        // 200 MB fixed VHD, one primary partition, quick NTFS format labelled ESSAI and a letter;
        // the label and the size are checked again before anything is written.
        var (codeCreation, messages) = Diskpart(dossier,
            $"create vdisk file=\"{fichier}\" maximum=200 type=fixed",
            $"select vdisk file=\"{fichier}\"",
            "attach vdisk",
            "create partition primary",
            "format fs=ntfs quick label=ESSAI",
            $"assign letter={lettre}");
        // Fails if diskpart returns nonzero or the letter's root does not exist.
        if (codeCreation != 0 || !Directory.Exists(lettre + ":\\"))
        {
            verifier(false, "disque virtuel : création refusée par Windows — " + messages.Replace("\r\n", " | "));
            Diskpart(dossier, $"select vdisk file=\"{fichier}\"", "detach vdisk");   // attaché avant l'échec du formatage ou de la lettre
            return;
        }
        try
        {
            var racine = lettre + @":\";
            var rnd = new Random(77);
            var contenus = new Dictionary<string, byte[]>();
            // Writes a file under the drive and records its bytes in contenus as the expected
            // content; text files repeat a phrase so they compress, others are random from seed
            // 77.
            void Fichier(string chemin, int taille, bool texte = false)
            {
                var d = new byte[taille];
                if (texte)
                {
                    var phrase = Encoding.UTF8.GetBytes($"Ligne de texte numéro {taille} qui se répète pour bien se compresser. ");
                    for (var i = 0; i < taille; i++) { d[i] = phrase[i % phrase.Length]; }
                }
                else { rnd.NextBytes(d); }
                Directory.CreateDirectory(Path.GetDirectoryName(racine + chemin)!);
                File.WriteAllBytes(racine + chemin, d);
                contenus[chemin] = d;
            }
            Fichier("", 120);                                  // tient dans l'enregistrement de la fiche
            Fichier("", 300_000, true);
            Fichier("", 6_000_000);
            Fichier("", 1_200_000);
            Fichier("", 800_000);
            Fichier("", 250_000);
            Fichier("", 2_000_000);
            Fichier("", 400_000, true);
            // compact /c applies NTFS compression to the named file, so the analysis meets
            // compressed data streams.
            Executer("compact.exe", $"/c \"{racine}Documents\\compressé.txt\"");
            Fichier("", 300_000, true);
            Executer("compact.exe", $"/c \"{racine}Documents\\compressé supprimé.txt\"");
            var morcelés = new[] { @"Morcelé\a.bin", @"Morcelé\b.bin", @"Morcelé\c.bin" };
            Directory.CreateDirectory(racine + @"Morcelé");
            // Start empty; each append below is concatenated onto the expected content.
            foreach (var m in morcelés) { contenus[m] = Array.Empty<byte>(); }
            // Des ajouts successifs : chaque fichier morcelé dans plusieurs morceaux
            for (var i = 0; i < 60; i++)
            {
                foreach (var m in morcelés)
                {
                    var d = new byte[20_000 + i * 100];
                    rnd.NextBytes(d);
                    // Buffer size 1 with WriteThrough sends each append to the disk before the
                    // next file's append starts. Each file ends at 60×20 000 + 100×(0+…+59) = 1
                    // 377 000 bytes.
                    using (var s = new FileStream(racine + m, FileMode.Append, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough))
                    {
                        s.Write(d);
                    }
                    contenus[m] = contenus[m].Concat(d).ToArray();
                }
            }
            var imageApres = Path.Combine(dossier, "disque-virtuel.img");
            var imageAvant = Path.Combine(dossier, "disque-virtuel-avant.img");
            var imageSansTrim = Path.Combine(dossier, "disque-virtuel-sans-trim.img");
            // Images and their maps are removed so each rescue starts fresh.
            foreach (var x in new[] { imageApres, imageAvant, imageSansTrim }) { File.Delete(x); File.Delete(x + ".map"); }
            var v = Volumes.Lister().FirstOrDefault(x => x.Lettre.StartsWith(lettre));
            var disque = v is null ? null : Disques.Lister().FirstOrDefault(x => x.Numero == v.Disque);
            // Without the matching disk nothing further can be checked; the finally block still
            // detaches the VHD.
            if (disque is null) { verifier(false, "disque virtuel pas retrouvé dans la liste des disques"); return; }
            // Calls Volumes.Vider on the volume, opens the whole disk and rescues it into the file
            // with its own map; the report must begin with "Sauvetage complet".
            void SauverEnImage(string fichier, string quoi)
            {
                Volumes.Vider(v!);
                using var d = Disques.Ouvrir(disque);
                using var f = new DestinationFichier(fichier, d.Longueur);
                var rapport = new Sauvetage().Lancer(d, f, fichierCarte: fichier + ".map", null, CancellationToken.None);
                verifier(rapport.StartsWith("Sauvetage complet"), $"sauvetage du disque virtuel vers une image ({quoi}) : {rapport}");
            }
            // Avant les suppressions : une image du disque tel qu'il a été rempli
            SauverEnImage(imageAvant, "avant les suppressions");
            // Quelques fichiers de chaque sorte sont supprimés, et un dossier avec eux
            var supprimés = new[] { @"moyen.bin", @"Photos\Été 2024\montagne.jpg", @"Documents\lettre à supprimer.docx",
                @"Documents\Vieux\archive.zip", @"Documents\compressé supprimé.txt", @"Morcelé\b.bin" };
            foreach (var x in supprimés) { File.Delete(racine + x); }
            // The directory can be removed because its only file was just deleted.
            Directory.Delete(racine + @"Documents\Vieux");
            SauverEnImage(imageApres, "avec les suppressions");

            // Le TRIM du disque virtuel : les blocs de 4 Ko libérés ne gardent plus leur contenu.
            // Une image « sans TRIM » reprend, pour ces blocs, le contenu d'avant les suppressions.
            long vidés = 0;
            // Reads both images in 4 KiB blocks. A block all zero after the deletions but not
            // before is taken from the earlier image, every other block from the later one; the
            // loop stops when either image has no full block left.
            using (var a = File.OpenRead(imageAvant))
            using (var b = File.OpenRead(imageApres))
            using (var c = File.Create(imageSansTrim))
            {
                var d1 = new byte[4096];
                var d2 = new byte[4096];
                while (b.ReadAtLeast(d2, 4096, false) == 4096 && a.ReadAtLeast(d1, 4096, false) == 4096)
                {
                    var vide = d2.AsSpan().IndexOfAnyExcept((byte)0) < 0 && d1.AsSpan().IndexOfAnyExcept((byte)0) >= 0;
                    if (vide) { vidés++; }
                    c.Write(vide ? d1 : d2);
                }
            }
            r.AppendLine($"      TRIM du disque virtuel : {vidés} bloc(s) de 4 Ko vidés après les suppressions (remis dans l'image « sans TRIM »)");

            // Checked only now; the images above only read the disk.
            verifier(v is not null && v.Fs == "NTFS" && !v.Systeme && disque is not null && !disque.Systeme,
                $"disque virtuel vu : {disque?.Titre} ({disque?.Detail}), lecteur {v?.Titre.Trim()}");
            // A disk over 300 MiB or a volume not labelled ESSAI means the wrong disk was found;
            // disque becomes null so nothing is written.
            if (disque is not null && (disque.Taille > 300L * 1024 * 1024 || v!.Nom != "ESSAI"))
            {
                verifier(false, "le disque trouvé n'est pas le disque virtuel d'essai : arrêt avant toute écriture");
                disque = null;
            }
            if (disque is not null)
            {
                // Le test de surface du vrai disque, puis l'écriture d'un secteur sur le disque monté :
                // son propre contenu, réécrit puis relu, le lecteur étant rendu à Windows après.
                using (var d = Disques.Ouvrir(disque))
                {
                    var surface = new Surface();
                    var b = surface.Lancer(d, new OptionsSurface(), CancellationToken.None);
                    // A healthy VHD must show no bad sector and the scan must reach the end of the
                    // disk.
                    verifier(surface.SecteursMauvais == 0 && surface.Position == d.Longueur, $"test de surface du disque virtuel ({Format.Taille(d.Longueur)}) : {b}");
                    var secteur = new byte[d.TailleSecteur];
                    // A sector 100 MiB into the volume, inside the 200 MB disk.
                    var a = v.Debut + 100 * 1024 * 1024;
                    d.Lire(a, secteur);
                    var ferme = false;
                    // First without force; on LecteurOccupe, Forcer is set and the opening
                    // retried.
                    try { d.OuvrirEcriture(); }
                    catch (LecteurOccupe) { ferme = true; d.Forcer = true; d.OuvrirEcriture(); }   // de force, comme pour chkdsk /x
                    // Writes back the bytes just read, so the content stays the same;
                    // FermerEcriture in finally releases the volume even if the write throws.
                    try { d.Ecrire(a, secteur); }
                    finally { d.FermerEcriture(); }
                    d.Forcer = false;
                    var relu = new byte[secteur.Length];
                    d.Lire(a, relu);
                    verifier(relu.AsSpan().SequenceEqual(secteur), $"écriture d'un secteur sur un vrai disque (lecteur verrouillé après {d.EssaisDeVerrou} essai(s){(ferme ? ", de force" : "")}, démonté, puis rendu à Windows)");
                }
                // Un fichier ouvert par Windows tient le volume, et l'écriture de force passe quand même
                using (File.OpenRead(racine + "note.txt"))
                using (var d = Disques.Ouvrir(disque))
                {
                    var refusé = false;
                    try { d.OuvrirEcriture(); d.FermerEcriture(); } catch (LecteurOccupe) { refusé = true; }
                    verifier(refusé, "écriture refusée tant qu'un fichier du lecteur est ouvert");
                    d.Forcer = true;
                    var passe = true;
                    string gène = "";
                    try { d.OuvrirEcriture(); d.FermerEcriture(); }
                    catch (IOException e) { passe = false; gène = " — " + e.Message; }
                    verifier(passe, "mise hors service forcée malgré un fichier ouvert (comme chkdsk /x)" + gène);
                }
                // A short pause, then note.txt must read back intact through Windows.
                Thread.Sleep(500);
                verifier(File.ReadAllBytes(racine + "note.txt").SequenceEqual(contenus["note.txt"]),
                    "le lecteur est de nouveau utilisable après l'écriture");
                var chk = new StringBuilder();
                var code = SystemeFichiers.Chkdsk(v, SystemeFichiers.Mode.Verifier, (l, _) => chk.AppendLine(l));
                // Saved with a byte-order mark so the accents display correctly.
                File.WriteAllText(Path.Combine(dossier, "chkdsk.txt"), chk.ToString(), new UTF8Encoding(true));
                // Needs exit code 0 and more than 50 characters of output; the accents are
                // reported but not checked.
                verifier(code == 0 && chk.Length > 50,
                    $"chkdsk piloté sur le disque virtuel : code {code}, {chk.ToString().Split('\n').Length} lignes, accents : {(chk.ToString().Contains('é') ? "bons" : "à vérifier")}");

                // Le vrai lecteur, l'image, puis l'image sans le TRIM : chaque fichier, supprimés
                // compris, tel qu'il avait été écrit. Sur le lecteur et l'image, les fichiers
                // supprimés peuvent avoir été vidés par le TRIM de Windows, ou leur fiche reprise.
                foreach (var source in new[] { "lecteur", "image", "image sans TRIM", "image sans TRIM, analyse profonde" })
                {
                    var sansTrim = source.Contains("sans TRIM");
                    var bonnes = 0;
                    var repris = 0;
                    // The live volume opens directly. Images start at the disk's first sector, so
                    // the partition over 100 MiB is found in them and wrapped in a Tranche.
                    IDisque d = source == "lecteur" ? Disques.Ouvrir(v) : new ImageDisque(sansTrim ? imageSansTrim : imageApres, false);
                    try
                    {
                        IDisque dd = d;
                        if (source != "lecteur")
                        {
                            var p = Partitions.Lire(d).FirstOrDefault(x => x.Longueur > 100 * 1024 * 1024);
                            // continue inside try still runs the finally, which disposes d.
                            if (p is null) { verifier(false, "image : partition pas trouvée"); continue; }
                            dd = new Tranche(d, p.Debut, p.Longueur, p.Nom);
                        }
                        var ntfs = Ntfs.Ouvrir(dd);
                        if (ntfs is null) { verifier(false, source + " : NTFS pas reconnu"); continue; }
                        var fichiers = ntfs.Analyser(source.Contains("profonde"), CancellationToken.None);
                        var pasBons = new List<string>();
                        foreach (var (chemin, attendu) in contenus)
                        {
                            var supprime = supprimés.Contains(chemin);
                            // Matched by full path and deletion flag, else by name only, in which
                            // case the differing path is reported.
                            var f = fichiers.FirstOrDefault(x => x.Chemin == chemin && x.Supprime == supprime)
                                    ?? fichiers.FirstOrDefault(x => x.Nom == Path.GetFileName(chemin) && x.Supprime == supprime);
                            // On the live volume and the image with TRIM, a deleted file may be
                            // gone (counted in repris) or present but all zero (counted in
                            // bonnes); neither is allowed on the images with TRIM undone.
                            if (f is null && supprime && !sansTrim) { repris++; continue; }
                            if (f is null) { pasBons.Add("absent : " + chemin); continue; }
                            if (f.Chemin != chemin) { pasBons.Add($"chemin {f.Chemin} au lieu de {chemin}"); }
                            using var sortie = new MemoryStream();
                            ntfs.Extraire(f, sortie, CancellationToken.None);
                            if (supprime && !sansTrim && sortie.Length == attendu.Length && sortie.ToArray().AsSpan().IndexOfAnyExcept((byte)0) < 0)
                            {
                                bonnes++;     // le fichier est retrouvable par son nom, mais son contenu a été vidé
                                continue;
                            }
                            if (Sha(sortie.ToArray()) != Sha(attendu)) { pasBons.Add($"contenu différent : {chemin} ({sortie.Length} octets, état {f.Etat})"); }
                        }
                        verifier(pasBons.Count == 0,
                            $"vrai NTFS, {source} : {contenus.Count} fichiers (dont {supprimés.Length} supprimés, 2 compressés, 3 morcelés) retrouvés à l'identique sur {fichiers.Count} listés"
                            + (bonnes + repris > 0 ? $" (sauf {bonnes} vidé(s) par le TRIM et {repris} dont la fiche a été reprise)" : "")
                            + (pasBons.Count > 0 ? " — " + string.Join(" ; ", pasBons) : ""));
                        // Deleted files are copied from the image with TRIM; at least one must be
                        // flagged empty with a report line starting "VIDE", and none may fail.
                        if (source == "image" && vidés > 0)
                        {
                            // Les fichiers supprimés vidés par le TRIM sont signalés et pas copiés
                            var sortie = Path.Combine(dossier, "récupérés après TRIM");
                            if (Directory.Exists(sortie)) { Directory.Delete(sortie, true); }
                            var rec = new Recuperation();
                            rec.Copier(dd, ntfs, fichiers.Where(x => x.Supprime), sortie, CancellationToken.None);
                            verifier(rec.Vides > 0 && rec.Echecs == 0 && rec.Rapport.Any(x => x.StartsWith("VIDE")),
                                $"fichiers supprimés vidés par le TRIM : {rec.Vides} signalé(s) et pas copié(s), {rec.Faits} copié(s)");
                        }
                        // From the image with TRIM undone, archive.zip must come back under
                        // Documents\Vieux, its deleted directory rebuilt, with the original hash.
                        if (source == "image sans TRIM")
                        {
                            var sortie = Path.Combine(dossier, "récupérés du vrai NTFS");
                            if (Directory.Exists(sortie)) { Directory.Delete(sortie, true); }
                            var rec = new Recuperation();
                            rec.Copier(dd, ntfs, fichiers.Where(x => x.Supprime), sortie, CancellationToken.None);
                            var archive = Path.Combine(sortie, "Documents", "Vieux", "archive.zip");
                            verifier(rec.Echecs == 0 && File.Exists(archive) && Sha(File.ReadAllBytes(archive)) == Sha(contenus[@"Documents\Vieux\archive.zip"]),
                                $"copie des fichiers supprimés vers un dossier : {rec.Faits} copiés, {rec.Echecs} échec, arborescence refaite");
                        }
                    }
                    finally { d?.Dispose(); }
                }
            }
        }
        finally
        {
            // Detaches the VHD even when a check or an exception ended the test early.
            Diskpart(dossier, $"select vdisk file=\"{fichier}\"", "detach vdisk");
        }
    }

    /// <summary>Une fiche de la table fabriquée et écrite à sa place sur le disque. <paramref name="attributs"/> : ses attributs déjà formés.</summary>
    private static byte[] Fiche(int numero, int drapeaux, ushort seq, byte[][] attributs, byte[] disque)
    {
        var fiche = new byte[1024];
        "FILE"u8.CopyTo(fiche);
        // Update sequence at offset 48 with count 3: one check value plus one saved word for each
        // 512-byte half of the record.
        BinaryPrimitives.WriteUInt16LittleEndian(fiche.AsSpan(4), 48);
        BinaryPrimitives.WriteUInt16LittleEndian(fiche.AsSpan(6), 3);
        BinaryPrimitives.WriteUInt16LittleEndian(fiche.AsSpan(16), seq);
        // First attribute at 56, right after bytes 48–53, which hold the check value and the two
        // saved words.
        BinaryPrimitives.WriteUInt16LittleEndian(fiche.AsSpan(20), 56);
        BinaryPrimitives.WriteUInt16LittleEndian(fiche.AsSpan(22), (ushort)drapeaux);
        // Allocated size 1 024; the record number follows at 44.
        BinaryPrimitives.WriteUInt32LittleEndian(fiche.AsSpan(28), 1024);
        BinaryPrimitives.WriteUInt32LittleEndian(fiche.AsSpan(44), (uint)numero);
        var p = 56;
        foreach (var a in attributs) { a.CopyTo(fiche, p); p += a.Length; }
        // End marker 0xffffffff; the used size is p + 8, covering the marker.
        BinaryPrimitives.WriteUInt32LittleEndian(fiche.AsSpan(p), 0xffffffff);
        BinaryPrimitives.WriteUInt32LittleEndian(fiche.AsSpan(24), (uint)(p + 8));
        // Fixup: the check value goes at 48; for each half, its last two bytes move into the array
        // (to 50, then 52) and are replaced by the check value.
        BinaryPrimitives.WriteUInt16LittleEndian(fiche.AsSpan(48), 0x0777);
        for (var k = 1; k <= 2; k++)
        {
            fiche.AsSpan(k * 512 - 2, 2).CopyTo(fiche.AsSpan(48 + k * 2));
            BinaryPrimitives.WriteUInt16LittleEndian(fiche.AsSpan(k * 512 - 2), 0x0777);
        }
        // Writes the record in place at 16 384 + numero×1 024, inside the table at cluster 4.
        fiche.CopyTo(disque.AsSpan(16384 + numero * 1024));
        return fiche;
    }

    /// <summary>Un contenu non résident : ses morceaux (position en grappes, longueur en grappes).</summary>
    internal static byte[] NonResident(long taille, params (long Position, int Longueur)[] morceaux)
    {
        // Run list: each run has the header 0x22 (two-byte length, two-byte offset), then the
        // length and the offset from the previous run's start, little-endian. For
        // (100,10),(300,15): 22 0A 00 64 00, 22 0F 00 C8 00, then 00.
        var liste = new List<byte>();
        long précédente = 0;
        foreach (var (position, longueur) in morceaux)
        {
            var écart = position - précédente;
            précédente = position;
            liste.AddRange([0x22, (byte)longueur, (byte)(longueur >> 8), (byte)écart, (byte)(écart >> 8)]);
        }
        liste.Add(0);
        // 64-byte header plus the run list, rounded up to a multiple of 8.
        var tailleAttribut = (64 + liste.Count + 7) / 8 * 8;
        var a = new byte[tailleAttribut];
        BinaryPrimitives.WriteUInt32LittleEndian(a, 0x80);
        BinaryPrimitives.WriteUInt32LittleEndian(a.AsSpan(4), (uint)tailleAttribut);
        // Marks the attribute as non-resident.
        a[8] = 1;
        // Last VCN = clusters − 1; the run list offset is 64, the allocated size clusters × 4 096,
        // and the real and initialised sizes both taille.
        BinaryPrimitives.WriteInt64LittleEndian(a.AsSpan(24), morceaux.Sum(m => m.Longueur) - 1);
        BinaryPrimitives.WriteUInt16LittleEndian(a.AsSpan(32), 64);
        BinaryPrimitives.WriteInt64LittleEndian(a.AsSpan(40), morceaux.Sum(m => m.Longueur) * 4096L);
        BinaryPrimitives.WriteInt64LittleEndian(a.AsSpan(48), taille);
        BinaryPrimitives.WriteInt64LittleEndian(a.AsSpan(56), taille);
        liste.CopyTo(a, 64);
        return a;
    }

    /// <summary>
    /// Collects each run's clusters from the raw buffer in order, then truncates to taille; for
    /// example 100 000 bytes out of 25 clusters (102 400).
    /// </summary>
    private static byte[] ContenuSurDisque(long taille, (long, int)[] m, byte[] disque)
    {
        var d = new byte[m.Sum(x => x.Item2) * 4096];
        var p = 0;
        foreach (var (position, longueur) in m)
        {
            disque.AsSpan((int)(position * 4096), longueur * 4096).CopyTo(d.AsSpan(p));
            p += longueur * 4096;
        }
        Array.Resize(ref d, (int)taille);
        return d;
    }
}
