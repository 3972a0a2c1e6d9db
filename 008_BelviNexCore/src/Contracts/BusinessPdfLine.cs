/*
 * Pairs one line of text with the number of the page it is on.
 */
namespace BelviNex.Core.Contracts;

public sealed record BusinessPdfLine(int Page, string Text);
