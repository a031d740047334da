/*
 * Shows the add-in version prefixed with "v" and opens the site link through the shell.
 */
using System.Diagnostics;
using System.Windows;
using TopoSuite.Services;

namespace TopoSuite.Views;

public partial class SobreWindow : Window
{
    public SobreWindow()
    {
        InitializeComponent();
        TxtVersao.Text = "v" + VersionInfo.Atual;
    }

    private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();

    private void LinkSite_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the shell open the URL in the default browser.
        Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true });
        e.Handled = true;
    }
}
