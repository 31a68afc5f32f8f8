/*
 * Installs and runs a per-user desktop client that shows one fixed web page. When the running
 * executable is not the installed copy, a setup window copies it into the per-user folder,
 * extracts the icon and writes Start menu and desktop shortcuts, then starts the installed copy
 * and exits. When it is the installed copy, a WebView2 window loads the operator page and can
 * navigate only to that page. Both paths build their window in code and set it as MainWindow.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace TrefNext.Windows;

public sealed class App : Application {
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern void SHChangeNotify(uint eventId, uint flags, string item1, nint item2);

    const string Origin = "https://valnorex.nl";
    /// <summary>
    /// The per-user install folder; the executable, the icon file and the WebView2 profile all live
    /// under it.
    /// </summary>
    static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TrefNext");
    static readonly string Installed = Path.Combine(Folder, "TrefNext.exe");
    static readonly string IconFile = Path.Combine(Folder, "trefnext-ticket-v1.ico");
    /// <summary>
    /// A resource packed into the executable; setup writes it out to IconFile because the shortcut
    /// icon is given as a file path.
    /// </summary>
    static readonly Uri IconUri = new("pack://application:,,,/TrefNext;component/trefnext.ico");
    [STAThread]
    public static void Main() {
        var app = new App();
        app.Startup += (_, _) => app.Start();
        // Run starts the dispatcher and raises Startup, so Start runs on the UI thread before any
        // window exists.
        app.Run();
    }

    void Start() {
        // Paths are compared case-insensitively, so the installed copy is still recognised if it
        // is started through a path that differs only in letter case.
        if (!string.Equals(Environment.ProcessPath, Installed, StringComparison.OrdinalIgnoreCase)) Setup();
        else Open();
    }

    void Setup() {
        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(new TextBlock { Text = "TrefNext installeren", FontSize = 28, FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock { Text = "Bedien volgnummers op je ValnoRex-schermen. Installatie geldt voor je eigen Windows-account. Een bestaande koppeling blijft behouden.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 18) });
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0) };
        var button = new Button { Content = "Installeren", Padding = new Thickness(20, 10, 20, 10), HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(button);
        panel.Children.Add(status);
        var window = new Window { Title = "TrefNext installeren", Content = panel, Icon = BitmapFrame.Create(IconUri), Width = 530, Height = 320, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen };
        MainWindow = window;
        // The button stays disabled while the work runs on a pool thread, so a second click cannot
        // start a parallel install.
        button.Click += async (_, _) => {
            button.IsEnabled = false;
            status.Text = "TrefNext wordt geïnstalleerd…";
            try {
                await Task.Run(() => {
                    Directory.CreateDirectory(Folder);
                    // The copy goes to a side file first and is then moved over the installed
                    // file. A failed copy leaves any existing executable untouched. If that
                    // executable is running, the move throws and the catch below asks the user to
                    // close it.
                    var temp = Installed + ".new";
                    File.Copy(Environment.ProcessPath!, temp, true);
                    File.Move(temp, Installed, true);
                    using (var icon = GetResourceStream(IconUri)!.Stream)
                    using (var output = File.Create(IconFile))
                        icon.CopyTo(output);
                    // The shell automation object is used late-bound through dynamic because no
                    // interop types are referenced.
                    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("Windows-snelkoppelingen zijn niet beschikbaar."))!;
                    // One shortcut goes to the Start menu programs folder and one to the desktop.
                    // Saving over an existing TrefNext.lnk replaces it.
                    foreach (var directory in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Programs), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) }) {
                        var link = Path.Combine(directory, "TrefNext.lnk");
                        dynamic shortcut = shell.CreateShortcut(link);
                        shortcut.TargetPath = Installed;
                        shortcut.IconLocation = IconFile + ",0";
                        shortcut.WorkingDirectory = Folder;
                        shortcut.Description = "TrefNext volgnummers bedienen";
                        shortcut.Save();
                        SHChangeNotify(0x00002000, 0x0005, link, 0);
                    }
                });
                status.Text = "Installatie voltooid. TrefNext opent nu.";
                // The installed copy is started before this process shuts down. On its next start,
                // Start sees a matching path and calls Open.
                Process.Start(new ProcessStartInfo { FileName = Installed, UseShellExecute = true });
                Shutdown();
            } catch (Exception) {
                status.Text = "Installeren is niet gelukt. Sluit een al geopend TrefNext-venster en probeer opnieuw.";
                button.IsEnabled = true;
            }
        };
        window.Show();
    }

    async void Open() {
        var panel = new Grid();
        var status = new TextBlock { Text = "TrefNext laden…", Margin = new Thickness(24), FontSize = 22 };
        panel.Children.Add(status);
        var web = new WebView2();
        // The web view is added after the status text and shares its Grid cell, so it draws on top
        // of the text until it is hidden or removed.
        panel.Children.Add(web);
        var window = new Window { Title = "TrefNext", Content = panel, Icon = BitmapFrame.Create(IconUri), Width = 700, Height = 820, MinWidth = 420, MinHeight = 500, Background = Brushes.White, WindowStartupLocation = WindowStartupLocation.CenterScreen };
        MainWindow = window;
        // Disposing on close releases the browser processes that the WebView2 control owns.
        window.Closed += (_, _) => web.Dispose();
        window.Show();
        try {
            // The profile lives in the install folder, so cookies and storage persist between runs
            // for this account.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Folder, "Profile"));
            await web.EnsureCoreWebView2Async(environment);
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            web.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            web.CoreWebView2.NavigationStarting += (_, e) => {
                // Only the exact scheme, host and path pass. AbsolutePath excludes the query, so
                // the operator path with "?x=1" is allowed, but "/next/operator/" with a trailing
                // slash is cancelled.
                var allowed = Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Host == "valnorex.nl" && uri.AbsolutePath == "/next/operator";
                if (!allowed) e.Cancel = true;
            };
            web.CoreWebView2.NewWindowRequested += (_, e) => {
                // Marking the request handled without supplying a window suppresses every popup.
                e.Handled = true;
            };
            web.CoreWebView2.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            web.CoreWebView2.NavigationCompleted += (_, e) => {
                // A failed load hides the web view, which would otherwise draw over the status text
                // in the same Grid cell. A navigation cancelled by the filter above also ends here
                // and leaves the page as it is. A later successful navigation shows it again.
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                status.Text = e.IsSuccess ? "" : "Geen verbinding. Controleer je internetverbinding en open TrefNext opnieuw.";
                status.Visibility = e.IsSuccess ? Visibility.Collapsed : Visibility.Visible;
                web.Visibility = e.IsSuccess ? Visibility.Visible : Visibility.Collapsed;
            };
            // Source is set only after all handlers are attached, so the first navigation also
            // goes through the filter and the completion handler.
            web.Source = new Uri(Origin + "/next/operator");
        }
        catch (WebView2RuntimeNotFoundException) {
            // Removing the web view uncovers the status text. The bottom-aligned button then
            // shares the cell with it.
            panel.Children.Remove(web);
            status.Text = "Microsoft Edge WebView2 ontbreekt. Installeer de Evergreen WebView2 Runtime via Microsoft en open TrefNext opnieuw.";
            var button = new Button { Content = "Microsoft WebView2 openen", VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(24) };
            button.Click += (_, _) => Process.Start(new ProcessStartInfo { FileName = "https://developer.microsoft.com/microsoft-edge/webview2/", UseShellExecute = true });
            panel.Children.Add(button);
        }
        catch {
            panel.Children.Remove(web);
            status.Text = "TrefNext kon niet starten. Sluit het venster en probeer opnieuw.";
        }
    }
}
