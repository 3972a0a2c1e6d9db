/*
 * Adapts supplier offer contracts for the client: read-only selling rows turn cents into euros and
 * Italian status labels, while edit rows copy an offer into observable euro fields and rebuild an
 * offer from them with the cents restored.
 */
using System.Collections.ObjectModel; using System.Globalization; using BelviNex.Core.Contracts;
using BelviNex.Client.Infrastructure; using CommunityToolkit.Mvvm.ComponentModel; using CommunityToolkit.Mvvm.Input;

namespace BelviNex.Client.ViewModels;
public sealed class SupplierOperation{public string Message{get;set;}="";}
/// <summary>
/// A stale listing overrides any availability value; "incoming" and "unavailable" get their own
/// labels, and every other value reads as listed. A null cent amount gives a null price.
/// </summary>
public sealed class SupplierSellingRow(SupplierSellingOffer value){public string Supplier=>value.Supplier;public string Description=>value.Description;public string SourceDate=>value.SourceDate;public decimal? Price=>value.PublicPriceCents is null?null:value.PublicPriceCents.Value/100m;public string Availability=>value.Stale?"Listino datato · da riconfermare":value.Availability=="incoming"?"In arrivo · da confermare":value.Availability=="unavailable"?"Non disponibile":"A listino · da confermare";public string PriceState=>value.SitePriceConfirmed?"Prezzo confermato dal sito":"Prezzo gestionale · sito non confermato";}
public sealed partial class SupplierEditRow : ObservableObject{public int Page{get;}
/// <summary>
/// The id has no property and is kept only so that Value() can carry it back unchanged.
/// </summary>
readonly long id; [ObservableProperty] private string description = ""; [ObservableProperty] private string brand = ""; [ObservableProperty] private decimal? costEuro; [ObservableProperty] private decimal? priceEuro; [ObservableProperty] private string vatBasis = "unknown"; [ObservableProperty] private string availability = "listed"; [ObservableProperty] private bool reviewed; [ObservableProperty] private bool enabled;
/// <summary>The row is included in the offer (same flag as Enabled).</summary>
public bool Included{get=>Enabled;set=>Enabled=value;}
/// <summary>
/// Cents are divided by 100m, so 1999 becomes 19.99 exactly.
/// </summary>
public SupplierEditRow(SupplierOffer x){id=x.Id;Page=x.Page;Description=x.Description;Brand=x.Brand;CostEuro=x.CostCents is null?null:x.CostCents.Value/100m;PriceEuro=x.PublicPriceCents is null?null:x.PublicPriceCents.Value/100m;VatBasis=x.VatBasis;Availability=x.Availability;Reviewed=x.Reviewed;Enabled=x.Enabled;}
/// <summary>
/// Euros go back to cents through Math.Round, which rounds midpoints to even: 12.345 gives 1234.5,
/// then 1234.
/// </summary>
public SupplierOffer Value()=>new(id,Page,Description,Brand,CostEuro is null?null:(long)Math.Round(CostEuro.Value*100),VatBasis,Availability,PriceEuro is null?null:(long)Math.Round(PriceEuro.Value*100),Reviewed,Enabled);}
public sealed class TablePreferencesViewModel(AppServices app) : ViewModelBase(app);
