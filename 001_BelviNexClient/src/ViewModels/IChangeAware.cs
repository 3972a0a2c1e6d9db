namespace BelviNex.Client.ViewModels;

using BelviNex.Core.Contracts;

/// <summary>Implementata dalle pagine ViewModel che vogliono sapere quando il bridge riceve un <see cref="ChangeEventDto"/>.</summary>
public interface IChangeAware
{
    /// <summary>
    /// Called for each change the bridge receives, whether or not it concerns this page; filtering
    /// is up to the implementation.
    /// </summary>
    void OnChange(ChangeEventDto change);
}
