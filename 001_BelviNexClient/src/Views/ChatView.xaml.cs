/*
 * Scrolls the message list to its end each time the bound chat model raises MessagesArrived.
 */
using BelviNex.Client.ViewModels;
using System.Windows.Controls;
using System.Windows;
namespace BelviNex.Client.Views;
public partial class ChatView : UserControl
{
    private ChatViewModel? _attached;
    public ChatView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Unsubscribing from the previous model stops it from keeping this view alive.
            if (_attached != null) _attached.MessagesArrived -= OnMessages;
            _attached = DataContext as ChatViewModel;
            if (_attached != null) _attached.MessagesArrived += OnMessages;
        };
    }
    /// <summary>
    /// Queued on the view's dispatcher, so it works even when the event comes from another thread.
    /// </summary>
    private void OnMessages(object? sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(() => MessagesScroll.ScrollToEnd()));
}
