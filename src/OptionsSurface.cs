/*
 * Plain settings holder: a Debut–Fin range, five Tentatives by default, flags and an optional
 * journal path.
 */
namespace SecteurFacile;

public sealed class OptionsSurface
{
    public long Debut;
    public long Fin;
    public int Tentatives = 5;
    public bool Reparer;
    public bool Remplacer = true;
    public bool Rafraichir;
    public string? FichierJournal;
}
