/*
 * Code-behind for a startup control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BelviNex.Client.Views;

public partial class StartupView : UserControl
{
    public StartupView()
    {
        InitializeComponent();
    }
}
