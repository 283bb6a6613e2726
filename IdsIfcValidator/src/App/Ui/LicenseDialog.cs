/*
 * The licence dialog: shows the licence state for the feature that asked, takes a key and
 * activates it through LicenseManager. The dialog closes once the licence allows work.
 */
using System.Windows;
using System.Windows.Controls;
using App.Text;
using ApartmentValidation;

namespace App.Ui
{
    /// <summary>
    /// A modal window built in code. The state line and the key box are fields so the activate
    /// handler can read the key and rewrite the status after each attempt.
    /// </summary>
    internal sealed class LicenseDialog : Window
    {
        private readonly TextBlock stateText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        private readonly TextBox keyBox = new TextBox { MinHeight = 28, Margin = new Thickness(0, 0, 0, 10) };

        public LicenseDialog(string feature, LicenseStatus status = null)
        {
            Title = StringTable.StringEntry763();
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            App.Dialogs.Theme.Apply(this);

            // When a feature is given, the state line starts with its name on a line of its own. A
            // passed status describes itself; otherwise the manager's current state text is shown.
            stateText.Text = (string.IsNullOrEmpty(feature) ? string.Empty : feature + Environment.NewLine)
                + (status != null ? status.Describe() : LicenseManager.GetCurrentState().GetStatusText());
            Button activate = ControlFactory.CreateButton("Активировать", 120, true);
            Button close = ControlFactory.CreateButton("Закрыть", 100);
            // The key is read at click time, so the last typed text is sent.
            activate.Click += (s, e) => ActivateKey(keyBox.Text);
            close.Click += (s, e) => Close();

            var panel = new StackPanel { Margin = new Thickness(14) };
            panel.Children.Add(stateText);
            panel.Children.Add(new TextBlock { Text = "Ключ лицензии:", Margin = new Thickness(0, 0, 0, 4) });
            panel.Children.Add(keyBox);
            panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { activate, close } });
            Content = panel;
        }

        /// <summary>
        /// Activation runs synchronously on the UI thread through LicenseManager.Activate.
        /// </summary>
        private void ActivateKey(string key)
        {
            LicenseInfo info = LicenseManager.Activate(key);
            stateText.Text = info.GetStatusText();
            // The window closes only when the returned state is licensed. Otherwise it stays open
            // showing the new status, so another key can be tried.
            if (info.IsLicensed) Close();
        }
    }
}
