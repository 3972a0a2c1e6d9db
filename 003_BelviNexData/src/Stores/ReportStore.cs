/*
 * Builds a sales report for a validated period, grouped by day, month, site, operator, product or
 * carrier. Sales checks permissions and inputs first and may narrow the site filter to the
 * caller's own site. In one database read it loads sale lines and returns for the chosen period
 * plus an equally long period just before it. Returns are moved to their business day, then rows
 * are grouped and summed in memory, and the earlier period's gross gives a percentage change
 * against the current total.
 */
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;
using System.Globalization;

namespace BelviNex.Data.Stores;
public sealed class ReportStore
{
    private readonly SqliteDatabase _db;
    public ReportStore(SqliteDatabase db) { _db = db; }
    public ReportDto Sales(ReportQuery query, Principal principal)
    {
        principal.Require(Permission.ReportsView);
        if (!Iso.IsBusinessDate(query.From) || !Iso.IsBusinessDate(query.To) || string.CompareOrdinal(query.From,query.To)>0) throw new ValidationException("Periodo non valido.");
        if (!new[]{ "giorno","mese","sede","operatore","articolo","gestore" }.Contains(query.GroupBy))throw new ValidationException("Raggruppamento non valido.");
        // Callers without the all-sites permission are pinned to their own site, whatever site
        // they asked for; the with expression makes a modified copy, and the rest of the method
        // uses that copy.
        if (!principal.Has(Permission.SalesViewAllSites)) query=query with{ SiteCode=principal.SiteCode};
        if(query.IncludeInternal)principal.Require(Permission.SalesInternalSca);
        return _db.Read<ReportDto>(c =>
        {
            var from=DateOnly.ParseExact(query.From,"yyyy-MM-dd",CultureInfo.InvariantCulture);
            var to=DateOnly.ParseExact(query.To,"yyyy-MM-dd",CultureInfo.InvariantCulture);
            // Start of the comparison period, which is as long as the requested one and ends the
            // day before From: 2024-03-01 to 2024-03-10 spans 10 days, so previousFrom is
            // 2024-02-20.
            var previousFrom=from.AddDays(-(to.DayNumber-from.DayNumber+1)).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
            var p=new{from=previousFrom,to=query.To,site=query.SiteCode,op=query.OperatorId,product=query.ProductId,carrier=StoreHelpers.Clean(query.Carrier),sca=query.IncludeInternal?1:0};
            var lines=c.Query<Line>("""
SELECT s.id sale_id,s.site_code,s.operator_id,o.display_name operator_name,l.product_id,l.description,COALESCE((SELECT carrier FROM telecom_cases tc WHERE tc.sale_id=s.id ORDER BY tc.id LIMIT 1),'Vendita senza gestore') carrier,s.business_date day,l.quantity units,l.total_cents gross_cents,l.vat_cents,l.cost_cents unit_cost,l.cost_basis_snapshot cost_basis,0 is_return,1 restock FROM sale_lines l JOIN sales s ON s.id=l.sale_id LEFT JOIN operators o ON o.id=s.operator_id WHERE s.status<>'annullata' AND (@site IS NULL OR s.site_code=@site) AND (@op IS NULL OR s.operator_id=@op) AND (@product IS NULL OR l.product_id=@product) AND (@sca=1 OR s.document_type<>'registrazione_interna') AND (@carrier IS NULL OR EXISTS(SELECT 1 FROM telecom_cases tc WHERE tc.sale_id=s.id AND tc.carrier=@carrier)) AND s.business_date BETWEEN @from AND @to
""",p).ToList();
            // Returns count on the day they were registered, not on the sale's day, with quantity
            // and gross negated and VAT prorated and negated; e.g. VAT 220 on 2 units with 1
            // returned gives -110. The SQL window is one day wider on each side because the day is
            // recomputed in C# and filtered afterwards.
            lines.AddRange(c.Query<Line>("""
SELECT s.id sale_id,s.site_code,s.operator_id,o.display_name operator_name,l.product_id,l.description,COALESCE((SELECT carrier FROM telecom_cases tc WHERE tc.sale_id=s.id ORDER BY tc.id LIMIT 1),'Vendita senza gestore') carrier,r.created_at return_at,substr(r.created_at,1,10) day,-r.quantity units,-r.amount_cents gross_cents,-CAST(ROUND(l.vat_cents*r.quantity/l.quantity) AS INTEGER) vat_cents,l.cost_cents unit_cost,l.cost_basis_snapshot cost_basis,1 is_return,r.restock FROM sale_returns r JOIN sale_lines l ON l.id=r.sale_line_id JOIN sales s ON s.id=l.sale_id LEFT JOIN operators o ON o.id=s.operator_id WHERE s.status<>'annullata' AND (@site IS NULL OR s.site_code=@site) AND (@op IS NULL OR s.operator_id=@op) AND (@product IS NULL OR l.product_id=@product) AND (@sca=1 OR s.document_type<>'registrazione_interna') AND (@carrier IS NULL OR EXISTS(SELECT 1 FROM telecom_cases tc WHERE tc.sale_id=s.id AND tc.carrier=@carrier)) AND substr(r.created_at,1,10) BETWEEN date(@from,'-1 day') AND date(@to,'+1 day')
""",p));
            // Replaces the SQL day of each return with the business date derived from its full
            // timestamp.
            foreach(var ret in lines.Where(x=>x.ReturnAt is not null))ret.Day=Iso.BusinessDate(Iso.Parse(ret.ReturnAt!));
            lines=lines.Where(x=>string.CompareOrdinal(x.Day,previousFrom)>=0 && string.CompareOrdinal(x.Day,query.To)<=0).ToList();
            // Lines before From stay in lines only so that previousGross can be computed.
            var current=lines.Where(x=>string.CompareOrdinal(x.Day,query.From)>=0).ToList();
            string key(Line x)=>query.GroupBy switch{"mese"=>x.Day[..7],"sede"=>x.SiteCode,"operatore"=>x.OperatorId?.ToString()??"nessuno","articolo"=>x.ProductId?.ToString()??"manuale:"+x.Description,"gestore"=>x.Carrier,_=>x.Day};
            string label(Line x)=>query.GroupBy switch{"operatore"=>x.OperatorName??"Senza operatore","articolo"=>x.Description,_=>key(x)};
            // A line lacks cost when it has no unit cost or its basis is not net; returns that
            // were not restocked are exempt and add zero cost. Any such line, or no cost
            // permission, leaves cost and margin null for the whole row. The sales count covers
            // only distinct sales with non-return lines, and the returns column is the positive
            // sum of return gross.
            ReportRow row(string key,string label,IEnumerable<Line> items){var xs=items.ToList();var gross=xs.Sum(x=>x.GrossCents);var vat=xs.Sum(x=>x.VatCents);var missing=xs.Count(x=>(x.UnitCost is null||x.CostBasis!="net")&&(!x.IsReturn||x.Restock));var cost=!principal.Has(Permission.CostsView)||missing>0?null:(long?)xs.Sum(x=>x.IsReturn&&!x.Restock?0:Money.MultiplyQuantity(x.UnitCost.GetValueOrDefault(),x.Units));return new(key,label,xs.Where(x=>!x.IsReturn).Select(x=>x.SaleId).Distinct().Count(),xs.Sum(x=>x.Units),gross,vat,gross-vat,-xs.Where(x=>x.IsReturn).Sum(x=>x.GrossCents),cost,cost is null?null:gross-vat-cost.Value,missing);}
            // Each group's label comes from its first line, so under operator grouping the name
            // shown is the one on that line.
            var rows=current.GroupBy(key).OrderBy(g=>g.Key).Select(g=>row(g.Key,label(g.First()),g)).ToList();
            var total=row("totale","Totale periodo",current);
            var previousGross=lines.Where(x=>string.CompareOrdinal(x.Day,query.From)<0).Sum(x=>x.GrossCents);
            // The change is measured against the absolute previous gross and is null when that
            // gross is zero: previous 10000 and current 12500 give 25.00.
            return new(query,rows,total,previousGross,previousGross==0?null:Math.Round((total.GrossCents-previousGross)*100.0/Math.Abs(previousGross),2),"Vendite al netto dei resi registrati nel periodo; margine su imponibile e costo storico. Se manca un costo o la sua base IVA verificata, il margine resta non disponibile. Acconti, budget e SCA esclusi salvo filtro esplicito autorizzato.");
        });
    }
    /// <summary>
    /// Both queries fill this row shape; Day starts as the SQL day, and for returns it is replaced
    /// from ReturnAt.
    /// </summary>
    private sealed class Line{public string? ReturnAt{get;set;}public long SaleId{get;set;}public long? OperatorId{get;set;}public string? OperatorName{get;set;}public long? ProductId{get;set;}public double Units{get;set;}public long GrossCents{get;set;}public long VatCents{get;set;}public long? UnitCost{get;set;}public bool IsReturn{get;set;}public bool Restock{get;set;}public string CostBasis{get;set;}="unknown";public string Day{get;set;}="";public string SiteCode{get;set;}="";public string Description{get;set;}="";public string Carrier{get;set;}="";}
}
