/*
 * Four snake_case string constants for admin payment status, compiled into callers as literal
 * values.
 */
namespace BelviNex.Core.Domain;

public static class AdminPaymentStatus
{
    public const string DaPagare = "da_pagare";
    public const string Parziale = "parziale";
    public const string Pagato = "pagato";
    public const string Scaduto = "scaduto";
}
