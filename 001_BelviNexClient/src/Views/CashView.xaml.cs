using System.Windows.Controls;
namespace BelviNex.Client.Views;
public partial class CashView : UserControl { public CashView() => InitializeComponent(); }
