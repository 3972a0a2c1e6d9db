namespace BelviNex.Core.Domain;

/// <summary>One entry of change_feed, pushed to the connected clients.</summary>
public class ChangeEvent
{
    public long Seq { get; set; }
    public string At { get; set; } = "";
    public string Entity { get; set; } = "";
    public string EntityId { get; set; } = "";
    public string Action { get; set; } = "";
    public string SiteCode { get; set; } = "";

    /// <summary>The same change announced for another entity (e.g. the stock moved by a sale).</summary>
    public ChangeEvent For(string entity, string entityId) => new()
    {
        Seq = Seq, At = At, Entity = entity, EntityId = entityId, Action = Action, SiteCode = SiteCode
    };
}
