/*
 * The disks the tests run on. A folder of disk images for the kernel32 stand-in, made once per
 * run: PhysicalDrive0.img holds an MBR and a real NTFS partition (mkntfs, files written through
 * ntfs-3g, one deleted), PhysicalDrive1.img is blank and as large. The stand-in finds the folder
 * through SECTEUR_FACILE_DISQUES, set in the process's own environment, and chkdsk.exe through
 * PATH.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SecteurFacile.Tests;

internal static class Images
{
    [DllImport("libc")]
    private static extern int setenv(string nom, string valeur, int remplacer);

    public const long Taille = 100L << 20, Debut = 1L << 20, Partition = 98L << 20;
    public static readonly byte[] Plage = Aleatoire(300_000, 1), Supprime = Aleatoire(50_000, 2);
    private static readonly Lazy<string> dossier = new(Fabriquer);

    public static string Dossier => dossier.Value;
    public static string Disque0 => Path.Combine(Dossier, "PhysicalDrive0.img");
    public static string Disque1 => Path.Combine(Dossier, "PhysicalDrive1.img");

    public static byte[] Aleatoire(int n, int graine)
    {
        var b = new byte[n];
        new Random(graine).NextBytes(b);
        return b;
    }

    private static void Lancer(string programme, string arguments)
    {
        using var p = Process.Start(new ProcessStartInfo(programme, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        string sortie = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{programme} {arguments} : {sortie}");
    }

    private static string Fabriquer()
    {
        string d = Directory.CreateTempSubdirectory("secteur-facile-").FullName;
        string part = Path.Combine(d, "partition"), m = Path.Combine(d, "monte");
        using (var f = File.Create(part)) f.SetLength(Partition);
        Lancer("mkntfs", $"-F -Q -q -s 512 -p 2048 -L DONNEES \"{part}\"");
        Directory.CreateDirectory(m);
        Lancer("ntfs-3g", $"\"{part}\" \"{m}\"");
        try
        {
            string photos = Path.Combine(m, "Photos", "Été 2024");
            Directory.CreateDirectory(photos);
            File.WriteAllBytes(Path.Combine(photos, "plage.jpg"), Plage);
            File.WriteAllBytes(Path.Combine(photos, "supprimé.jpg"), Supprime);
            File.WriteAllText(Path.Combine(m, "note.txt"), "Bonjour");
            File.Delete(Path.Combine(photos, "supprimé.jpg"));
        }
        finally { Lancer("umount", $"\"{m}\""); }
        using (var f = File.Create(Path.Combine(d, "PhysicalDrive0.img")))
        {
            f.SetLength(Taille);
            var mbr = new byte[512];
            mbr[446 + 4] = 7;
            BitConverter.TryWriteBytes(mbr.AsSpan(446 + 8), (uint)(Debut / 512));
            BitConverter.TryWriteBytes(mbr.AsSpan(446 + 12), (uint)(Partition / 512));
            mbr[510] = 0x55; mbr[511] = 0xAA;
            f.Write(mbr);
            f.Position = Debut;
            using var p = File.OpenRead(part);
            p.CopyTo(f);
        }
        File.Delete(part);
        using (var f = File.Create(Path.Combine(d, "PhysicalDrive1.img"))) f.SetLength(Taille);
        setenv("SECTEUR_FACILE_DISQUES", d, 1);
        string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        return d;
    }

    /// <summary>A copy of the NTFS disk, for a test that changes it.</summary>
    public static string Copie()
    {
        string c = Path.Combine(Directory.CreateTempSubdirectory("secteur-facile-").FullName, "copie.img");
        File.Copy(Disque0, c);
        return c;
    }
}
