namespace SecteurFacile;

/// <summary>Une partition sur le disque.</summary>
public sealed record Partition(string Nom, string Type, long Debut, long Longueur);
