/*
 * Hosts the setup window where the user picks supported Revit versions and a per-user or all-users
 * location, then installs or removes the plugin through Installer for each ticked version. The
 * constructor builds the layout, which also fills the per-version row list. It then wires events,
 * fills the status texts, and finally pre-ticks versions. Events must be wired after the layout
 * because they loop over that list. Ticking a checkbox only re-evaluates the buttons, while
 * switching location re-reads install status for every row. All results and errors are appended to
 * the read-only log box at the bottom.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IdsIfcValidator.UI;

namespace IdsIfcValidator.Setup
{
    internal sealed class SetupWindow : Window
    {
        /// <summary>
        /// Caption shared by every message box raised from Run.
        /// </summary>
        private const string MessageCaption = "Установка IDS IFC Validator";

        /// <summary>
        /// One entry per supported Revit version, filled in BuildLayout in the order of
        /// Installer.SupportedRevitVersions. WireEvents, PreselectVersions, RefreshState and
        /// SelectedTargets all iterate it, so it is empty until BuildLayout has run.
        /// </summary>
        private readonly List<VersionRow> _versions = new List<VersionRow>();
        /// <summary>
        /// Both radio buttons share one parent panel, so WPF groups them and checking one clears
        /// the other. Per-user starts checked, set in the initializer before any handler is
        /// attached, so no RefreshState fires from it.
        /// </summary>
        private readonly RadioButton _perUser = new RadioButton
        {
            Content = "Только для меня  (AppData)",
            IsChecked = true,
            Margin = new Thickness(0, 0, 0, 4)
        };
        private readonly RadioButton _allUsers = new RadioButton
        {
            Content = "Для всех пользователей  (ProgramData, нужны права администратора)"
        };
        private readonly TextBlock _pathText = new TextBlock
        {
            Foreground = UiFactory.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        };
        private readonly TextBox _log = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Consolas, Courier New"),
            FontSize = 12,
            BorderThickness = new Thickness(0),
            Background = Brushes.White,
            Height = 140
        };
        private readonly Button _installButton = UiFactory.Button("Установить", 140, primary: true);
        private readonly Button _uninstallButton = UiFactory.Button("Удалить", 120);
        private readonly Button _openFolderButton = UiFactory.Button("Открыть папку", 130);
        private readonly Button _closeButton = UiFactory.Button("Закрыть", 100);

        public SetupWindow()
        {
            Title = "Установка IDS Core для Revit";
            Width = 760;
            Height = 620;
            MinWidth = 660;
            MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Theme.Apply(this);

            // Order matters: BuildLayout populates _versions, WireEvents subscribes to those rows,
            // RefreshState fills the status texts, and PreselectVersions ticks rows last and
            // recomputes the buttons.
            Content = BuildLayout();
            WireEvents();
            RefreshState();
            PreselectVersions();
        }

        /// <summary>
        /// Re-evaluated on every access, so it reflects the checkboxes and location radio at that
        /// moment; callers take one snapshot with ToList. Each target carries the all-users flag
        /// from the radio, e.g. ticking 2023 and 2024 with all-users chosen yields two targets,
        /// both with AllUsers true.
        /// </summary>
        private IEnumerable<InstallTarget> SelectedTargets =>
            _versions.Where(v => v.Check.IsChecked == true)
                     .Select(v => new InstallTarget
                     {
                         RevitVersion = v.Version,
                         AllUsers = _allUsers.IsChecked == true
                     });

        /// <summary>
        /// Builds a target for one version regardless of its checkbox, so install status can be
        /// queried for unticked rows too.
        /// </summary>
        private InstallTarget TargetFor(string version) =>
            new InstallTarget { RevitVersion = version, AllUsers = _allUsers.IsChecked == true };

        private UIElement BuildLayout()
        {
            var root = new Grid { Margin = new Thickness(14) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Rows: header, options card, button bar, then the log card, which takes all remaining
            // height.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var header = Theme.Header("setup", $"Версия {Installer.PluginVersion} · Revit {string.Join(", ", Installer.SupportedRevitVersions)}");
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            // Блок выбора версии Revit.
            var versionsPanel = new StackPanel();
            versionsPanel.Children.Add(new TextBlock
            {
                Text = "Версии Revit:",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            });
            // Each version gets a checkbox and a status text on one horizontal line. The row
            // object keeps references to both, so later methods can read and update them without
            // walking the visual tree.
            foreach (var version in Installer.SupportedRevitVersions)
            {
                var row = new VersionRow
                {
                    Version = version,
                    Check = new CheckBox
                    {
                        Content = "Revit " + version,
                        Width = 120,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    State = new TextBlock
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    }
                };
                var line = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                line.Children.Add(row.Check);
                line.Children.Add(row.State);
                versionsPanel.Children.Add(line);
                _versions.Add(row);
            }

            versionsPanel.Children.Add(new TextBlock
            {
                Text = "Куда установить:",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 10, 0, 4)
            });
            versionsPanel.Children.Add(_perUser);
            versionsPanel.Children.Add(_allUsers);
            versionsPanel.Children.Add(_pathText);

            var optionsCard = UiFactory.Card(versionsPanel);
            Grid.SetRow(optionsCard, 1);
            root.Children.Add(optionsCard);

            var buttonsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 10, 0, 8)
            };
            buttonsRow.Children.Add(_installButton);
            buttonsRow.Children.Add(_uninstallButton);
            buttonsRow.Children.Add(_openFolderButton);
            buttonsRow.Children.Add(_closeButton);
            Grid.SetRow(buttonsRow, 2);
            root.Children.Add(buttonsRow);

            var logCard = UiFactory.Card(_log, new Thickness(8));
            Grid.SetRow(logCard, 3);
            root.Children.Add(logCard);

            return root;
        }

        private void WireEvents()
        {
            foreach (var row in _versions)
            {
                // Ticking or unticking a version only changes which buttons are enabled; status
                // texts do not depend on the selection.
                row.Check.Checked += (s, e) => UpdateButtons();
                row.Check.Unchecked += (s, e) => UpdateButtons();
            }
            // Only Checked is handled: in a radio group, any change of location checks the other
            // button, so one handler per button covers every switch.
            _perUser.Checked += (s, e) => RefreshState();
            _allUsers.Checked += (s, e) => RefreshState();
            // Install and Uninstall share one signature taking a target and a log callback. The
            // label string is used in the log and is also compared inside Run to decide on the
            // launch hint.
            _installButton.Click += (s, e) => Run(Installer.Install, "Установка");
            _uninstallButton.Click += (s, e) => Run(Installer.Uninstall, "Удаление");
            _openFolderButton.Click += (s, e) => OpenFolder();
            _closeButton.Click += (s, e) => Close();
        }

        private void PreselectVersions()
        {
            foreach (var row in _versions)
            {
                // Предвыбираем версии, под которые есть Revit или уже установлен плагин.
                var target = TargetFor(row.Version);
                // A version is pre-ticked when its Revit executable is found or the plugin is
                // already present at the current location; otherwise it is left unticked.
                row.Check.IsChecked = Installer.FindRevitExe(row.Version) != null
                                      || Installer.InstalledVersion(target) != null;
            }
            // Recomputes the buttons once more, so their state is right even when no row changed
            // and therefore no Checked or Unchecked event fired.
            UpdateButtons();
        }

        private void RefreshState()
        {
            // Shows the base add-ins path for the chosen scope with a placeholder for the version.
            // This is display text only; Run and OpenFolder use InstallTarget.AddinsDir.
            var root = _allUsers.IsChecked == true
                ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _pathText.Text = $"Путь: {Path.Combine(root, "Autodesk", "Revit", "Addins")}{Path.DirectorySeparatorChar}<версия>";

            foreach (var row in _versions)
            {
                var installed = Installer.InstalledVersion(TargetFor(row.Version));
                bool revit = Installer.FindRevitExe(row.Version) != null;
                // Three states per row: plugin installed (green, with a note if Revit is missing);
                // Revit present without the plugin (muted, with the Installer.Runtime text); or
                // neither (red, warning that installing is still allowed).
                if (installed != null)
                {
                    row.State.Text = "установлен " + installed + (revit ? "" : "  •  Revit не найден в Program Files");
                    row.State.Foreground = UiFactory.OkFg;
                }
                else if (revit)
                {
                    row.State.Text = "Revit найден, плагин не установлен  •  " + Installer.Runtime(row.Version);
                    row.State.Foreground = UiFactory.Muted;
                }
                else
                {
                    row.State.Text = "Revit не найден — установить можно, но проверьте версию";
                    row.State.Foreground = UiFactory.FailFg;
                }
            }
            // Install status may have changed, so the uninstall button and the install caption
            // must follow.
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            var targets = SelectedTargets.ToList();
            // Uninstall is enabled only if at least one ticked version already has the plugin at
            // the chosen location.
            _installButton.IsEnabled = targets.Count > 0;
            _uninstallButton.IsEnabled = targets.Any(t => Installer.InstalledVersion(t) != null);
            bool anyInstalled = targets.Any(t => Installer.InstalledVersion(t) != null);
            // The caption switches to the reinstall wording only when exactly one version is
            // ticked and it is installed. With two or more ticked, it keeps the install wording
            // even if some are installed.
            _installButton.Content = anyInstalled && targets.Count == 1 ? "Переустановить" : "Установить";
        }

        private void Run(Action<InstallTarget, Action<string>> action, string what)
        {
            var targets = SelectedTargets.ToList();
            if (targets.Count == 0)
            {
                Log("Не выбрана ни одна версия Revit.");
                return;
            }
            Log($"--- {what}, {DateTime.Now:HH:mm:ss} ---");
            int done = 0;
            // Targets are processed in checkbox order, and the first failure stops the loop. Later
            // versions are skipped, while earlier ones stay completed; done counts only successful
            // calls.
            foreach (var target in targets)
            {
                try
                {
                    action(target, Log);
                    done++;
                }
                catch (UnauthorizedAccessException)
                {
                    // Caught ahead of the general handler, so write-permission failures get a hint
                    // pointing to per-user scope or running as administrator.
                    Log($"Revit {target.RevitVersion}: нет прав на запись в {target.AddinsDir}");
                    MessageBox.Show(this,
                        "Нет прав на запись в папку:" + Environment.NewLine + target.AddinsDir +
                        Environment.NewLine + Environment.NewLine +
                        "Выберите «Только для меня» или запустите установщик от имени администратора.",
                        MessageCaption, MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                }
                catch (Exception ex)
                {
                    Log($"Revit {target.RevitVersion}: {ex.Message}");
                    MessageBox.Show(this, ex.Message, MessageCaption, MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                }
            }
            // The summary appears only if at least one version succeeded. The launch hint appears
            // only for the install action, matched by its label string.
            if (done > 0)
            {
                Log($"{what} завершено, версий обработано: {done}.");
                if (what == "Установка")
                {
                    Log("Запустите Revit — вкладка «IDS» → «Проверка по IDS» и «Сбор ТЭП».");
                }
            }
            // Refreshed even after a failure, so the statuses reflect whatever was actually
            // changed.
            RefreshState();
        }

        private void OpenFolder()
        {
            var targets = SelectedTargets.ToList();
            // Only the first ticked version's folder is opened, using the current scope.
            var first = targets.FirstOrDefault();
            if (first == null)
            {
                Log("Не выбрана ни одна версия Revit.");
                return;
            }
            try
            {
                if (!Directory.Exists(first.AddinsDir))
                {
                    Log("Папка ещё не создана: " + first.AddinsDir);
                    return;
                }
                // The path is wrapped in quotes so Explorer receives a folder containing spaces as
                // one argument.
                Process.Start("explorer.exe", "\"" + first.AddinsDir + "\"");
            }
            catch (Exception ex)
            {
                // Any failure from the existence check or from starting Explorer is written to the
                // log instead of a dialog.
                Log("Не удалось открыть папку: " + ex.Message);
            }
        }

        private void Log(string text)
        {
            // Scrolls after appending so the newest line stays visible.
            _log.AppendText(text + Environment.NewLine);
            _log.ScrollToEnd();
        }

        /// <summary>
        /// Holder tying a version string to its checkbox and status text; the fields are set once
        /// in BuildLayout.
        /// </summary>
        private sealed class VersionRow
        {
            public string Version;
            public CheckBox Check;
            public TextBlock State;
        }
    }
}
