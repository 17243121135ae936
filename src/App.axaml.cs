/*
 * The Avalonia application (App.axaml: the Fluent theme, dark), whose desktop lifetime opens the
 * main window.
 *
 * Builds the dark-themed controls and modal dialogs that the rest of the interface shares. The Ui
 * palette brushes are created once and reused by the builders and by Dialogues. The builders
 * return ready-made Avalonia controls, so calls can be nested into a whole layout in one
 * expression. Dialogues builds a fixed-width window owned by a parent, fills it with text and
 * buttons, and awaits its closing. It then reports whether the confirming button was the one that
 * closed it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;

namespace SecteurFacile;

/// <summary>L'application : thème Fluent sombre, et la fenêtre principale au démarrage.</summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime bureau) bureau.MainWindow = new Fenetre();
        base.OnFrameworkInitializationCompleted();
    }
}

/// <summary>
/// Static helpers, so any control can be built without holding an instance.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// Shared static brushes, created once at type initialisation, so every control using one gets
    /// the same brush object.
    /// </summary>
    public static readonly IBrush Fond = B("#13233A");
    public static readonly IBrush Barre = B("#0F1D31");
    public static readonly IBrush Panneau = B("#172A45");
    public static readonly IBrush Creux = B("#0C192B");
    public static readonly IBrush Encre = B("#E8EFF8");
    public static readonly IBrush Doux = B("#A9BBD3");
    public static readonly IBrush Filet = B("#2A4366");
    public static readonly IBrush Accent = B("#2F8FD9");
    public static readonly IBrush Vert = B("#3DDC84");
    public static readonly IBrush Jaune = B("#E8D44D");
    public static readonly IBrush Orange = B("#F2A03D");
    public static readonly IBrush Rouge = B("#E5484D");
    public static readonly IBrush RougeSombre = B("#B3261E");

    /// <summary>
    /// Each palette field calls this during static initialisation, so a hex string that does not
    /// parse fails when the type is first used.
    /// </summary>
    public static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

    /// <summary>
    /// Falls back to Encre when no colour is given. Text always wraps, so long messages grow
    /// downward within the dialog's fixed width.
    /// </summary>
    public static TextBlock Texte(string t, double taille = 14, bool gras = false, IBrush? couleur = null)
        => new() { Text = t, FontSize = taille, FontWeight = gras ? FontWeight.SemiBold : FontWeight.Normal, Foreground = couleur ?? Encre, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// A null clic attaches no handler, which lets the dialogs wire their own Click logic to set a
    /// result first.
    /// </summary>
    public static Button Bouton(string texte, Action? clic, bool principal = false, bool danger = false, string? aide = null)
    {
        var b = new Button
        {
            Content = texte,
            Padding = new Thickness(14, 8),
            FontWeight = (principal || danger) ? FontWeight.SemiBold : FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (principal) { b.Background = Accent; b.Foreground = Brushes.White; }
        // Runs after the principal styling, so danger's colours win when both flags are true.
        if (danger) { b.Background = RougeSombre; b.Foreground = Brushes.White; }
        if (aide != null) ToolTip.SetTip(b, aide);
        if (clic != null) b.Click += (_, _) => clic();
        return b;
    }

    /// <summary>
    /// Forces vertical centring on every child, overwriting any alignment the caller set; Colonne
    /// leaves children untouched.
    /// </summary>
    public static StackPanel Rangee(double espace, params Control[] c)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = espace };
        foreach (var e in c) { e.VerticalAlignment = VerticalAlignment.Center; p.Children.Add(e); }
        return p;
    }

    public static StackPanel Colonne(double espace, params Control[] c)
    {
        var p = new StackPanel { Spacing = espace };
        foreach (var e in c) p.Children.Add(e);
        return p;
    }

    public static Border Cadre(Control c, double marge = 14)
        => new() { Child = c, Background = Panneau, BorderBrush = Filet, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(marge) };

    /// <summary>
    /// Returns the same control so it can be placed inline inside a Children initialiser. A span of
    /// 1 or less sets nothing and keeps the grid default.
    /// </summary>
    public static T Dans<T>(this T c, int ligne, int colonne = 0, int etendue = 1) where T : Control
    {
        Grid.SetRow(c, ligne); Grid.SetColumn(c, colonne);
        if (etendue > 1) Grid.SetColumnSpan(c, etendue);
        return c;
    }
}

internal static class Dialogues
{
    /// <summary>
    /// Width is fixed and height follows the content, centred over the parent and sharing its icon.
    /// </summary>
    private static Window Base(Window parent, double largeur)
    {
        var f = new Window
        {
            Title = "Secteur Facile",
            Width = largeur,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = parent.Icon,
            Background = Ui.Fond
        };
        return f;
    }

    /// <summary>
    /// Passing null for the second label leaves a single button, and the result is discarded.
    /// </summary>
    public static Task Info(Window parent, string texte) => Question(parent, texte, "OK", null);

    public static async Task<bool> Question(Window parent, string texte, string oui = "Oui", string? non = "Non", bool danger = false)
    {
        var f = Base(parent, 560);
        // Starts false, so closing by Escape, the window frame or the second button all return
        // false; only the first button sets true.
        bool r = false;
        // danger swaps the styling: principal when false, dangerous when true, never both.
        var bOui = Ui.Bouton(oui, null, !danger, danger);
        bOui.IsDefault = true; // Entrée valide le bouton par defaut.
        bOui.MinWidth = 110;
        bOui.HorizontalContentAlignment = HorizontalAlignment.Center;
        bOui.Click += (_, _) => { r = true; f.Close(); };
        var panneau = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 18, 0, 0) };
        if (non != null)
        {
            var bNon = Ui.Bouton(non, f.Close);
            bNon.MinWidth = 110;
            bNon.HorizontalContentAlignment = HorizontalAlignment.Center;
            panneau.Children.Add(bNon);
        }
        panneau.Children.Add(bOui);
        f.Content = new StackPanel { Margin = new Thickness(22), Children = { Ui.Texte(texte), panneau } };
        f.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) f.Close(); };
        // Suspends until the window closes, after which r holds the outcome.
        await f.ShowDialog(parent);
        return r;
    }

    public static async Task<bool> Confirmer(Window parent, string texte, string mot)
    {
        var f = Base(parent, 560);
        bool r = false;
        // The prompt embeds the expected word so the user knows what to type.
        var saisie = new TextBox { Watermark = "Tape " + mot + " ici", Margin = new Thickness(0, 14, 0, 0) };
        var bOui = Ui.Bouton("Continuer", null, false, true);
        // Disabled until the typed text matches, so Enter or clicking cannot confirm early.
        bOui.IsEnabled = false;
        // Trims and ignores case: with mot "ABC", typing " abc " enables the button. Null text
        // never matches a non-null word.
        saisie.TextChanged += (_, _) => bOui.IsEnabled = string.Equals(saisie.Text?.Trim(), mot, StringComparison.OrdinalIgnoreCase);
        bOui.Click += (_, _) => { r = true; f.Close(); };
        f.Content = new StackPanel
        {
            Margin = new Thickness(22),
            Children = { Ui.Texte(texte), saisie, new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 18, 0, 0), Children = { Ui.Bouton("Annuler", f.Close), bOui } } }
        };
        // Escape closes without touching r, so the result stays false.
        f.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) f.Close(); };
        await f.ShowDialog(parent);
        return r;
    }
}
