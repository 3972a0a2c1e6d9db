/*
 * Code-behind that copies the PasswordBox text into UpdatesViewModel.FeedToken on each change,
 * since PasswordBox.Password cannot be data-bound.
 */
using BelviNex.Client.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace BelviNex.Client.Views;

public partial class SignedUpdatesView : UserControl
{
    public SignedUpdatesView()
    {
        InitializeComponent();
    }

    private void OnFeedTokenChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is UpdatesViewModel model && sender is PasswordBox box)
        {
            model.FeedToken = box.Password;
        }
    }
}
