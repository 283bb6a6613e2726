/*
 * Builds a dialog where the user types a parameter name and picks one of three scopes, then runs a
 * preview or an apply through a handler supplied by the caller. Both buttons lead to RunUpdate,
 * which turns the text box and the combo index into an UpdateRequest, disables both buttons and
 * hands the request to the handler along with OnResult as its callback. OnResult moves back onto
 * the dialog's dispatcher, writes the formatted UpdateResult into the read-only output box and
 * re-enables the buttons. Runs cannot overlap, because the buttons stay disabled until that
 * callback arrives.
 */
#pragma warning disable

namespace App.Dialogs
{
    using System.Text;
    using System.Windows.Controls;

    internal sealed class ResultDialog : System.Windows.Window
    {

        /// <summary>
        /// Takes the request and a completion callback. The callback is the only place the buttons
        /// are re-enabled, so the handler must invoke it for the dialog to accept another run.
        /// </summary>
        private readonly System.Action<global::ApartmentValidation.ParameterFiller.UpdateRequest, System.Action<global::ApartmentValidation.ParameterFiller.UpdateResult>> requestHandler;
        private readonly System.Windows.Controls.TextBox parameterNameBox;
        private readonly System.Windows.Controls.ComboBox scopeBox = new System.Windows.Controls.ComboBox { Width = 220, Height = 24 };
        private readonly System.Windows.Controls.TextBox outputBox = new System.Windows.Controls.TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = System.Windows.TextWrapping.Wrap, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Height = 180, Background = ControlFactory.SurfaceBrush, BorderBrush = ControlFactory.GridLineBrush, Padding = new System.Windows.Thickness(8) };
        private readonly System.Windows.Controls.Button previewButton = ControlFactory.CreateButton(Localization.Messages.Jd(), 190, false);
        private readonly System.Windows.Controls.Button applyButton = ControlFactory.CreateButton(Localization.Messages.JE(), 120, true);

        public ResultDialog(System.Windows.Window owner, string parameterName, System.Action<global::ApartmentValidation.ParameterFiller.UpdateRequest, System.Action<global::ApartmentValidation.ParameterFiller.UpdateResult>> handler)
        {
            this.requestHandler = handler;
            this.Owner = owner;
            this.Title = Localization.Messages.Je();
            this.Width = 620;
            this.SizeToContent = System.Windows.SizeToContent.Height;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            this.ResizeMode = System.Windows.ResizeMode.NoResize;
            this.Background = ControlFactory.SurfaceBrush;
            // A blank or whitespace-only name falls back to a localized default. Any other name is
            // trimmed, so "  Area " becomes "Area".
            this.parameterNameBox = ControlFactory.CreateTextBox((string.IsNullOrWhiteSpace(parameterName) ? Localization.Messages.GU() : parameterName.Trim()), 220);
            this.parameterNameBox.ToolTip = Localization.Messages.JF();
            // The item order must match the index mapping in RunUpdate: 1 is Selection, 2 is
            // ActiveView, and any other index is EntireProject.
            this.scopeBox.Items.Add(Localization.Messages.cx());
            this.scopeBox.Items.Add(Localization.Messages.Jf());
            this.scopeBox.Items.Add(Localization.Messages.JG());
            // Selecting index 0 makes the whole project the starting scope.
            this.scopeBox.SelectedIndex = 0;
            var root = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(16) };
            root.Children.Add(ControlFactory.CreateTextBlock(Localization.Messages.Jg(), double.NaN, false));
            var parameterRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 14, 0, 0) };
            parameterRow.Children.Add(ControlFactory.CreateTextBlock(Localization.Messages.JH(), 90, true));
            parameterRow.Children.Add(this.parameterNameBox);
            root.Children.Add(parameterRow);
            var scopeRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 8, 0, 0) };
            scopeRow.Children.Add(ControlFactory.CreateTextBlock(Localization.Messages.Jh(), 90, true));
            scopeRow.Children.Add(this.scopeBox);
            root.Children.Add(scopeRow);
            root.Children.Add(ControlFactory.CreateTextBlock(Localization.Messages.JI(), double.NaN, false));
            var buttonRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 14, 0, 0) };
            buttonRow.Children.Add(this.previewButton);
            buttonRow.Children.Add(this.applyButton);
            root.Children.Add(buttonRow);
            root.Children.Add(new System.Windows.Controls.TextBlock { Text = Localization.Messages.Ji(), FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 14, 0, 6) });
            root.Children.Add(this.outputBox);
            this.Content = root;
            // Preview and apply share one code path. They differ only in the ApplyChanges flag
            // that ends up in the request.
            this.previewButton.Click += (sender, e) => this.RunUpdate(false);
            this.applyButton.Click += (sender, e) => this.RunUpdate(true);
            this.outputBox.Text = Localization.Messages.JJ();
        }
        private void RunUpdate(bool applyChanges)
        {
            // Without a handler, the buttons do nothing and the output text stays unchanged.
            if (this.requestHandler == null) { return; }

            // The current text box value is passed as it stands, without the trimming used for the
            // initial value. Any index other than 1 or 2, including -1 when nothing is selected,
            // maps to EntireProject.
            var request = new global::ApartmentValidation.ParameterFiller.UpdateRequest { ParameterName = this.parameterNameBox.Text, Scope = this.scopeBox.SelectedIndex == 1 ? global::ApartmentValidation.ParameterFiller.UpdateScope.Selection : this.scopeBox.SelectedIndex == 2 ? global::ApartmentValidation.ParameterFiller.UpdateScope.ActiveView : global::ApartmentValidation.ParameterFiller.UpdateScope.EntireProject, ApplyChanges = applyChanges };

            // Both buttons are disabled before the handler runs so that a second click cannot
            // start an overlapping request. Only OnResult turns them back on.
            this.previewButton.IsEnabled = false;
            this.applyButton.IsEnabled = false;
            // A status message matching the chosen mode is shown while the handler works.
            this.outputBox.Text = applyChanges ? Localization.Messages.JK() : Localization.Messages.Jj();
            // OnResult is passed as the callback, so the result can arrive later and from another
            // thread.
            this.requestHandler.Invoke(request, this.OnResult);
        }
        private static string FormatResult(global::ApartmentValidation.ParameterFiller.UpdateResult result)
        {
            // A null result produces a fixed message. A non-empty ErrorMessage replaces the entire
            // summary, so no counts are shown.
            if (result == null) { return Localization.Messages.Jk(); }
            if (!string.IsNullOrEmpty(result.ErrorMessage)) { return result.ErrorMessage; }

            var builder = new System.Text.StringBuilder();
            // The first line gives the scope label and the checked count. The second gives the
            // pending, already-matched and the two skipped counts.
            builder.AppendLine(string.Format(System.Globalization.CultureInfo.CurrentCulture, Localization.Messages.JL(), result.ScopeLabel, result.ElementsChecked));
            builder.AppendLine(string.Format(System.Globalization.CultureInfo.CurrentCulture, Localization.Messages.Jl(), result.PendingCount, result.AlreadyMatched, result.SkippedNoParameter, result.SkippedReadOnly));
            // Updated and failed counts appear only when the handler reports the changes as
            // applied. Otherwise an extra line is added only if something is still pending.
            if (result.Applied)
            {
                builder.AppendLine(string.Format(System.Globalization.CultureInfo.CurrentCulture, Localization.Messages.JM(), result.Updated, result.Failed));
            }
            else if (result.PendingCount > 0)
            {
                builder.AppendLine(Localization.Messages.Jm());
            }

            if (result.PreviewLines.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine(Localization.Messages.JN());
                foreach (var line in result.PreviewLines)
                {
                    // Every preview line gets the same prefix.
                    builder.AppendLine(Localization.Messages.en() + line);
                }
                // The preview may hold fewer lines than there are pending elements. With 25
                // pending and 10 lines shown, the extra line reports 15 more.
                if (result.PendingCount > result.PreviewLines.Count)
                {
                    builder.AppendLine(string.Format(System.Globalization.CultureInfo.CurrentCulture, Localization.Messages.Jn(), result.PendingCount - result.PreviewLines.Count));
                }
            }
            else if (result.ElementsChecked == 0)
            {
                // This note is reached only when there are no preview lines and no element was
                // checked at all.
                builder.AppendLine();
                builder.AppendLine(Localization.Messages.JO());
            }
            return builder.ToString();
        }
        /// <summary>
        /// Dispatcher.Invoke runs the update synchronously on the dialog's UI thread. This lets a
        /// handler call back from a worker thread, and the caller waits until the text and buttons
        /// are updated.
        /// </summary>
        private void OnResult(global::ApartmentValidation.ParameterFiller.UpdateResult result) => this.Dispatcher.Invoke(() =>
        {
            this.outputBox.Text = ResultDialog.FormatResult(result);
            this.previewButton.IsEnabled = true;
            this.applyButton.IsEnabled = true;
        });
    }
}

#pragma warning restore
