/*
 * Code-behind that only loads the treasury view defined in XAML.
 */
using System.Windows.Controls;

namespace BelviNex.Client.Views;

public partial class TreasuryView : UserControl
{
    public TreasuryView()
    {
        InitializeComponent();
    }
}
