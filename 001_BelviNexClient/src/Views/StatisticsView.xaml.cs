/*
 * Code-behind for a statistics control; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelviNex.Client.Views;

public partial class StatisticsView : UserControl
{
    public StatisticsView()
    {
        InitializeComponent();
    }
}
