/*
 * Code-behind for the sign-in form. On load it focuses the username box if that box is empty,
 * otherwise the PIN box. Enter keys and the change-PIN click are forwarded to view-model commands.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelviNex.Client.ViewModels;

namespace BelviNex.Client.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Focus the first empty field so sign-in is type-and-Enter
            if (string.IsNullOrEmpty(UsernameBox.Text)) UsernameBox.Focus();
            else PinBox.Focus();
        };
    }

    private LoginViewModel? ViewModel => DataContext as LoginViewModel;

    private void PinBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && ViewModel is { } vm)
        {
            // The PasswordBox control itself is the command parameter, so the view model reads the
            // PIN from it. Marking the key handled stops Enter going further.
            vm.LoginCommand.Execute(PinBox);
            e.Handled = true;
        }
    }

    private void ConfirmPinBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) ChangePin_Click(sender, e);
    }

    private void ChangePin_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        // Both boxes are passed as an object array in new-then-confirm order. Nothing runs when
        // the DataContext is not a LoginViewModel.
        vm.ChangePinCommand.Execute(new object[] { NewPinBox, ConfirmPinBox });
    }
}
