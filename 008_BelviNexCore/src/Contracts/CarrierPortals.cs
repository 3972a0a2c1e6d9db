/*
 * Defines the carrier portal ids as constants and pairs each with a display name and description
 * in Definitions.
 */
namespace BelviNex.Core.Contracts;

public static class CarrierPortals
{
    public const string WindNgPos = "wind-ng-pos";
    public const string VodafoneNext = "vodafone-next";
    public const string IliadPlanet = "iliad-planet";

    public static readonly IReadOnlyList<CarrierPortalDefinition> Definitions =
    [
        new(WindNgPos, "WindTre NG POS", "Simulazioni smartphone e rate"),
        new(VodafoneNext, "Vodafone Next", "Simulazioni, offerte e attivazioni"),
        new(IliadPlanet, "Iliad Planet", "Offerte e attivazioni"),
    ];

    /// <summary>
    /// Two of the three portals, excluding Iliad Planet, are searchable.
    /// </summary>
    public static readonly IReadOnlySet<string> Searchable = new HashSet<string>
    {
        WindNgPos,
        VodafoneNext,
    };

    /// <summary>
    /// A null value, or any id that does not exactly match a definition's id (case-sensitive),
    /// returns false.
    /// </summary>
    public static bool IsKnown(string? value) =>
        value is not null && Definitions.Any(d => d.Id == value);
}
