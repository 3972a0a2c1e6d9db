/*
 * Builds, in code, an editor that lists a table's columns as rows, each with a visibility check
 * box, Su/Giù buttons and a width box, and stores the result through TableLayout. Load fills the
 * shared _rows collection from TablePreferences.Resolve, keeping only the columns the session may
 * see. Save validates the rows and turns them back into ColumnPreference records in list order.
 * With no definition the panel offers a chooser of allowed tables and loads the first one once
 * shown. With a grid source it also fits that grid and offers closing the window.
 */
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BelviNex.Client.Infrastructure;

namespace BelviNex.Client.Views;

/// <summary>
/// Lets the operator choose, order and size the columns of a table. The layout is saved
/// for the current operator.
/// </summary>
public sealed class TableColumnsPanel : UserControl
{
    /// <summary>
    /// Set only by Load; while it is null every action returns without doing anything.
    /// </summary>
    private TableDefinition? _definition;
    /// <summary>
    /// Grid being edited; when null, the fit action only saves and no close button is added.
    /// </summary>
    private readonly DataGrid? _source;
    /// <summary>
    /// One entry per allowed column, in display order; an entry's position becomes its saved order
    /// in Save.
    /// </summary>
    private readonly ObservableCollection<TableColumnChoice> _rows = [];
    private readonly ListBox _list = new() { BorderThickness = new Thickness(0) };
    private readonly TextBlock _message = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// This form has no definition and no grid, so it shows the table chooser and no close button.
    /// </summary>
    public TableColumnsPanel() : this(null, null) { }

    public TableColumnsPanel(TableDefinition? definition, DataGrid? source)
    {
        _source = source;

        DockPanel root = new();
        Content = root;

        StackPanel header = new();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "Le tue tabelle", FontSize = 22, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock
        {
            Text = "Scegli i campi e spostali con Su / Giù. Nella tabella puoi trascinare intestazioni e bordi. Le preferenze appartengono al tuo operatore su questa postazione.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 12),
        });

        // No fixed table: the chooser lists every catalogue table the session is allowed, sorted
        // by title.
        if (definition is null)
        {
            ComboBox chooser = new()
            {
                ItemsSource = TablePreferences.Catalog.Where(t => t.Allowed(TableLayout.Session)).OrderBy(t => t.Title).ToList(),
                DisplayMemberPath = "Title",
                Margin = new Thickness(0, 0, 0, 12),
            };
            chooser.SelectionChanged += (_, _) =>
            {
                if (chooser.SelectedItem is TableDefinition selected)
                {
                    Load(selected);
                }
            };
            header.Children.Add(chooser);
            // Selecting the first entry only after loading raises SelectionChanged, and that loads
            // the table; a selection that already exists is kept when Loaded fires again.
            Loaded += (_, _) =>
            {
                if (chooser.SelectedItem is null)
                {
                    chooser.SelectedIndex = 0;
                }
            };
        }
        else
        {
            header.Children.Add(new TextBlock { Text = definition.Title, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) });
        }

        StackPanel footer = new();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        footer.Children.Add(_message);
        WrapPanel actions = new() { Margin = new Thickness(0, 12, 0, 0) };
        footer.Children.Add(actions);
        // Rows are switched to automatic width in place before Save validates them, so the list
        // shows the change even if Save stops with a message.
        actions.Children.Add(MakeButton("Adatta al contenuto", () =>
        {
            if (_definition is null)
            {
                return;
            }
            foreach (TableColumnChoice row in _rows)
            {
                row.Unit = "Auto";
                row.Width = "Automatico";
            }
            Save();
            if (_source is not null)
            {
                TableLayout.Fit(_source);
            }
        }));
        actions.Children.Add(MakeButton("Ripristina disposizione predefinita", () =>
        {
            if (_definition is null)
            {
                return;
            }
            // Saves an empty preference list with reset set; only when TableLayout reports success
            // are the rows rebuilt from what it now returns.
            if (TableLayout.Save(_definition, Array.Empty<ColumnPreference>(), reset: true))
            {
                Load(_definition);
            }
        }));
        actions.Children.Add(MakeButton("Applica", Save));
        if (source is not null)
        {
            actions.Children.Add(MakeButton("Chiudi", () => Window.GetWindow(this)?.Close()));
        }

        _list.ItemsSource = _rows;
        _list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _list.SetResourceReference(BackgroundProperty, "Elravia.Brush.Surface");
        _list.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        _list.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        // Derived from the theme's ListBoxItem style, so only the padding differs from other
        // lists.
        _list.ItemContainerStyle = new Style(typeof(ListBoxItem), (Style)FindResource(typeof(ListBoxItem)))
        {
            Setters = { new Setter(PaddingProperty, new Thickness(6, 2, 6, 2)) },
        };
        // Item template: a right-docked group holding Su, Giù and the width box, with the check
        // box filling the remaining space.
        DataTemplate template = new(typeof(TableColumnChoice));
        var panel = new FrameworkElementFactory(typeof(DockPanel));
        panel.SetValue(MarginProperty, new Thickness(0, 4, 0, 4));
        var buttons = new FrameworkElementFactory(typeof(StackPanel));
        buttons.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        buttons.SetValue(DockPanel.DockProperty, Dock.Right);
        foreach ((string label, int delta) in new[] { ("Su", -1), ("Giù", 1) })
        {
            var button = new FrameworkElementFactory(typeof(Button));
            button.SetValue(ContentProperty, label);
            // The command is shared by every row; the row reaches it as CommandParameter through
            // the empty binding below, which yields the item's TableColumnChoice, and delta -1
            // moves it up.
            button.SetValue(ButtonBase.CommandProperty, new RelayCommand<TableColumnChoice>(row => Move(row, delta)));
            button.SetBinding(ButtonBase.CommandParameterProperty, new System.Windows.Data.Binding());
            button.SetValue(MarginProperty, new Thickness(3, 0, 0, 0));
            button.SetValue(PaddingProperty, new Thickness(8, 3, 8, 3));
            buttons.AppendChild(button);
        }
        var width = new FrameworkElementFactory(typeof(TextBox));
        width.SetValue(FrameworkElement.WidthProperty, 105.0);
        width.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 2, 0));
        width.SetValue(ToolTipProperty, "Larghezza in pixel logici, oppure Automatico / Proporzionale");
        // Gives each width box a stable automation id, e.g. Key "total" becomes
        // "column-width-total".
        width.SetBinding(System.Windows.Automation.AutomationProperties.AutomationIdProperty, new System.Windows.Data.Binding("Key") { StringFormat = "column-width-{0}" });
        // Updating on every keystroke means Save reads the text as typed even while the box still
        // has focus.
        width.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding("Width") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
        buttons.AppendChild(width);
        panel.AppendChild(buttons);
        var chk = new FrameworkElementFactory(typeof(CheckBox));
        chk.SetBinding(ContentProperty, new System.Windows.Data.Binding("Label"));
        chk.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("Visible") { Mode = System.Windows.Data.BindingMode.TwoWay });
        chk.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        // Wraps the label in a TextBlock so long labels wrap instead of widening the row.
        chk.SetValue(ContentTemplateProperty, new DataTemplate { VisualTree = text });
        panel.AppendChild(chk);
        template.VisualTree = panel;
        _list.ItemTemplate = template;
        root.Children.Add(_list);
        // A fixed definition loads at once; the chooser path loads through SelectionChanged
        // instead.
        if (definition is not null)
        {
            Load(definition);
        }
    }

    private static Button MakeButton(string text, Action action)
    {
        Button button = new() { Content = text, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 5, 10, 5) };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// A target outside the list is ignored, e.g. the first row with direction -1 gives -1 and
    /// nothing moves; after a move the row is reselected and scrolled into view so repeated clicks
    /// follow it.
    /// </summary>
    private void Move(TableColumnChoice? row, int direction)
    {
        if (row is null)
        {
            return;
        }
        int index = _rows.IndexOf(row), target = index + direction;
        if (target >= 0 && target < _rows.Count)
        {
            _rows.Move(index, target);
            _list.SelectedItem = row;
            _list.ScrollIntoView(row);
        }
    }

    private void Load(TableDefinition definition)
    {
        _definition = definition;
        _rows.Clear();
        _message.Text = string.Empty;
        // Single throws if the definition has no column, or more than one column, with the
        // preference's key.
        foreach (ColumnPreference preference in TablePreferences.Resolve(definition, TableLayout.Read(definition), TableLayout.Session.Simplified))
        {
            var column = definition.Columns.Single(c => c.Key == preference.Key);
            // Columns the session may not use are left out of the editor entirely.
            if (column.Allowed(TableLayout.Session))
            {
                _rows.Add(new TableColumnChoice
                {
                    Key = preference.Key,
                    Label = column.Label,
                    Minimum = column.MinWidth,
                    Visible = preference.Visible,
                    Unit = preference.Unit,
                    Width = preference.Unit == "Auto" ? "Automatico" : preference.Unit == "Star" ? "Proporzionale" : preference.Width.ToString("0", System.Globalization.CultureInfo.CurrentCulture),
                });
            }
        }
    }

    private void Save()
    {
        if (_definition is null)
        {
            return;
        }
        // Nothing is saved unless at least one column stays visible.
        if (!_rows.Any(r => r.Visible))
        {
            _message.Text = "Mantieni visibile almeno una colonna.";
            return;
        }
        var preferences = new List<ColumnPreference>();
        foreach (TableColumnChoice row in _rows)
        {
            // The keywords are trimmed and compared ignoring case, so " automatico " counts as
            // automatic.
            string trimmed = row.Width.Trim();
            bool automatic = string.Equals(trimmed, "Automatico", StringComparison.OrdinalIgnoreCase);
            bool proportional = string.Equals(trimmed, "Proporzionale", StringComparison.OrdinalIgnoreCase);
            // Stays 1 for automatic and proportional rows, because TryParse is not reached for
            // them; that is the width stored with those units.
            double value = 1;
            // A pixel width must parse in the current culture and lie between the column minimum
            // and 2400; with minimum 40, "30" and "3000" are rejected and "120" is accepted. The
            // first bad row stops the whole save.
            if (!automatic && !proportional
                && (!double.TryParse(row.Width, out value) || !double.IsFinite(value) || value < row.Minimum || value > 2400))
            {
                _message.Text = $"{row.Label}: indica una larghezza da {row.Minimum:0} a 2400, Automatico o Proporzionale.";
                return;
            }
            // The order index is the count of preferences already added, so saved indexes run 0,
            // 1, 2 without gaps.
            if (_definition.Columns.Single(c => c.Key == row.Key).Allowed(TableLayout.Session))
            {
                preferences.Add(new ColumnPreference(row.Key, value, automatic ? "Auto" : proportional ? "Star" : "Pixel", preferences.Count, row.Visible));
            }
        }
        // The success message appears only when TableLayout.Save returns true; otherwise the
        // previous message is left unchanged.
        if (TableLayout.Save(_definition, preferences, reset: false))
            _message.Text = "Disposizione salvata per questo operatore.";
    }
}
