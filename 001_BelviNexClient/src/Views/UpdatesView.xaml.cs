/*
 * Code-behind for the updates view; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace BelviNex.Client.Views;

public partial class UpdatesView : UserControl
{
    public UpdatesView()
    {
        this.InitializeComponent();
    }
}
