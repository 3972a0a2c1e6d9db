/*
 * Four lowercase severity names, listed from info up to fatal.
 */
namespace BelviNex.Core.Domain;

public static class DiagnosticLevels
{
    public const string Info = "info";
    public const string Warn = "warn";
    public const string Error = "error";
    public const string Fatal = "fatal";
}
