/*
 * Formats sizes, counts and durations for display using fr-CA conventions.
 */
namespace SecteurFacile;

/// <summary>Présentation : chiffres et tailles en français (espaces, virgule).</summary>
public static class Format
{
    public static readonly System.Globalization.CultureInfo Fr =
        System.Globalization.CultureInfo.GetCultureInfo("fr-CA");

    public static string Taille(long octets)
    {
        string[] u = { "octets", "Ko", "Mo", "Go", "To" };
        double v = octets;
        int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        if (i == 0) return $"{octets} octets";
        // Uses fewer decimals as the value grows: 1536 bytes gives "1,5 Ko", while 150 MiB gives
        // "150 Mo". Values never go past To.
        string s = v.ToString(v >= 100 ? "0" : v >= 10 ? "0.#" : "0.##", Fr);
        return s + " " + u[i];
    }

    public static string Nombre(long n) => n.ToString("N0", Fr);

    /// <summary>
    /// 90 minutes gives "1 h 30 min".
    /// </summary>
    public static string Duree(TimeSpan t) =>
        t.TotalSeconds < 1 ? "moins d'une seconde"
        : t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes:00} min"
        : t.TotalMinutes >= 1 ? $"{t.Minutes} min {t.Seconds:00} s"
        : $"{t.Seconds} s";
}
