/*
 * The main window in demo mode, headless: the choice of a disk reaching every page, each demo disk
 * opening at its listed size, the automatic repair given at the start touching no other disk,
 * stopping a job, and closing the window during one.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;

namespace SecteurFacile.Tests;

public class FenetreTests
{
    /// <summary>
    /// Program.Arguments is set before the window is built, and ChargerDisques is awaited, so the
    /// demo disks are listed in f.Disques before any test uses them.
    /// </summary>
    private static async Task<Fenetre> Ouvrir()
    {
        Program.Arguments = ["--demo"];
        var f = new Fenetre();
        await f.ChargerDisques();
        return f;
    }

    /// <summary>
    /// Finds the first Button in the logical tree whose Content is exactly that text and raises
    /// Click on it directly, with no pointer input; First throws if no such button exists.
    /// </summary>
    private static void Cliquer(Control dans, string texte) =>
        dans.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == texte)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The job spins until its token is cancelled and then throws OperationCanceledException; the
    /// tests expect Travailler to return "Arrêté." in that case and never "fini".
    /// </summary>
    private static Task<string?> TravailSansFin(Fenetre f) => f.Travailler("Essai…", ct =>
    {
        while (!ct.IsCancellationRequested) Thread.Sleep(10);
        ct.ThrowIfCancellationRequested();
        return "fini";
    }, () => { });

    [AvaloniaFact]
    public async Task ChoisirUnDisqueAtteintChaquePage()
    {
        var f = await Ouvrir();
        // The filter drops every other button, so this checks only that the six tab labels appear
        // in this order.
        var onglets = f.GetLogicalDescendants().OfType<Button>().Select(b => b.Content as string);
        Assert.Equal(["Santé", "Secteurs", "Sauvetage", "Système de fichiers", "Récupération", "Aide"],
            onglets.Where(t => t is "Santé" or "Secteurs" or "Sauvetage" or "Système de fichiers" or "Récupération" or "Aide"));
        var d = f.Disques[2];
        // Choosing the disk in the first ListBox is enough for each of the five pages below to
        // show its Titre.
        f.GetLogicalDescendants().OfType<ListBox>().First().SelectedItem = d;
        Control[] pages = [f.Sante, f.Secteurs, f.Sauvetage, f.Fichiers, f.Recup];
        Assert.All(pages, p => Assert.Contains(p.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.Contains(d.Titre) == true));
        Assert.All(f.Disques, x => Assert.Equal(x.Taille, f.Ouvrir(x).Longueur));
    }

    [AvaloniaFact]
    public async Task LaReparationAutomatiqueDuDemarrageNeTraiteQueSonDisque()
    {
        // The serial is given padded with spaces, and the assertions below still expect disk 2 to
        // be the one repaired.
        Program.Arguments = ["--demo", "--reparer", "2", "--serie", " s2 "];
        var f = new Fenetre();
        f.Show();
        // Waits up to 5 s (100 × 50 ms) for the job to start, then up to 30 s (600 × 50 ms) for it
        // to end.
        for (int i = 0; i < 100 && !f.Occupe; i++) await Task.Delay(50);
        for (int i = 0; i < 600 && f.Occupe; i++) await Task.Delay(50);
        // The demo start would follow within 300 ms and repair disk 1.
        await Task.Delay(1000);
        Assert.False(f.Occupe);
        Assert.Equal(2, f.Choisi?.Numero);
        // f.Ouvrir must hand back the same disk object each time, so its read counter shows
        // whether any job touched disk 1.
        var autre = (FauxDisque)f.Ouvrir(f.Disques[1]);
        Assert.Equal(0, autre.Lectures);
        // Disk 1's hard bad sectors are still listed, so no repair ran on it.
        Assert.NotEmpty(autre.Durs);
        var disque = (FauxDisque)f.Ouvrir(f.Disques[2]);
        Assert.True(disque.Lectures > 0);
        Assert.False(disque.EnEcriture);
    }

    [AvaloniaFact]
    public async Task ArreterStoppeLeTravail()
    {
        var f = await Ouvrir();
        var travail = TravailSansFin(f);
        // Occupe is already true before the task is awaited, so Travailler sets it synchronously.
        Assert.True(f.Occupe);
        Cliquer(f, "Arrêter");
        Assert.Equal("Arrêté.", await travail);
        Assert.False(f.Occupe);
    }

    [AvaloniaFact]
    public async Task FermerPendantUnTravailDemandeDAbord()
    {
        var f = await Ouvrir();
        f.Show();
        var travail = TravailSansFin(f);
        // Closing during a job does not close the window: it stays visible and opens an owned
        // question window.
        f.Close();
        Assert.True(f.IsVisible);
        var question = Assert.Single(f.OwnedWindows);
        Cliquer(question, "Arrêter et fermer");
        Assert.Equal("Arrêté.", await travail);
        // The window closes only after the job has stopped, so this polls for up to 2.5 s.
        for (int i = 0; i < 50 && f.IsVisible; i++) await Task.Delay(50);
        Assert.False(f.IsVisible);
    }
}
