/*
 * Defines an observable row holding one table column's key, label, minimum, unit, visibility and
 * width text, and a dialog window that shows a TableColumnsPanel for a TableDefinition and an
 * optional source DataGrid.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelviNex.Client.Infrastructure;
using System.Windows;
using System.Windows.Controls;

namespace BelviNex.Client.Views;

public sealed class TableColumnChoice : ObservableObject
{
    private bool _visible;
    private string _width = "";

    public required string Key { get; init; }

    public required string Label { get; init; }

    public required double Minimum { get; init; }

    public string Unit { get; set; } = "Pixel";

    /// <summary>
    /// SetProperty raises the change notification only when the new value differs.
    /// </summary>
    public bool Visible
    {
        get => _visible;
        set => SetProperty(ref _visible, value);
    }

    /// <summary>
    /// Width is kept as text, starting empty, rather than as a number.
    /// </summary>
    public string Width
    {
        get => _width;
        set => SetProperty(ref _width, value);
    }
}

public sealed class TableColumnsWindow : Window
{
    public TableColumnsWindow(TableDefinition definition, DataGrid? source = null)
    {
        Title = "Colonne · " + definition.Title;
        Width = 660;
        Height = 650;
        MinWidth = 460;
        MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The style is looked up by resource key dynamically, so it follows resource changes at
        // runtime.
        SetResourceReference(StyleProperty, "Elravia.Window");
        Content = new TableColumnsPanel(definition, source) { Margin = new Thickness(20) };
    }
}
