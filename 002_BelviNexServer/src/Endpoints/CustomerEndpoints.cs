/*
 * Maps the customer and supplier routes. Reads are marked RequireOperator with no permission,
 * while create, update and merge are marked with CustomersEdit or SuppliersEdit. Every handler
 * delegates to CustomerStore or SupplierStore and returns a DTO built by that store's ToDto. A
 * single-record lookup that finds nothing throws NotFoundException.
 */
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;

namespace BelviNex.Server.Endpoints;

public static class CustomerEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        var customers = api.MapGroup("/customers");

        // Omitted query values default to includeInactive false, page 1 and pageSize 50. For
        // example, GET /customers?q=ross passes ("ross", false, 1, 50) to Search.
        customers.MapGet("", (string? q, bool? includeInactive, int? page, int? pageSize, CustomerStore store) =>
            Results.Ok(store.Search(q, includeInactive ?? false, page ?? 1, pageSize ?? 50)))
            .RequireOperator();

        customers.MapGet("/{id:long}", (long id, CustomerStore store) =>
        {
            var entity = store.Get(id) ?? throw new NotFoundException("Cliente non trovato.");
            return Results.Ok(CustomerStore.ToDto(entity));
        }).RequireOperator();

        // Verifica duplicati prima del salvataggio.
        customers.MapPost("/duplicates", (CustomerUpsertRequest request, long? excludeId, CustomerStore store) =>
            Results.Ok(store.FindDuplicates(request, excludeId)))
            .RequireOperator();

        // The created entity returned by Create is mapped to a DTO for the body, and the location
        // is left empty.
        customers.MapPost("", (CustomerUpsertRequest request, CustomerStore store, RequestContext ctx) =>
            Results.Created("", CustomerStore.ToDto(store.Create(request, ctx.Actor)))
        ).RequireOperator(Permission.CustomersEdit);

        customers.MapPut("/{id:long}", (long id, CustomerUpsertRequest request, CustomerStore store, RequestContext ctx) =>
            Results.Ok(CustomerStore.ToDto(store.Update(id, request, ctx.Actor)))
        ).RequireOperator(Permission.CustomersEdit);

        // keepId and mergeId go to Merge in route order. The response is the DTO of whatever
        // entity Merge returns.
        customers.MapPost("/{keepId:long}/merge/{mergeId:long}", (long keepId, long mergeId, CustomerStore store, RequestContext ctx) =>
            Results.Ok(CustomerStore.ToDto(store.Merge(keepId, mergeId, ctx.Actor)))
        ).RequireOperator(Permission.CustomersEdit);

        var suppliers = api.MapGroup("/suppliers");
        // Supplier listing takes only a filter and the inactive flag, with no paging parameters,
        // unlike the customer search.
        suppliers.MapGet("", (string? q, bool? includeInactive, SupplierStore store) =>
            Results.Ok(store.List(q, includeInactive ?? false))).RequireOperator();
        suppliers.MapGet("/{id:long}", (long id, SupplierStore store) =>
        {
            var entity = store.Get(id) ?? throw new NotFoundException("Fornitore non trovato.");
            return Results.Ok(SupplierStore.ToDto(entity));
        }).RequireOperator();
        suppliers.MapPost("", (SupplierUpsertRequest request, SupplierStore store, RequestContext ctx) =>
            Results.Created("", SupplierStore.ToDto(store.Create(request, ctx.Actor)))
        ).RequireOperator(Permission.SuppliersEdit);
        suppliers.MapPut("/{id:long}", (long id, SupplierUpsertRequest request, SupplierStore store, RequestContext ctx) =>
            Results.Ok(SupplierStore.ToDto(store.Update(id, request, ctx.Actor)))
        ).RequireOperator(Permission.SuppliersEdit);
    }
}
