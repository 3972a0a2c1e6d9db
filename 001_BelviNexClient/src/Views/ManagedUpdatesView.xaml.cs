/*
 * Code-behind that only loads the XAML-defined layout, with no logic.
 */
using System.Windows.Controls;

namespace BelviNex.Client.Views;

/// <summary>Managed updates panel.</summary>
public partial class ManagedUpdatesView : UserControl
{
    public ManagedUpdatesView() => InitializeComponent();
}
