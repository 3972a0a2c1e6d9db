/*
 * Code-behind that only loads the follow-ups view defined in XAML.
 */
using System.Windows.Controls;

namespace BelviNex.Client.Views;

public partial class TelecomFollowUpsView : UserControl
{
    public TelecomFollowUpsView()
    {
        InitializeComponent();
    }
}
