/*
 * Code-behind for the Vodafone Business view; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace BelviNex.Client.Views;

public partial class VodafoneBusinessView : UserControl
{
    public VodafoneBusinessView()
    {
        this.InitializeComponent();
    }
}
