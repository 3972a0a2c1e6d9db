using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using BelviNex.Client.Infrastructure;

namespace BelviNex.Client.ViewModels;

using Permission = BelviNex.Core.Security.Permission;

/// <summary>
/// Base di ogni view-model: stato occupato/errore, helper per le operazioni asincrone verso il
/// server con notifiche e gestione offline uniformi.
/// </summary>
public abstract class ViewModelBase : ObservableObject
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

    /// <summary>Esegue un'operazione verso il server gestendo busy/errore/notifica/offline in modo uniforme.</summary>
    protected async Task<bool> RunAsync(Func<Task> action, string? successMessage = null, bool silent = false)
    {
        IsBusy = true;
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
            // This runs on every path, including cancellation, so IsBusy is always cleared.
            IsBusy = false;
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
