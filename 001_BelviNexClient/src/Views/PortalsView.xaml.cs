/*
 * Code-behind that only loads the XAML-defined layout, with no logic.
 */
using System.Windows.Controls;

namespace BelviNex.Client.Views;

/// <summary>Market-portal adapters tab.</summary>
public partial class PortalsView : UserControl
{
    public PortalsView() => InitializeComponent();
}
