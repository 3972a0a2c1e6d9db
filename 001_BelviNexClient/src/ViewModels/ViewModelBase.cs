using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using BelviNex.Client.Infrastructure;

namespace BelviNex.Client.ViewModels;

using Permission = BelviNex.Core.Security.Permission;

/// <summary>
/// Base di ogni view-model: stato occupato/errore, helper per le operazioni asincrone verso il
/// server con notifiche e gestione offline uniformi.
/// </summary>
public abstract partial class ViewModelBase : ObservableObject
{
    protected ViewModelBase(AppServices app) => App = app;

    protected AppServices App { get; }
    protected ApiClient Api => App.Api;
    protected SessionService Session => App.Session;
    protected Notifier Notifier => App.Notifier;

    /// <summary>Permesso effettivo di questo client sulla sede corrente.</summary>
    public bool Can(Permission permission) => Session.Can(permission);

    /// <summary>Codice della sede corrente.</summary>
    public string SiteCode => Session.SiteCode;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _error;

    /// <summary>Runs tracked with <c>track</c> still pending; IsBusy is cleared only when the last one ends.</summary>
    private int _tracked;

    /// <summary>Esegue un'operazione verso il server gestendo busy/errore/notifica/offline in modo uniforme.</summary>
    /// <param name="success">Same as <paramref name="successMessage"/>.</param>
    /// <param name="quiet">Same as <paramref name="silent"/>: no error notice.</param>
    /// <param name="notify">False: no error notice, the error stays in <see cref="Error"/>.</param>
    /// <param name="showError">False: no error notice.</param>
    /// <param name="blocking">False: IsBusy is not set, the page stays usable.</param>
    /// <param name="showBusy">False: IsBusy is not set.</param>
    /// <param name="track">Overlapping tracked runs keep IsBusy set until the last one ends.</param>
    protected async Task<bool> RunAsync(Func<Task> action, string? successMessage = null, bool silent = false,
        string? success = null, bool quiet = false, bool notify = true, bool showError = true,
        bool blocking = true, bool showBusy = true, bool track = false)
    {
        successMessage ??= success;
        silent |= quiet || !notify || !showError;
        var busy = blocking && showBusy;
        if (track) Interlocked.Increment(ref _tracked);
        if (busy) IsBusy = true;
        Error = null;
        try
        {
            await action();
            if (successMessage != null) Notifier.Success(successMessage);
            return true;
        }
        catch (ApiException ex)
        {
            // When the server returns more than one error, all of them are shown, one per line;
            // with zero or one error, the exception message is used instead.
            Error = ex.Errors.Count > 1 ? string.Join(Environment.NewLine, ex.Errors) : ex.Message;
            // Only network failures mark the session offline, and that happens even when silent is
            // set. Other server errors leave the session state as it is.
            if (ex.IsNetwork) Session.MarkOffline(ex.Message);
            if (!silent) Notifier.Error(Error);
            return false;
        }
        catch (OperationCanceledException)
        {
            // A cancellation returns false with no notice and no error text, so Error stays null
            // after a cancelled operation.
            return false;
        }
        catch (Exception ex)
        {
            Error = "Errore imprevisto: " + ex.Message;
            Notifier.Error(Error);
            // The report task is not awaited, so the method returns false without waiting for the
            // report to finish.
            App.Diagnostics.ReportAsync("error", GetType().Name, ex.GetType().Name, ex.Message, ex.StackTrace);
            return false;
        }
        finally
        {
            // This runs on every path, including cancellation, so IsBusy is always cleared (for
            // tracked runs, by the last one still pending).
            var last = !track || Interlocked.Decrement(ref _tracked) == 0;
            if (busy && last) IsBusy = false;
        }
    }

    protected static string NewIdempotencyKey() => Guid.NewGuid().ToString("N");

    /// <summary>Root view-model, risolto dal container dell'applicazione.</summary>
    protected static ShellViewModel? Shell => (ShellViewModel?)BelviNex.Client.App.Services.GetService(typeof(ShellViewModel));

    /// <summary>
    /// Sostituisce il contenuto di una collezione bindata alla UI
    /// (vedi <see cref="CollectionRefresh.Replace{T}"/>).
    /// </summary>
    protected static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
        => CollectionRefresh.Replace(target, items);

    /// <summary>
    /// Blank or whitespace-only input becomes null, and any other text is trimmed.
    /// </summary>
    protected static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>Voce di un selettore: codice del dizionario + etichetta leggibile.</summary>
public sealed record Choice(string Code, string Label)
{
    /// <summary>
    /// Selectors display the Label, while the Code is the value that is kept.
    /// </summary>
    public override string ToString() => Label;

    public static Choice Of(string code) => new(code, Converters.Labels.Generic(code));

    public static IReadOnlyList<Choice> From(IEnumerable<string> codes) => codes.Select(Of).ToList();
}
