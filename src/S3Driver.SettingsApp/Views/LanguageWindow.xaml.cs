/*
 * Shows the stored UI language as one of three options, with any value other than "ja" or "en"
 * shown as automatic. OK saves a changed choice, with automatic saved as an empty string. It can
 * then restart the app by releasing the single-instance lock, starting a new process and shutting
 * this one down.
 */
using System.Diagnostics;
using System.Windows;
using S3Driver.Common.Configuration;

namespace S3Driver.SettingsApp.Views;

/// <summary>
/// 表示言語の切り替えダイアログ。変更はアプリ再起動後に反映される。
/// </summary>
public partial class LanguageWindow : Window
{
    private readonly AppSettingsStore _store = new();

    public LanguageWindow()
    {
        InitializeComponent();
        var current = _store.LoadUiLanguage();
        (AutoOption.IsChecked, JapaneseOption.IsChecked, EnglishOption.IsChecked) = current switch
        {
            "ja" => (false, true, false),
            "en" => (false, false, true),
            _ => (true, false, false),
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var code = JapaneseOption.IsChecked == true ? "ja"
            : EnglishOption.IsChecked == true ? "en"
            : string.Empty;

        // An unchanged choice closes the dialog without saving or asking to restart.
        if (code == _store.LoadUiLanguage())
        {
            Close();
            return;
        }

        _store.SaveUiLanguage(code);

        var result = MessageBox.Show(Localization.Strings.Get("RestartRequiredMessage"),
            Localization.Strings.Get("MsgBoxTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        // The dialog closes before any restart, whatever the answer.
        Close();

        if (result == MessageBoxResult.Yes)
        {
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(processPath))
            {
                // 新プロセス起動前にロックを解放する(新インスタンスが既存と誤認して終了するのを防ぐ)。
                SingleInstanceGuard.Release();
                Process.Start(processPath);
            }

            // This runs on Yes even when the process path is unknown, so the app then exits
            // without starting a new instance.
            Application.Current.Shutdown();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
