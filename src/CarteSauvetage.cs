/*
 * Keeps the rescue map as an ordered list of contiguous zones from 0 to Total, each with one state
 * character. Marquer rewrites a range in three steps under one lock: it splits the zones at the
 * range edges, replaces everything in between, then merges neighbours that have the same state.
 * Octets, NombreDeZones, Zones and Tout return results computed under that lock. Enregistrer
 * writes the list as a ddrescue-style text mapfile. Charger rebuilds a map from such a file and
 * rejects any file that does not fit the given size.
 */
namespace SecteurFacile;

/// <summary>
/// Carte de sauvetage au format GNU ddrescue : pour chaque octet du disque, un état.
/// '?' pas encore essayé, '+' lu et sauvé, '/' à gratter secteur par secteur,
/// '*' illisible en un bloc, à découper, '-' secteur illisible.
/// </summary>
public sealed class CarteSauvetage {
    /// <summary>
    /// Each state is one character, so it is written to the mapfile and read back from it
    /// unchanged.
    /// </summary>
    public const char NonEssaye = '?', Sauve = '+', ADecouper = '*', AGratter = '/', Mauvais = '-';

    // Zones contiguës qui couvrent tout le disque, dans l'ordre.
    private readonly List<(long pos, long len, char etat)> zones = new();
    // Protège les zones.
    private readonly object verrou = new();

    public long Total { get; }

    /// <summary>
    /// A new map is a single zone [0, total) marked not tried.
    /// </summary>
    public CarteSauvetage(long total) {
        Total = total;
        zones.Add((0, total, NonEssaye));
    }

    /// <summary>Donne un état à la zone.</summary>
    public void Marquer(long pos, long len, char etat) {
        if (len <= 0) {
            return;
        }
        // The end is clipped to Total, so a range that runs past the disk is only marked up to the
        // disk's end.
        long fin = Math.Min(pos + len, Total);
        lock (verrou) {
            // i is the zone that contains pos; the new range can only overlap that zone and the
            // zones after it.
            int i = Trouver(pos);
            var nouvelles = new List<(long, long, char)>();
            int premier = i;
            // If that zone starts before pos, its head keeps its old state as a separate zone.
            // Example: zone (0,100,'?') marked at pos 40 with len 20 gives (0,40,'?'),
            // (40,20,new), (60,40,'?').
            if (zones[i].pos < pos) {
                nouvelles.Add((zones[i].pos, pos - zones[i].pos, zones[i].etat));
            }
            nouvelles.Add((pos, fin - pos, etat));
            // Les zones entièrement recouvertes disparaissent.
            while (i < zones.Count && zones[i].pos + zones[i].len <= fin) {
                i++;
            }
            // The first zone that reaches past fin is cut: its tail from fin keeps its old state,
            // and the zone is removed along with the covered ones.
            if (i < zones.Count && zones[i].pos < fin) {
                var d = zones[i];
                nouvelles.Add((fin, d.pos + d.len - fin, d.etat));
                i++;
            }
            // Zones premier..i-1 are replaced by the rebuilt pieces, which cover exactly the same
            // bytes, so the list stays contiguous and sorted.
            zones.RemoveRange(premier, i - premier);
            zones.InsertRange(premier, nouvelles);
            // Fusion des zones voisines de même état.
            int du = Math.Max(0, premier - 1);
            int au = Math.Min(zones.Count - 1, premier + nouvelles.Count);
            for (int k = au; k > du; k--) {
                if (zones[k].etat == zones[k - 1].etat) {
                    zones[k - 1] = (zones[k - 1].pos, zones[k - 1].len + zones[k].len, zones[k].etat);
                    zones.RemoveAt(k);
                }
            }
        }
    }

    /// <summary>Indice de la zone qui contient la position.</summary>
    private int Trouver(long pos) {
        // Binary search for the last zone whose start is at most pos; it relies on the zones being
        // sorted by start. The midpoint rounds up so that a = m always moves forward. Example:
        // with starts 0, 40, 60 and pos 50, the search returns 1.
        int a = 0, b = zones.Count - 1;
        while (a < b) {
            int m = (a + b + 1) / 2;
            if (zones[m].pos <= pos) {
                a = m;
            } else {
                b = m - 1;
            }
        }
        return a;
    }

    public long Octets(char etat) {
        lock (verrou) {
            return zones.Where(z => z.etat == etat).Sum(z => z.len);
        }
    }

    public int NombreDeZones(char etat) {
        lock (verrou) {
            return zones.Count(z => z.etat == etat);
        }
    }

    /// <summary>
    /// Returns a new list, so callers can loop over it while Marquer keeps changing the map.
    /// </summary>
    public List<(long pos, long len)> Zones(char etat) {
        lock (verrou) {
            return zones.Where(z => z.etat == etat).Select(z => (z.pos, z.len)).ToList();
        }
    }

    public List<(long pos, long len, char etat)> Tout() {
        lock (verrou) {
            return zones.ToList();
        }
    }

    /// <summary>Écrit la carte au format ddrescue, pour reprendre après un débranchement.</summary>
    public void Enregistrer(string fichier, long position) {
        // Writes the header lines, a status line with the current position, status '?' and pass 1,
        // then one line per zone with position and size in hexadecimal, padded to at least eight
        // digits.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# Mapfile. Created by Secteur Facile (format GNU ddrescue)");
        sb.AppendLine("# current_pos  current_status  current_pass");
        sb.AppendLine($"0x{position:X8}     ?               1");
        sb.AppendLine("#      pos        size  status");
        foreach (var (pos, len, etat) in Tout()) {
            sb.AppendLine($"0x{pos:X8}  0x{len:X8}  {etat}");
        }
        // The text goes to a .tmp file first and then replaces the mapfile, so a failure while
        // writing leaves the previous mapfile untouched.
        string tmp = fichier + ".tmp";
        File.WriteAllText(tmp, sb.ToString(), new System.Text.UTF8Encoding(false));
        File.Move(tmp, fichier, overwrite: true);
    }

    /// <summary>
    /// Recharge une carte. Rend null si le fichier ne correspond pas : le sauvetage reprend
    /// alors à zéro plutôt qu'avec une carte fausse.
    /// </summary>
    public static CarteSauvetage? Charger(string fichier, long total) {
        // Starts from an all-untried map and applies each zone line with Marquer, so lines may
        // come in any order and any gaps stay '?'.
        var carte = new CarteSauvetage(total);
        bool entete = false;
        long couvert = 0;
        foreach (string ligne in File.ReadLines(fichier)) {
            string t = ligne.Trim();
            if (t.Length == 0 || t[0] == '#') {
                continue;
            }
            var morceaux = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!entete) {
                entete = true; // première ligne : position courante, ignorée
                continue;
            }
            // Lines with fewer than three fields are skipped rather than rejected.
            if (morceaux.Length < 3) {
                continue;
            }
            // Hexa returns -1 for a field it cannot parse, and the check below turns that into a
            // rejection.
            long pos = Hexa(morceaux[0]), len = Hexa(morceaux[1]);
            if (pos < 0 || len < 0 || pos + len > total) {
                return null; // une carte d'un autre disque
            }
            // Only the first character of the status field counts; an unknown status is treated as
            // not tried, so that area will be read again.
            char etat = morceaux[2][0];
            if (etat is not (Sauve or ADecouper or AGratter or Mauvais)) {
                etat = NonEssaye;
            }
            carte.Marquer(pos, len, etat);
            couvert = Math.Max(couvert, pos + len);
        }
        // The map is accepted only if some zone ends exactly at total; for example, a 1000-byte
        // disk needs a line that ends at 0x3E8.
        return couvert == total ? carte : null;
    }

    /// <summary>
    /// A value with a 0x prefix, in either case, is parsed as hexadecimal, and any other value as
    /// decimal; a parse failure gives -1.
    /// </summary>
    private static long Hexa(string t) {
        return t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.TryParse(t.AsSpan(2), System.Globalization.NumberStyles.HexNumber, null, out long v) ? v : -1
            : long.TryParse(t, out long d) ? d : -1;
    }
}
