using System.Windows.Controls;
namespace BelviNex.Client.Views;
public partial class CustomersView : UserControl { public CustomersView() => InitializeComponent(); }
