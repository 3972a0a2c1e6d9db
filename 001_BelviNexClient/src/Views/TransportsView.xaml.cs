/*
 * Code-behind that only loads the transports view defined in XAML.
 */
using System.Windows.Controls;

namespace BelviNex.Client.Views;

public partial class TransportsView : UserControl
{
    public TransportsView()
    {
        InitializeComponent();
    }
}
