/*
 * Acts as an endpoint filter that runs after the handler and blanks cost and commission fields in
 * the JSON result for users who lack the matching permission. The result value is serialized to a
 * JsonNode with web defaults, so the camelCase key names checked in Redact match. Redact then
 * walks it recursively, and the node is returned with the original status code or 200.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BelviNex.Core.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace BelviNex.Server.Infrastructure;

/// <summary>Azzera nelle risposte i costi e le provvigioni che l'utente non ha il permesso di vedere.</summary>
public sealed class ResponsePrivacyFilter : IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var result = await next(context);
        var principal = context.HttpContext.RequestServices.GetRequiredService<RequestContext>().Principal;
        // Results without a principal or without a value, and principals holding both permissions,
        // pass through unchanged and skip serialization.
        if (principal is null || result is not IValueHttpResult { Value: { } value }) return result;
        if (principal.Has(Permission.CostsView) && principal.Has(Permission.TelecomCommissionsAll)) return result;

        var node = JsonSerializer.SerializeToNode(value, value.GetType(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        Redact(node, principal);
        var status = (result as IStatusCodeHttpResult)?.StatusCode;
        // A redacted response is always rebuilt as a JSON result, whatever the original result
        // type was.
        return Results.Json(node, statusCode: status ?? 200);
    }

    private static void Redact(JsonNode? node, Principal principal)
    {
        if (node is JsonArray array)
        {
            foreach (var item in array) Redact(item, principal);
            return;
        }
        if (node is not JsonObject obj) return;

        // ToList takes a snapshot because assigning obj[key] while enumerating the object would
        // invalidate the enumerator. Fields are set to null rather than removed, so the response
        // keeps its shape.
        foreach (var (key, child) in obj.ToList())
        {
            if (!principal.Has(Permission.CostsView)
                && key is "costCents" or "unitCostCents" or "purchaseCostCents" or "lastPurchaseCostCents" or "marginCents" or "costTotalCents")
            {
                obj[key] = null;
                continue;
            }
            if (!principal.Has(Permission.TelecomCommissionsAll)
                && key is "commissionCents" or "commissionBaseCents" or "commissionPercent")
            {
                obj[key] = null;
                continue;
            }
            // Without full commission rights, an operator's commission is kept only on objects
            // whose operatorId equals the caller's OperatorId; a missing operatorId reads as null.
            if (!principal.Has(Permission.TelecomCommissionsAll) && key == "operatorCommissionCents"
                && obj["operatorId"]?.GetValue<long?>() != principal.OperatorId)
            {
                obj[key] = null;
                continue;
            }
            // Only keys that were not blanked are descended into, so nested arrays and objects are
            // filtered at every depth.
            Redact(child, principal);
        }
    }
}
