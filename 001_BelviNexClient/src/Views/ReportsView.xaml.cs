/*
 * Code-behind for a reports control; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelviNex.Client.Views;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
    }
}
