/*
 * Converts exceptions into JSON ApiError responses, each with a status code and a short code
 * string. The switch takes the first matching type, and anything unmatched becomes a generic 500
 * whose text leaves out the exception message.
 */
using Microsoft.AspNetCore.Http;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;

namespace BelviNex.Server.Infrastructure;

/// <summary>Traduce le eccezioni di dominio in risposte HTTP coerenti con <see cref="ApiError"/>.</summary>
public static class ApiErrors
{
    public static IResult ToResult(Exception exception) => exception switch
    {
        ValidationException validation => Results.Json(new ApiError(validation.Message, validation.Errors, "validation"), statusCode: 400),
        ForbiddenException forbidden => Results.Json(
            new ApiError(forbidden.Message, Code: "forbidden"),
            statusCode: forbidden.Message.Contains("Accesso richiesto", StringComparison.Ordinal)
                        || forbidden.Message.Contains("non corretti", StringComparison.Ordinal) ? 401 : 403),
        NotFoundException notFound => Results.Json(new ApiError(notFound.Message, Code: "not_found"), statusCode: 404),
        ConflictException conflict => Results.Json(new ApiError(conflict.Message, Code: "conflict"), statusCode: 409),
        ConcurrencyException concurrency => Results.Json(new ApiError(concurrency.Message, Code: "conflict", Current: concurrency.Current), statusCode: 409),
        Microsoft.AspNetCore.Http.BadHttpRequestException http => Results.Json(new ApiError("Richiesta non valida: " + http.Message, Code: "bad_request"), statusCode: 400),
        _ => Results.Json(new ApiError("Errore interno del server. L'evento è stato registrato nella diagnostica.", Code: "internal"), statusCode: 500)
    };
}
