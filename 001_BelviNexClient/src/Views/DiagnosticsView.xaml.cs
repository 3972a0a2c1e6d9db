/*
 * Code-behind that only loads the XAML-defined layout, with no logic.
 */
using System.Windows.Controls;

namespace BelviNex.Client.Views;

/// <summary>Troubleshooting panel.</summary>
public partial class DiagnosticsView : UserControl
{
    public DiagnosticsView() => InitializeComponent();
}
