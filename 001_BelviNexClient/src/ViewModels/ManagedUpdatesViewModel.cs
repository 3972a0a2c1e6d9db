/*
 * Drives the managed-update screen. It loads releases, per-terminal update targets and approved
 * terminals from the API, hashes a chosen MSI package, uploads it as a release, and assigns or
 * withdraws the selected release. Every command runs through RunAsync. Upload, Assign and Withdraw
 * end by awaiting Reload, so the three collections show the server's state. UpdateTerminalRow adds
 * a selection flag to a terminal, which Reload carries over by Id, and UpdateTargetRow maps target
 * codes to Italian labels.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;

namespace BelviNex.Client.ViewModels;

public sealed partial class ManagedUpdatesViewModel(AppServices app) : ViewModelBase(app), INavigationAware
{
    public ObservableCollection<ManagedUpdateReleaseDto> Releases { get; } = [];
    public ObservableCollection<UpdateTargetRow> Targets { get; } = [];
    public ObservableCollection<UpdateTerminalRow> Terminals { get; } = [];
    public IReadOnlyList<Choice> Components { get; } = [
        new("client","Client della postazione"),new("server","Server HP e client locale")];
    [ObservableProperty] ManagedUpdateReleaseDto? _selected;
    [ObservableProperty] Choice _component = new("client","Client della postazione");
    [ObservableProperty] string _packagePath="";
    [ObservableProperty] string _version="";
    [ObservableProperty] string _sha256="";
    [ObservableProperty] string _minimumServerVersion="0.1.0";
    [ObservableProperty] string _notes="";

    public void OnNavigatedTo() => Reload();
    [RelayCommand] Task Reload() => RunAsync(async () => {
        // Ticked terminal Ids are captured before Terminals is replaced, so ticks survive a reload
        // for terminals that are still approved.
        var chosen=Terminals.Where(x=>x.IsSelected).Select(x=>x.Item.Id).ToHashSet();
        Replace(Releases,await Api.GetAsync<List<ManagedUpdateReleaseDto>>("api/v1/updates/releases"));
        Replace(Targets,(await Api.GetAsync<List<ManagedUpdateTargetDto>>("api/v1/updates/targets")).Select(x=>new UpdateTargetRow(x)));
        Replace(Terminals,(await Api.GetAsync<List<TerminalDto>>("api/v1/terminals")).Where(x=>x.Status=="approved").Select(x=>new UpdateTerminalRow(x){IsSelected=chosen.Contains(x.Id)}));
        // Component is reset to the item in Components with the same Code, and First throws if no
        // item matches.
        Component=Components.First(x=>x.Code==Component.Code);
    },null,true);
    [RelayCommand] Task ChoosePackage() => RunAsync(async () => {
        var path=Dialogs.OpenFile("Pacchetto Windows|*.msi","Scegli il pacchetto di aggiornamento senza database iniziale");
        if(path==null) return;
        using var stream=File.OpenRead(path);
        // SHA-256 gives 32 bytes, written as 64 lowercase hex characters. PackagePath is set only
        // after hashing succeeds.
        var hash=await SHA256.HashDataAsync(stream);Sha256=Convert.ToHexString(hash).ToLowerInvariant();PackagePath=path;});
    [RelayCommand] Task Upload() => RunAsync(async () => {
        using var input=File.OpenRead(PackagePath);
        // Release metadata is sent as trimmed, escaped query parameters, while the package itself
        // is sent as the raw request body.
        var uri=$"api/v1/updates/releases?version={Uri.EscapeDataString(Version.Trim())}&sha256={Uri.EscapeDataString(Sha256.Trim())}&minimumServerVersion={Uri.EscapeDataString(MinimumServerVersion.Trim())}&notes={Uri.EscapeDataString(Notes.Trim())}";
        // After the reload the new release is selected by its returned Id, and First throws if the
        // reloaded list does not contain it.
        var saved=await Api.UploadBinaryAsync<ManagedUpdateReleaseDto>(uri,input);await Reload();Selected=Releases.First(x=>x.Id==saved.Id);},
        "Pacchetto verificato e registrato. Scegli le postazioni prima della distribuzione.");
    [RelayCommand] Task Assign() => RunAsync(async () => {
        // Nothing happens unless a release is selected and active.
        if(Selected is not {Active:true}) return;
        var ids=Terminals.Where(x=>x.IsSelected).Select(x=>x.Item.Id).ToArray();
        // An empty selection is rejected with an ApiException carrying the message shown to the
        // user.
        if(ids.Length==0) throw new ApiException("Selezionare almeno una postazione.");
        if(!Dialogs.Confirm($"Distribuire {Selected.Version} a {ids.Length} postazioni? Componente: {Component.Label}. L'agente configurato eseguirà l'installazione nella finestra concordata, a programma chiuso; i client precedenti mantengono la richiesta di installazione; per i nuovi client usa Rilasci firmati.","Distribuzione aggiornamento")) return;
        await Api.PostAsync($"api/v1/updates/releases/{Selected.Id}/assign",new UpdateRolloutRequest(ids,Component.Code));await Reload();});
    [RelayCommand] Task Withdraw() => RunAsync(async () => {
        if(Selected is not {Active:true}||!Dialogs.Confirm("Ritirare il rilascio? Le installazioni già iniziate possono completarsi.","Ritiro aggiornamento")) return;
        await Api.PostAsync($"api/v1/updates/releases/{Selected.Id}/withdraw");await Reload();});
}

public sealed partial class UpdateTerminalRow(TerminalDto item):ObservableObject
{
    public TerminalDto Item{get;}=item;
    /// <summary>
    /// Observable so that checkbox changes reach the view. Reload and Assign read this flag to
    /// build the target list.
    /// </summary>
    [ObservableProperty] bool _isSelected;
}

public sealed record UpdateTargetRow(ManagedUpdateTargetDto Item)
{
    public string TerminalName=>Item.TerminalName;
    public string Component=>Item.Component=="server"?"Server e client":"Client";
    /// <summary>
    /// An unrecognised state code is shown unchanged.
    /// </summary>
    public string State=>Item.State switch{"available"=>"Assegnato","downloading"=>"Download","ready"=>"Pronto",
        "busy"=>"In attesa","installing"=>"Installazione","installed"=>"Installato",
        "failed"=>"Da verificare","withdrawn"=>"Ritirato",_=>Item.State};
    public string InstalledVersion=>Item.InstalledVersion;
    public string Detail=>Item.Detail;
    public string UpdatedAt=>Item.UpdatedAt;
}
