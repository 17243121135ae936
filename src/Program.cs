/*
 * The program's start. --essais runs the self-test with no window. Outside demo mode, on Windows,
 * a process without administrator rights relaunches itself elevated and exits; if the user
 * refuses, it goes on. Then the Avalonia application opens the main window.
 */
using Avalonia;
using Avalonia.Media;

namespace SecteurFacile;

public static class Program
{
    /// <summary>Les arguments de la ligne de commande.</summary>
    internal static string[] Arguments { get; set; } = [];

    /// <summary>Mode démonstration : des disques imités, rien de vrai n'est lu ni écrit.</summary>
    public static bool Demo => Arguments.Contains("--demo");

    public static string Version => typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "";

    /// <summary>Documents\Secteur Facile : les journaux, les cartes de sauvetage et les copies.</summary>
    public static string DossierDocuments =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "Secteur Facile");

    /// <summary>L'argument qui suit <paramref name="nom"/>, ou null.</summary>
    public static string? Option(string nom)
    {
        int i = Array.IndexOf(Arguments, nom);
        return i >= 0 && i + 1 < Arguments.Length ? Arguments[i + 1] : null;
    }

    [STAThread]
    public static int Main(string[] args)
    {
        Arguments = args;
        if (Option("--essais") is { } dossier) return Essais.Lancer(dossier);
        if (!Demo && OperatingSystem.IsWindows() && !Disques.EstAdministrateur()
            && Disques.RelancerEnAdministrateur(string.Join(" ", args.Select(a => "\"" + a + "\""))))
            return 0;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .With(new FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" })
        .LogToTrace();
}
