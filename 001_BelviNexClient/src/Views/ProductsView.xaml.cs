/*
 * Code-behind that only loads the XAML-defined layout, with no logic.
 */
using System.Windows.Controls;

namespace BelviNex.Client.Views;

public partial class ProductsView : UserControl
{
    public ProductsView() => InitializeComponent();
}
