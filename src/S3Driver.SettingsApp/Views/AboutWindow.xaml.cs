/*
 * Opens an About dialog showing the executing assembly's version through the localized
 * AboutVersion format string, with a button that closes it.
 */
using System.Reflection;
using System.Windows;

namespace S3Driver.SettingsApp.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = Localization.Strings.Format("AboutVersion", version!);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
