/*
 * Registers minimal-API routes for repair legacy barcodes, treasury accounts and imports, payment
 * history and reminders, sales reports with export, and transports between sites. Each handler
 * gets its store and the request context by injection, takes the caller from RequirePrincipal, and
 * passes it (plus Actor on writes) to the store, which does the work. The handlers only shape the
 * HTTP response. Treasury import uses two routes: an upload to the preview route, then a separate
 * commit route keyed by a string import id. RequireOperator gates each route, with a specific
 * permission where one is given.
 */
using System.ComponentModel.DataAnnotations;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;
using Microsoft.AspNetCore.Mvc;

namespace BelviNex.Server.Endpoints;

public static class ExtensionEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/repairs/{id:long}/legacy-barcode", (long id, RepairLegacyBarcodeRequest request, RepairStore store, RequestContext ctx) => Results.Ok(store.RegisterLegacyBarcode(id, request, ctx.RequirePrincipal(), ctx.Actor))).RequireOperator(Permission.RepairsEdit);
        api.MapGet("/treasury/accounts", (TreasuryStore store, RequestContext ctx) => Results.Ok(store.Accounts(ctx.RequirePrincipal()))).RequireOperator(Permission.AdminArea);
        // Returns 201 with an empty location, so the created account is only in the response body.
        api.MapPost("/treasury/accounts", (TreasuryAccountRequest request, TreasuryStore store, RequestContext ctx) => Results.Created(string.Empty, store.CreateAccount(request, ctx.RequirePrincipal(), ctx.Actor))).RequireOperator(Permission.AdminArea);
        api.MapGet("/treasury/accounts/{id:long}/transactions", (long id, TreasuryStore store, RequestContext ctx) => Results.Ok(store.Transactions(id, ctx.RequirePrincipal()))).RequireOperator(Permission.AdminArea);
        // Only form posts are accepted, and only the first file is read. Files over 20,971,520
        // bytes (20 × 1024 × 1024) are rejected with 400 before the stream is opened. The stream
        // is disposed after Preview returns, so Preview must finish reading before the handler
        // ends.
        api.MapPost("/treasury/accounts/{id:long}/preview", async (long id, HttpRequest request, TreasuryStore store, RequestContext ctx) => { if (!request.HasFormContentType) return Results.BadRequest(new{error="File richiesto."}); var form=await request.ReadFormAsync(); var file=form.Files.FirstOrDefault(); if(file is null or{Length:>20971520})return Results.BadRequest(new{error="Scegli un CSV/XLS/XLSX fino a 20 MB."}); await using var s=file.OpenReadStream(); return Results.Ok(store.Preview(id,s,file.FileName,ctx.RequirePrincipal()));}).RequireOperator(Permission.AdminArea);
        api.MapPost("/treasury/imports/{id}/commit", (string id, TreasuryImportCommitRequest request, TreasuryStore store, RequestContext ctx) => Results.Ok(store.Commit(id,request,ctx.RequirePrincipal(),ctx.Actor))).RequireOperator(Permission.AdminArea);
        api.MapPost("/treasury/transactions/{id:long}/allocate", (long id, TreasuryAllocationRequest request, TreasuryStore store, RequestContext ctx) => Results.Ok(store.Allocate(id, request, ctx.RequirePrincipal(), ctx.Actor))).RequireOperator(Permission.AdminArea);
        api.MapGet("/admin/payments/{id:long}/history", (long id, AdminStore store, RequestContext ctx) => Results.Ok(store.History(id, ctx.RequirePrincipal()))).RequireOperator(Permission.AdminArea);
        api.MapPost("/admin/payments/{id:long}/history/{eventId:long}/void", (long id,long eventId,PaymentVoidRequest request,AdminStore store,RequestContext ctx)=>Results.Ok(store.VoidPayment(id,eventId,request,ctx.RequirePrincipal(),ctx.Actor))).RequireOperator(Permission.AdminArea);
        api.MapGet("/admin/reminders", (AdminStore store, RequestContext ctx) => Results.Ok(store.Reminders(ctx.RequirePrincipal()))).RequireOperator(Permission.AdminArea);
        // The boolean route segment chooses whether the series is switched on or off, and the
        // response is 204 with no body.
        api.MapPost("/admin/payments/{id:long}/series/{active:bool}", (long id,bool active,AdminStore store,RequestContext ctx)=>{store.SetSeries(id,active,ctx.RequirePrincipal(),ctx.Actor);return Results.NoContent(); }).RequireOperator(Permission.AdminArea);
        // When groupBy is omitted it becomes "giorno", and includeInternal becomes false; from and
        // to are required and are passed on as raw strings.
        api.MapGet("/reports/sales", (string from,string to,string? groupBy,string? siteCode,long? operatorId,long? productId,string? carrier,bool? includeInternal,ReportStore store,RequestContext ctx)=>Results.Ok(store.Sales(new ReportQuery(from,to,groupBy??"giorno",siteCode,operatorId,productId,carrier,includeInternal??false),ctx.RequirePrincipal()))).RequireOperator(Permission.ReportsView);
        // Runs the same query as the route above, then builds a header row followed by one row per
        // report row, with the total appended last. Cents are divided by 100m, so 12345 becomes
        // 123.45. A null cost or margin stays an empty cell rather than 0. Any format other than
        // "xlsx" produces CSV.
        api.MapGet("/reports/sales/export",(string from,string to,string? groupBy,string? siteCode,long? operatorId,long? productId,string? carrier,bool? includeInternal,string format,ReportStore store,RequestContext ctx)=>{var report=store.Sales(new ReportQuery(from,to,groupBy??"giorno",siteCode,operatorId,productId,carrier,includeInternal??false),ctx.RequirePrincipal());var rows=new List<IReadOnlyList<object?>>(){new object?[]{"Raggruppamento","Documenti","Quantità","Lordo EUR","IVA EUR","Imponibile EUR","Resi EUR","Costo EUR","Margine EUR","Costi mancanti"}};rows.AddRange(report.Rows.Append(report.Total).Select(x=>new object?[]{x.Label,x.Documents,x.Units,x.GrossCents/100m,x.VatCents/100m,x.NetCents/100m,x.ReturnCents/100m,x.CostCents is null?null:x.CostCents/100m,x.MarginCents is null?null:x.MarginCents/100m,x.MissingCosts}));return format=="xlsx"?Results.File(TabularExport.Xlsx(rows),"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet","report-elravia.xlsx"):Results.File(TabularExport.Csv(rows),"text/csv; charset=utf-8","report-elravia.csv");}).RequireOperator(Permission.ReportsView);
        // RequireOperator without a permission, so any operator can use the transport routes.
        api.MapGet("/transports", (TransportStore store, RequestContext ctx) => Results.Ok(store.List(ctx.RequirePrincipal()))).RequireOperator();
        api.MapPost("/transports", (TransportCreateRequest request, TransportStore store, RequestContext ctx) => Results.Created(string.Empty, store.Start(request, ctx.RequirePrincipal(), ctx.Actor))).RequireOperator();
        api.MapPost("/transports/{id:long}/receive", (long id, TransportReceiveRequest request, TransportStore store, RequestContext ctx) => Results.Ok(store.Receive(id, request, ctx.RequirePrincipal(), ctx.Actor))).RequireOperator();
        // For kind "riparazione", repairs are searched at the caller's site and kept only if they
        // are currently there. Any other kind checks StockView first. A serial found at the
        // caller's site gives a single candidate labelled with its IMEI, or with its serial when
        // there is no IMEI. Otherwise the lookup falls back to a catalog search.
        api.MapGet("/transports/lookup", (string kind, string code, RepairStore repairs, CatalogStore catalog, StockStore stock, RequestContext ctx) => { var p=ctx.RequirePrincipal(); if(kind=="riparazione")return Results.Ok(repairs.Search(new RepairsQuery(p.SiteCode,null,code,null,true)).Items.Where(x=>x.CurrentSiteCode==p.SiteCode).Select(x=>new TransportCandidate(x.Id,x.DisplayNumber+" · "+x.Brand+" "+x.Model,null))); p.Require(Permission.StockView); var serial=stock.FindSerial(code); if(serial is not null && serial.SiteCode==p.SiteCode)return Results.Ok(new[]{new TransportCandidate(serial.ProductId,serial.ProductDescription+" · "+(serial.Imei??serial.Serial),serial.Id)}); return Results.Ok(catalog.Search(new ProductsQuery(code,null,null,true,null,p.SiteCode)).Items.Select(x=>new TransportCandidate(x.Id,x.Code+" · "+x.Description,null))); }).RequireOperator();
    }

    /// <summary>
    /// Id holds a repair id or a product id depending on which branch built it. SerialUnitId is set
    /// only for serial matches.
    /// </summary>
    private sealed record TransportCandidate(long Id, string Description, long? SerialUnitId);
}
