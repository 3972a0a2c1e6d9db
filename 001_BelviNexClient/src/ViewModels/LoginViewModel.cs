/*
 * Drives the login screen. PrepareAsync fills the active sites and preselects one. Login validates
 * input and signs in through Session; if the server demands a new PIN, it switches to PIN-change
 * mode and keeps the provisional PIN. ChangePin posts the new PIN and then raises LoggedIn.
 * RequestPairing raises PairingRequested only after the user confirms.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;

namespace BelviNex.Client.ViewModels;

public sealed partial class LoginViewModel : ViewModelBase
{
    [ObservableProperty] private string username = "";
    [ObservableProperty] private string? message;
    public ObservableCollection<SiteDto> Sites { get; } = [];
    [ObservableProperty] private SiteDto? selectedSite;

    [ObservableProperty] private bool changingPin;
    [ObservableProperty] private string? pinHint;

    public event EventHandler? LoggedIn;
    public event EventHandler? PairingRequested;

    public LoginViewModel(AppServices app) : base(app)
    {
        Username = app.Settings.User.LastUsername ?? "";
    }

    public string TerminalName => App.Settings.Machine.TerminalName;
    public string ServerUrl => App.Settings.Machine.ServerUrl;

    public async Task PrepareAsync()
    {
        try
        {
            var sites = await Api.GetAsync<List<SiteDto>>("api/v1/sites");
            Replace(Sites, sites.Where(s => s.Active));
            // The preselection order is the configured site code, then the primary site, then the
            // first site; it is null when no active site is returned.
            SelectedSite = Sites.FirstOrDefault(s => s.Code == App.Settings.Machine.SiteCode)
                           ?? Sites.FirstOrDefault(s => s.IsPrimary)
                           ?? Sites.FirstOrDefault();
        }
        catch (ApiException ex)
        {
            // Only API failures are caught here, and their message is shown on the login screen.
            Message = ex.Message;
        }
    }

    [RelayCommand]
    private async Task Login(PasswordBox? pinBox)
    {
        // The PasswordBox itself is the command parameter because its Password is not bindable; a
        // null box yields an empty PIN that fails the length check.
        var pin = pinBox?.Password ?? "";
        if (string.IsNullOrWhiteSpace(Username))
        {
            Error = "Inserisci il nome utente.";
            return;
        }
        // Only length is checked here, so "12a4" still reaches the server.
        if (pin.Length < 4)
        {
            Error = "Inserisci il PIN (almeno 4 cifre).";
            return;
        }

        var ok = await RunAsync(async () =>
        {
            var result = await Session.LoginAsync(Username, pin, SelectedSite?.Code);
            if (result.MustChangePin)
            {
                ChangingPin = true;
                PinHint = "Primo accesso: scegli un nuovo PIN personale (4-8 cifre). Il PIN provvisorio non sarà più valido.";
                // The provisional PIN is kept for the change-PIN request and to reject reusing it
                // as the new PIN.
                CurrentPin = pin;
                return;
            }

            LoggedIn?.Invoke(this, EventArgs.Empty);
        }, null, true);

        if (ok)
        {
            // The box is cleared on any successful run, including the must-change path, so the
            // PIN-change form starts empty.
            pinBox?.Clear();
        }

        if (!ok && Error is not null)
        {
            // After a failure that set Error, an older Message is cleared so the two are not shown
            // together.
            Message = null;
        }
    }

    private string? CurrentPin { get; set; }

    [RelayCommand]
    private async Task ChangePin(object? boxes)
    {
        // The parameter must be an array of exactly two PasswordBoxes, new PIN then confirmation;
        // anything else is ignored silently.
        if (boxes is not object[] { Length: 2 } pair
            || pair[0] is not PasswordBox first
            || pair[1] is not PasswordBox second)
        {
            return;
        }

        var newPin = first.Password;
        // "123" and "123456789" fail on length, and "12a4" fails the ASCII-digit test.
        if (newPin.Length is < 4 or > 8 || !newPin.All(char.IsAsciiDigit))
        {
            Error = "Il nuovo PIN deve avere da 4 a 8 cifre.";
            return;
        }
        if (newPin != second.Password)
        {
            Error = "I due PIN non coincidono.";
            return;
        }
        if (newPin == CurrentPin)
        {
            Error = "Il nuovo PIN deve essere diverso da quello provvisorio.";
            return;
        }

        var ok = await RunAsync(async () =>
        {
            // A null CurrentPin is sent as an empty string.
            await Api.PostAsync("api/v1/auth/change-pin", new ChangePinRequest(CurrentPin ?? "", newPin));
            Session.MustChangePin = false;
        }, "PIN aggiornato.", false);
        if (!ok)
        {
            // On failure both boxes keep their text and the screen stays in PIN-change mode.
            return;
        }

        first.Clear();
        second.Clear();
        CurrentPin = null;
        ChangingPin = false;
        LoggedIn?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void RequestPairing()
    {
        if (Dialogs.Confirm("Vuoi ripetere l'abbinamento di questa postazione con il server? Servirà una nuova approvazione dell'amministratore.", "Abbinamento"))
        {
            PairingRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
