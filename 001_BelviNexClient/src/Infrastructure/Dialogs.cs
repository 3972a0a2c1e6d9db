/*
 * Routes the client's dialogs through a replaceable handler held in Dialogs.Handler.
 * WpfDialogHandler is the default: it shows message boxes, a prompt window, and file and folder
 * pickers, all owned by the active window. A cancelled choice comes back as null, and a declined
 * confirmation as false. OpenUrl and OpenFolderInExplorer check their input before passing it to
 * OpenExternal. OpenExternal starts Explorer for folders and shell-executes any other target.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using BelviNex.Client.Views;

namespace BelviNex.Client.Infrastructure;

/// <summary>
/// Dialog facade of the client: confirmations, prompts, file choices and
/// "open URL" go through the current <see cref="Handler"/>.
/// </summary>
public static class Dialogs
{
    /// <summary>
    /// Settable, so another IDialogHandler can take the place of the WPF one; the default is
    /// created when the Dialogs class is first used.
    /// </summary>
    public static IDialogHandler Handler { get; set; } = new WpfDialogHandler();

    public static bool Confirm(string message, string title = "Conferma") => Handler.Confirm(message, title);

    public static void Alert(string message, string title = "BELVINEX") => Handler.Alert(message, title);

    /// <summary>
    /// Goes through the same Alert call as Alert, so only the default title differs, not the icon
    /// or buttons.
    /// </summary>
    public static void Warn(string message, string title = "Attenzione") => Handler.Alert(message, title);

    public static string? Prompt(string title, string message, string? initial = null, bool multiline = false, bool password = false) => Handler.Prompt(title, message, initial, multiline, password);

    public static string? OpenFile(string filter, string title = "Scegli il file") => Handler.OpenFile(filter, title);

    public static string? OpenFolder(string title = "Scegli la cartella") => Handler.OpenFolder(title);

    public static string? SaveFile(string filter, string defaultName) => Handler.SaveFile(filter, defaultName);

    public static void OpenUrl(string url)
    {
        if (!(url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            return;
        Handler.OpenExternal(url);
    }

    public static void OpenFolderInExplorer(string path)
    {
        // A path that does not exist as a directory is silently ignored.
        if (!Directory.Exists(path)) return;
        Handler.OpenExternal(path);
    }
}

/// <summary>The real implementation, WPF-only.</summary>
public sealed class WpfDialogHandler : IDialogHandler
{
    /// <summary>
    /// Owner is the active window, else the main window, and may be null when there is no current
    /// Application.
    /// </summary>
    private static Window? Owner =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;

    /// <summary>
    /// No is the default button, and any result other than Yes counts as false.
    /// </summary>
    public bool Confirm(string message, string title) =>
        MessageBox.Show(Owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

    public void Alert(string message, string title) =>
        MessageBox.Show(Owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public string? Prompt(string title, string message, string? initial, bool multiline, bool password)
    {
        var w = new PromptWindow(title, message, initial, multiline, password) { Owner = Owner };
        // Cancelling or closing the prompt returns null, which stays distinct from an empty
        // entered value.
        return w.ShowDialog() == true ? w.Value : null;
    }

    public string? OpenFile(string filter, string title)
    {
        // CheckFileExists makes the picker accept only existing files.
        var d = new Microsoft.Win32.OpenFileDialog { Filter = filter, Title = title, CheckFileExists = true };
        return d.ShowDialog(Owner) == true ? d.FileName : null;
    }

    public string? OpenFolder(string title)
    {
        var d = new Microsoft.Win32.OpenFolderDialog { Title = title };
        return d.ShowDialog(Owner) == true ? d.FolderName : null;
    }

    public string? SaveFile(string filter, string defaultName)
    {
        var d = new Microsoft.Win32.SaveFileDialog { Filter = filter, FileName = defaultName };
        return d.ShowDialog(Owner) == true ? d.FileName : null;
    }

    public void OpenExternal(string target)
    {
        // Directories open in explorer.exe with the path quoted, so spaces survive; any other
        // target, such as a URL, goes to the shell's default handler.
        if (Directory.Exists(target)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{target}\"") { UseShellExecute = true });
        else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
    }
}
