/*
 * Input dialog that shows exactly one of three inputs, chosen by the constructor flags, and
 * focuses that input once loaded. OK sets DialogResult, and Value returns the entered text.
 */
using System.Windows;

namespace BelviNex.Client.Views;

/// <summary>Small input popup (single/multi-line text, or a password).</summary>
public partial class PromptWindow : Window
{
    private readonly bool _multiline;
    private readonly bool _password;

    public PromptWindow(string title, string message, string initial, bool multiline, bool password)
    {
        InitializeComponent();
        Title = title;
        _multiline = multiline;
        _password = password;
        MessageText.Text = message;

        // Password takes precedence over multiline when both flags are true, and the password box
        // gets no initial text. The text boxes select their initial text so that typing replaces
        // it.
        if (password)
        {
            PasswordInput.Visibility = Visibility.Visible;
            Loaded += (_, _) => PasswordInput.Focus();
        }
        else if (multiline)
        {
            MultiInput.Visibility = Visibility.Visible;
            MultiInput.Text = initial ?? "";
            Loaded += (_, _) => { MultiInput.Focus(); MultiInput.SelectAll(); };
        }
        else
        {
            Input.Visibility = Visibility.Visible;
            Input.Text = initial ?? "";
            Loaded += (_, _) => { Input.Focus(); Input.SelectAll(); };
        }
    }

    /// <summary>
    /// Reads from the same input the constructor made visible, using the same
    /// password-then-multiline precedence.
    /// </summary>
    public string Value => _password ? PasswordInput.Password : (_multiline ? MultiInput.Text : Input.Text);

    /// <summary>
    /// Setting DialogResult to true closes a window opened with ShowDialog and makes that call
    /// return true.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
