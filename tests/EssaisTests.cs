/*
 * The program's self-test (--essais) here, through the stand-ins of kernel32, ntdll and chkdsk:
 * every check of its report passes.
 */
namespace SecteurFacile.Tests;

public class EssaisTests
{
    [Fact]
    public void LEssaiCompletPasseSansFaute()
    {
        _ = Images.Dossier;
        string dossier = Directory.CreateTempSubdirectory().FullName;
        int code = Essais.Lancer(dossier);
        string rapport = File.ReadAllText(Path.Combine(dossier, "rapport.txt"));
        Assert.DoesNotContain("FAUTE", rapport);
        Assert.Contains("OK    décompression NTFS (LZNT1)", rapport);
        Assert.EndsWith("TOUT EST BON" + Environment.NewLine, rapport);
        Assert.Equal(0, code);
    }
}
