/*
 * Code-behind that takes the app password from a PasswordBox and passes it to
 * SupplierCatalogViewModel.SaveMailAsync when save is clicked.
 */
using BelviNex.Client.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace BelviNex.Client.Views;

public partial class SupplierCatalogView : UserControl
{
    public SupplierCatalogView()
    {
        InitializeComponent();
    }

    private async void SaveMail_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SupplierCatalogViewModel model)
        {
            return;
        }
        var password = AppPassword.Password;
        // The box is cleared before the await, so the text leaves the control while saving still
        // runs.
        AppPassword.Clear();
        await model.SaveMailAsync(password);
    }
}
