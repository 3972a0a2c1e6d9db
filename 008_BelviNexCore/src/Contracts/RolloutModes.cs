/*
 * Three lowercase string constants naming rollout modes, usable as switch labels.
 */
namespace BelviNex.Core.Contracts;

public static class RolloutModes
{
    public const string Single = "single";
    public const string Progressive = "progressive";
    public const string All = "all";
}
