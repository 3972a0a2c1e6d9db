/*
 * Wraps one treasury import row as a list choice: "nuova" rows start selected, and only "nuova" or
 * "da_verificare" rows can be selected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelviNex.Core.Contracts;

namespace BelviNex.Client.ViewModels;

public sealed partial class ImportRowChoice : ObservableObject
{
    [ObservableProperty] private bool _selected;

    public ImportRowChoice(TreasuryImportRow row)
    {
        Row = row;
        _selected = row.Status == "nuova";
    }

    public TreasuryImportRow Row { get; }

    public bool CanSelect => Row.Status is "nuova" or "da_verificare";
}
