namespace BelviNex.Core.Domain;

/// <summary>Canale della community interna.</summary>
public class ChatChannel
{
    public long Id { get; set; }
    public string Kind { get; set; } = "generale";   // generale | sede | privato
    public string Name { get; set; } = "";
    /// <summary>
    /// This is nullable, since only some channel kinds belong to a site.
    /// </summary>
    public string? SiteCode { get; set; }
    public string CreatedAt { get; set; } = "";
}
