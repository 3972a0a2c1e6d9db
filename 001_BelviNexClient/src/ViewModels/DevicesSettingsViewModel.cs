/*
 * Backs a settings screen for a shop's fiscal printer and POS terminal, with form fields held as
 * observable properties and numeric entries kept as text. LoadAsync fills those fields from the
 * fiscal settings, POS settings and POS payments endpoints for the selected site, and for admins
 * also fetches the connector key and status. Selecting a site starts that load, and each response
 * is dropped if the user has since switched to another site. The save commands parse the text
 * fields with Int before sending anything, and the remaining commands probe, discover, reconcile
 * or abandon through the same RunAsync wrapper.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;

namespace BelviNex.Client.ViewModels;

/// <summary>
/// Stampante fiscale Form 200 e POS.
/// Le due configurazioni dipendono dal negozio, quindi si aggiornano al cambio di sede.
/// </summary>
public sealed partial class DevicesSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Sets both choices to the first entry of their lists, so the fields declared with null! hold
    /// a value before any load.
    /// </summary>
    public DevicesSettingsViewModel(AppServices app) : base(app)
    {
        FiscalMode = FiscalModes[0];
        PosLrcMode = LrcModes[0];
    }

    /// <summary>
    /// LoadAsync picks the entry whose Code equals the Mode returned by the fiscal settings
    /// endpoint.
    /// </summary>
    public IReadOnlyList<Choice> FiscalModes { get; } =
    [
        new("tcp", "TCP diretto verso la Form 200 (porta ECR)"),
        new("ela_file", "ELA Execute a file (cartelle EE_IN/EE_OUT)"),
    ];

    /// <summary>
    /// LoadAsync and ProbePos match the server's LRC mode by Code. An unknown code falls back to
    /// the first entry on load and keeps the current choice on probe.
    /// </summary>
    public IReadOnlyList<Choice> LrcModes { get; } = [new("stx", "stx"), new("std", "std"), new("noext", "noext"), new("stx_noext", "stx_noext")];

    public ObservableCollection<SiteDto> Sites { get; } = [];

    /// <summary>
    /// Setting a non-null site starts LoadAsync through OnSiteChanged.
    /// </summary>
    [ObservableProperty]
    private SiteDto? _site;

    [ObservableProperty]
    private bool _fiscalEnabled;

    [ObservableProperty]
    private Choice _fiscalMode = null!;

    [ObservableProperty]
    private string _ecrIp = "";

    /// <summary>
    /// Numeric fields are stored as text so the form can hold any input; Int parses them only when
    /// saving or discovering.
    /// </summary>
    [ObservableProperty]
    private string _ecrPort = "9100";

    [ObservableProperty]
    private string _elaBasePath = "C:\\SwInstallato\\Olivetti\\ElaExecute";

    [ObservableProperty]
    private string _elaInstance = "1";

    [ObservableProperty]
    private string _cashPaymentCode = "1";

    [ObservableProperty]
    private string _cardPaymentCode = "4";

    [ObservableProperty]
    private string _iva22Department = "1";

    [ObservableProperty]
    private string _ivaNsDepartment = "4";

    [ObservableProperty]
    private string _fiscalTimeout = "15000";

    [ObservableProperty]
    private FiscalPrinterStatusDto? _fiscalStatus;

    public ObservableCollection<FiscalDiscoveredDeviceDto> Discovered { get; } = [];

    [ObservableProperty]
    private bool _posEnabled;

    [ObservableProperty]
    private string _posHost = "192.168.1.247";

    [ObservableProperty]
    private string _posPort = "2000";

    [ObservableProperty]
    private string _posTerminalId = "00000000";

    [ObservableProperty]
    private string _posCashRegisterId = "00000000";

    [ObservableProperty]
    private Choice _posLrcMode = null!;

    [ObservableProperty]
    private bool _posVerified;

    [ObservableProperty]
    private PosPaymentDto? _selectedPosPayment;

    [ObservableProperty]
    private string _posResolveOutcome = "declined";

    [ObservableProperty]
    private string _posResolveEvidence = "";

    [ObservableProperty]
    private ConnectorKeyDto? _connectorKey;

    [ObservableProperty]
    private string _connectorSeen = "";

    public ObservableCollection<PosPaymentDto> PosPayments { get; } = [];

    public bool CanConfigure => Can(Permission.TerminalsManage);

    public bool IsAdmin => Session.IsAdmin;

    /// <summary>
    /// Falls back to the session's SiteCode while no site is selected, and every site-scoped
    /// request URL uses this value.
    /// </summary>
    public string SiteCodeSelected => Site?.Code ?? SiteCode;

    public string FiscalStatusText => FiscalStatus?.Message ?? "Stato non ancora letto.";

    /// <summary>
    /// Patterns are tried in order, so reachable with protocol OK wins even when Enabled is false.
    /// A null status and a disabled one share a value, and anything else, e.g. enabled but
    /// unreachable, gets the last.
    /// </summary>
    public string FiscalStatusBrush => FiscalStatus switch
    {
        { Reachable: true, ProtocolOk: true } => "#FF46C275",
        null => "#FFA7A9AE",
        { Enabled: false } => "#FFA7A9AE",
        _ => "#FFE5533D",
    };

    /// <summary>
    /// Only admins qualify, and only for a payment that is uncertain or pending and not yet tied to
    /// a sale.
    /// </summary>
    public bool CanResolvePos => IsAdmin
        && SelectedPosPayment is { Status: "uncertain" or "pending", SaleId: null };

    public string PosVerifiedText => PosVerified ? "Protocollo 17 verificato su questo terminale." : "Non ancora verificato: esegui il test prima di abilitare.";

    /// <summary>
    /// The task is discarded so the setter returns at once; overlapping loads are sorted out by the
    /// site checks inside LoadAsync.
    /// </summary>
    partial void OnSiteChanged(SiteDto? value)
    {
        if (value is not null)
        {
            _ = LoadAsync();
        }
    }

    /// <summary>
    /// Computed properties have no backing field, so the generated setter cannot notify for them
    /// and these raises are needed to refresh the bound text and colour.
    /// </summary>
    partial void OnFiscalStatusChanged(FiscalPrinterStatusDto? value)
    {
        OnPropertyChanged(nameof(FiscalStatusText));
        OnPropertyChanged(nameof(FiscalStatusBrush));
    }

    partial void OnPosVerifiedChanged(bool value)
    {
        OnPropertyChanged(nameof(PosVerifiedText));
    }

    partial void OnSelectedPosPaymentChanged(PosPaymentDto? value)
    {
        OnPropertyChanged(nameof(CanResolvePos));
    }

    /// <summary>
    /// The first call only fills Sites and selects one, and that Site assignment triggers the load.
    /// Later calls load explicitly, because re-assigning an unchanged Site would not raise its
    /// change handler.
    /// </summary>
    public async Task InitializeAsync()
    {
        OnPropertyChanged(nameof(CanConfigure));
        OnPropertyChanged(nameof(IsAdmin));
        if (Sites.Count == 0)
        {
            Replace(Sites, Session.Sites);
            // Prefers the session's current site, otherwise the first. With no sites, Site stays
            // null and nothing loads.
            Site = Sites.FirstOrDefault(s => s.Code == SiteCode) ?? Sites.FirstOrDefault();
        }
        else
        {
            await LoadAsync();
        }
    }

    private async Task LoadAsync()
    {
        // Without TerminalsManage the fields keep their defaults.
        if (!CanConfigure)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // Captures the site before the first await. If the user switches from A to B while A's
            // fiscal request is in flight, A's response finds "A" != "B" and returns without
            // touching fields, and B's own load fills them.
            var site = SiteCodeSelected;
            var fiscal = await Api.GetAsync<FiscalSettingsDto>($"api/v1/fiscal/settings?siteCode={site}");
            if (site != SiteCodeSelected)
            {
                return;
            }
            FiscalEnabled = fiscal.Enabled;
            FiscalMode = FiscalModes.First(m => m.Code == fiscal.Mode);
            EcrIp = fiscal.EcrIp ?? "";
            EcrPort = fiscal.EcrPort.ToString();
            ElaBasePath = fiscal.BasePath;
            ElaInstance = fiscal.InstanceNo.ToString();
            CashPaymentCode = fiscal.CashPaymentCode.ToString();
            CardPaymentCode = fiscal.CardPaymentCode.ToString();
            Iva22Department = fiscal.Iva22Department.ToString();
            IvaNsDepartment = fiscal.IvaNsDepartment.ToString();
            FiscalTimeout = fiscal.TimeoutMs.ToString();

            var pos = await Api.GetAsync<PosSettingsDto>($"api/v1/pos/settings?siteCode={site}");
            if (site != SiteCodeSelected)
            {
                return;
            }
            PosEnabled = pos.Enabled;
            PosHost = pos.Host;
            PosPort = pos.Port.ToString();
            PosTerminalId = pos.TerminalId;
            PosCashRegisterId = pos.CashRegisterId;
            PosLrcMode = LrcModes.FirstOrDefault(m => m.Code == pos.LrcMode) ?? LrcModes[0];
            PosVerified = pos.Verified;

            var page = await Api.GetAsync<PosPaymentsDto>($"api/v1/pos/payments?siteCode={site}");
            if (site != SiteCodeSelected)
            {
                return;
            }
            Replace(PosPayments, page.Payments);

            // These requests carry no site code and run after the last site check.
            if (IsAdmin)
            {
                ConnectorKey = await Api.GetAsync<ConnectorKeyDto>("api/v1/carriers/connector-key");
                var status = await Api.GetAsync<ConnectorSeenDto>("api/v1/carriers/connector-status");
                ConnectorSeen = status.LastSeenAt is null
                    ? "Nessuna estensione ha ancora contattato il server."
                    : $"Ultimo contatto di un'estensione: {status.LastSeenAt} (versione {status.Version}).";
            }
        }, null, true);
    }

    /// <summary>
    /// Trims before parsing and names the field on failure, e.g. " 9100 " gives 9100 while "91a0"
    /// throws "Porta: numero non valido.".
    /// </summary>
    private static int Int(string text, string field) =>
        int.TryParse(text.Trim(), out var parsed) ? parsed : throw new ValidationException(field + ": numero non valido.");

    [RelayCommand]
    private async Task SaveFiscal()
    {
        if (!CanConfigure)
        {
            return;
        }

        // Every field is parsed before any request. The first invalid one, in argument order,
        // produces a warning and nothing is sent.
        FiscalSettingsRequest request;
        try
        {
            request = new FiscalSettingsRequest(
                FiscalEnabled,
                FiscalMode.Code,
                Clean(EcrIp),
                Int(EcrPort, "Porta"),
                Clean(ElaBasePath),
                Int(ElaInstance, "Istanza ELA"),
                Int(CashPaymentCode, "Codice pagamento contanti"),
                Int(CardPaymentCode, "Codice pagamento carta"),
                Int(Iva22Department, "Reparto IVA 22"),
                Int(IvaNsDepartment, "Reparto non soggetto"),
                Int(FiscalTimeout, "Timeout"));
        }
        catch (ValidationException ex)
        {
            Notifier.Warning(ex.Message);
            return;
        }

        await RunAsync(async () =>
        {
            var saved = await Api.PutAsync<FiscalSettingsDto>($"api/v1/fiscal/settings?siteCode={SiteCodeSelected}", request);
            // Only Enabled is copied back from the saved settings; the other fields keep what was
            // typed.
            FiscalEnabled = saved.Enabled;
        }, "Impostazioni della cassa fiscale salvate.");
    }

    [RelayCommand]
    private async Task CheckFiscalStatus()
    {
        await RunAsync(async () =>
        {
            FiscalStatus = await Api.GetAsync<FiscalPrinterStatusDto>($"api/v1/fiscal/status?siteCode={SiteCodeSelected}");
        }, null, true);

        // The notice reads whatever FiscalStatus holds once RunAsync returns: success when
        // ProtocolOk, warning otherwise.
        if (FiscalStatus is not null)
        {
            Action<string> notify = FiscalStatus.ProtocolOk ? Notifier.Success : Notifier.Warning;
            notify(FiscalStatus.Message);
        }
    }

    /// <summary>
    /// Shape of the discovery response: the devices found and the port that was scanned.
    /// </summary>
    private sealed record DiscoverResult(List<FiscalDiscoveredDeviceDto> Devices, int Port);

    [RelayCommand]
    private async Task DiscoverFiscal()
    {
        if (!IsAdmin)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // Sends the port currently typed in the form, while the message reports the port
            // echoed in the response.
            var result = await Api.PostAsync<DiscoverResult>("api/v1/fiscal/discover", new { Port = Int(EcrPort, "Porta") });
            Replace(Discovered, result.Devices);
            Notifier.Info(result.Devices.Count == 0
                ? $"Nessun dispositivo accetta connessioni sulla porta {result.Port} nelle sottoreti dell'HP."
                : $"Trovati {result.Devices.Count} dispositivi sulla porta {result.Port}: seleziona quello della cassa.");
        });
    }

    [RelayCommand]
    private void UseDiscovered(FiscalDiscoveredDeviceDto? device)
    {
        if (device is not null)
        {
            // Only copies the address into the form; nothing is stored until SaveFiscal runs.
            EcrIp = device.Ip;
            EcrPort = device.Port.ToString();
        }
    }

    [RelayCommand]
    private async Task CancelOpenDocument()
    {
        if (!IsAdmin)
        {
            return;
        }

        // Declining the confirmation returns before any request is made.
        if (!Dialogs.Confirm("Annullare il documento rimasto aperto sulla Form 200?\n\nUsalo solo se la cassa mostra un documento fiscale o non fiscale aperto che nessuna postazione sta completando.", "Cassa fiscale"))
        {
            return;
        }

        await RunAsync(async () =>
        {
            var result = await Api.PostAsync<FiscalCommandResultDto>(
                "api/v1/fiscal/cancel-open",
                new FiscalDailyCloseRequest(SiteCodeSelected, null));
            Notifier.Success($"{result.Message} Stato prima: {result.Before ?? "—"}, dopo: {result.After ?? "—"}");
        });
    }

    [RelayCommand]
    private async Task SavePos()
    {
        if (!CanConfigure)
        {
            return;
        }

        PosSettingsRequest request;
        try
        {
            // Host and both ids are only trimmed; the port is the only field parsed.
            request = new PosSettingsRequest(
                PosEnabled,
                PosHost.Trim(),
                Int(PosPort, "Porta"),
                PosTerminalId.Trim(),
                PosCashRegisterId.Trim(),
                PosLrcMode.Code);
        }
        catch (ValidationException ex)
        {
            Notifier.Warning(ex.Message);
            return;
        }

        await RunAsync(async () =>
        {
            var saved = await Api.PutAsync<PosSettingsDto>($"api/v1/pos/settings?siteCode={SiteCodeSelected}", request);
            PosEnabled = saved.Enabled;
            // Verified is taken from the server response rather than the form, so PosVerifiedText
            // follows what the server returned.
            PosVerified = saved.Verified;
            PosTerminalId = saved.TerminalId;
        }, "Impostazioni POS salvate.");
    }

    [RelayCommand]
    private async Task ProbePos()
    {
        if (!CanConfigure)
        {
            return;
        }

        await RunAsync(async () =>
        {
            var result = await Api.PostAsync<PosProbeResultDto>(
                $"api/v1/pos/probe?siteCode={SiteCodeSelected}",
                new { });
            // Overwrites the terminal id and LRC mode in the form and marks it verified, which
            // also refreshes PosVerifiedText.
            PosTerminalId = result.TerminalId;
            PosLrcMode = LrcModes.FirstOrDefault(m => m.Code == result.LrcMode) ?? PosLrcMode;
            PosVerified = true;
            Notifier.Success($"{result.Message} Terminale {result.TerminalId}, stato {result.TerminalStatus}, software «{result.Software}».");
        });
    }

    [RelayCommand]
    private async Task ReloadPosPayments()
    {
        await RunAsync(async () =>
        {
            var page = await Api.GetAsync<PosPaymentsDto>($"api/v1/pos/payments?siteCode={SiteCodeSelected}");
            Replace(PosPayments, page.Payments);
        }, null, true);
    }

    [RelayCommand]
    private async Task ResolvePos()
    {
        // CanResolvePos is rechecked because the command can be invoked while the selection no
        // longer qualifies.
        if (SelectedPosPayment is null || !CanResolvePos)
        {
            return;
        }

        // The length is measured after trimming, e.g. "  ricevuta  " counts 8 characters and is
        // rejected.
        if (PosResolveEvidence.Trim().Length < 10)
        {
            Notifier.Warning("Indica come hai verificato l'esito (ricevuta del POS, giornale del terminale o assistenza): almeno 10 caratteri.");
            return;
        }

        // Shows the first eight characters of the id and the amount, with 0 when AmountCents is
        // null. Any outcome other than "approved" is shown as not approved.
        if (!Dialogs.Confirm(
                $"Confermi che il pagamento {SelectedPosPayment.Id[..8]}… ({Money.Format(SelectedPosPayment.AmountCents ?? 0)}) risulta «{(PosResolveOutcome == "approved" ? "APPROVATO" : "NON APPROVATO")}» sul terminale?",
                "Riconciliazione POS"))
        {
            return;
        }

        await RunAsync(async () =>
        {
            await Api.PostAsync($"api/v1/pos/payments/{SelectedPosPayment.Id}/resolve",
                new PosResolveRequest(PosResolveOutcome, PosResolveEvidence.Trim(), true, null));
            // Evidence is cleared only after the POST returns, then the list is reloaded so the
            // resolved payment shows its new status.
            PosResolveEvidence = "";
            await ReloadPosPayments();
        }, "Esito POS riconciliato.");
    }

    [RelayCommand]
    private async Task AbandonPos()
    {
        if (SelectedPosPayment is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // Closes the attempt identified by the selected payment's id for the current site,
            // then reloads the list.
            await Api.PostAsync($"api/v1/pos/abandon?siteCode={SiteCodeSelected}", new PosAbandonRequest(SelectedPosPayment.Id));
            await ReloadPosPayments();
        }, "Tentativo chiuso: nessun pagamento inviato.");
    }

    [RelayCommand]
    private void CopyConnectorKey()
    {
        if (ConnectorKey is null)
        {
            return;
        }

        // Clipboard.SetText can throw when the clipboard is held elsewhere, so the failure becomes
        // a warning instead of an exception.
        try
        {
            System.Windows.Clipboard.SetText(ConnectorKey.Key);
            Notifier.Success("Chiave connettore copiata negli appunti.");
        }
        catch (Exception ex)
        {
            Notifier.Warning("Appunti non disponibili: " + ex.Message);
        }
    }

    /// <summary>
    /// LastSeenAt is kept as a string and shown exactly as received.
    /// </summary>
    private sealed record ConnectorSeenDto(string? Version, string? LastSeenAt);

    /// <summary>
    /// Wrapper for the payments endpoint response, used by LoadAsync and ReloadPosPayments.
    /// </summary>
    private sealed record PosPaymentsDto(List<PosPaymentDto> Payments);
}
