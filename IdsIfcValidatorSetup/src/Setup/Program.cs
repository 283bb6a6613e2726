/*
 * Installs or removes the Revit add-in, either through a WPF window or, when /silent is among the
 * arguments, from the command line with console output and an exit code. In silent mode the
 * arguments become a list of Revit versions. Each version is paired with a scope (current user or
 * all users) and an optional folder in an InstallTarget, whose properties derive every file path.
 * Installer writes the add-in, its crypto library and the manifest from embedded resources,
 * manifest last, then removes older standalone add-ins and warns about a copy in the other scope.
 * Install and uninstall both refuse to run while any Revit process exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace IdsIfcValidator.Setup
{
    /// <summary>
    /// Точка входа установщика.
    /// Без аргументов — WPF-окно с выбором версий Revit и папки.
    /// C ключом /silent — тихая установка без окон:
    ///   IdsIfcValidatorSetup.exe /silent [/revit:2023,2024,2025|/revit:2024] [/allusers] [/dir:D:\путь] [/uninstall]
    /// Версия не указана — ставятся во все версии Revit, которые обнаружены на машине.
    /// Папка по умолчанию: %AppData%\Autodesk\Revit\Addins\&lt;версия&gt;  (текущий пользователь).
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Called with -1 to attach to the parent process's console, so Console writes in silent
        /// mode reach the terminal that started the setup.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        /// <summary>
        /// WPF windows need a single-threaded apartment, so Main is STA even though the silent path
        /// never creates one.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // /silent is matched in any position and case-insensitively. Without it, all other
            // switches are ignored and the window opens.
            if (Array.Exists(args, a => a.Equals("/silent", StringComparison.OrdinalIgnoreCase)))
            {
                return RunSilent(args);
            }

            return RunWindow();
        }

        // WPF is touched only here, so /silent runs where WPF does not load.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int RunWindow()
        {
            // Run blocks until the window closes and returns the application's exit code, which
            // becomes the process exit code.
            return new Application
            {
                ShutdownMode = ShutdownMode.OnMainWindowClose
            }.Run(new SetupWindow());
        }

        private static int RunSilent(string[] args)
        {
            try { AttachConsole(-1); } catch { /* нет родительской консоли — не критично */ }

            bool uninstall = Array.Exists(args, a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase));
            bool allUsers = Array.Exists(args, a => a.Equals("/allusers", StringComparison.OrdinalIgnoreCase));
            string customDir = GetPrefixedArg(args, "/dir:");
            // Only the first /revit: argument counts. The error comes back through an out
            // parameter instead of an exception, so bad arguments stop the run before any file is
            // touched.
            var versions = ResolveVersions(GetPrefixedArg(args, "/revit:"), uninstall, allUsers, out string resolveError);

            // Exit codes: 2 for bad arguments before any work, 1 when at least one version failed,
            // 0 when every version succeeded.
            if (resolveError != null)
            {
                Console.Error.WriteLine(resolveError);
                return 2;
            }
            // Each version writes the same file names into its add-ins folder, so one custom
            // folder can serve only one version. This holds whether the versions were listed or
            // detected.
            if (customDir != null && versions.Count > 1)
            {
                Console.Error.WriteLine("Ключ /dir: можно использовать только с одной версией: /revit:2024");
                return 2;
            }

            int failed = 0;
            foreach (var version in versions)
            {
                var target = new InstallTarget { RevitVersion = version, AllUsers = allUsers, CustomAddinsDir = customDir };
                // A failure on one version is printed and counted, and the loop goes on with the
                // remaining versions.
                try
                {
                    if (uninstall)
                    {
                        Installer.Uninstall(target, Console.WriteLine);
                    }
                    else
                    {
                        Installer.Install(target, Console.WriteLine);
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Revit {version}: {ex.Message}");
                    failed++;
                }
            }
            return failed == 0 ? 0 : 1;
        }

        /// <summary>
        /// An explicit list such as "2024; 2025," splits into 2024 and 2025: separators are comma
        /// or semicolon, pieces are trimmed and empty ones dropped. One unknown entry rejects the
        /// whole list with an empty result and an error.
        /// </summary>
        private static List<string> ResolveVersions(string arg, bool uninstall, bool allUsers, out string error)
        {
            error = null;
            if (!string.IsNullOrWhiteSpace(arg))
            {
                var versions = arg.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(v => v.Trim())
                    .ToList();
                var unknown = versions.Where(v => !Installer.SupportedRevitVersions.Contains(v)).ToList();
                if (unknown.Count > 0)
                {
                    error = $"Нет вшитой сборки для версии: {string.Join(", ", unknown)}. " +
                            $"Доступны: {string.Join(", ", Installer.SupportedRevitVersions)}";
                    return new List<string>();
                }
                return versions;
            }

            // Версия не указана: для установки — все найденные Revit,
            // для удаления — все версии, где плагин реально есть.
            var detected = Installer.SupportedRevitVersions
                .Where(v => uninstall
                    ? Installer.InstalledVersion(new InstallTarget { RevitVersion = v, AllUsers = allUsers }) != null
                    : Installer.FindRevitExe(v) != null)
                .ToList();
            // With no list, install picks versions whose Revit.exe exists, and uninstall picks
            // versions whose add-in DLL exists in the chosen scope. An empty detection is an
            // error, so a silent run never exits 0 having done nothing.
            if (detected.Count == 0)
            {
                error = uninstall
                    ? "Плагин не найден ни в одной папке надстроек."
                    : "Revit не найден. Укажите версию явно: /revit:2024";
            }
            return detected;
        }

        /// <summary>
        /// The first matching argument wins. For /dir:"D:\x y" the result is D:\x y after trimming
        /// spaces and quotes. The result is null when the switch is absent, but an empty string for
        /// a bare /dir:.
        /// </summary>
        private static string GetPrefixedArg(string[] args, string prefix)
        {
            foreach (var arg in args)
            {
                if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return arg.Substring(prefix.Length).Trim().Trim('"');
                }
            }
            return null;
        }
    }

    /// <summary>Куда ставить: версия Revit + область установки.</summary>
    internal sealed class InstallTarget
    {
        public string RevitVersion { get; set; }
        public bool AllUsers { get; set; }
        public string CustomAddinsDir { get; set; }

        /// <summary>
        /// A non-blank custom folder replaces the computed one entirely, so version and scope then
        /// play no part in the paths. Otherwise version 2024 for the current user gives
        /// %AppData%\Autodesk\Revit\Addins\2024.
        /// </summary>
        public string AddinsDir
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(CustomAddinsDir))
                {
                    return CustomAddinsDir;
                }
                var root = AllUsers
                    ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                    : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(root, "Autodesk", "Revit", "Addins", RevitVersion);
            }
        }

        /// <summary>
        /// The manifest sits directly in the add-ins folder, while both DLLs go into a subfolder
        /// beside it.
        /// </summary>
        public string PluginDir => Path.Combine(AddinsDir, "IdsIfcValidator");
        public string ManifestPath => Path.Combine(AddinsDir, "IdsIfcValidator.addin");
        public string DllPath => Path.Combine(PluginDir, "IdsIfcValidator.dll");
        public string BouncyCastlePath => Path.Combine(PluginDir, "BouncyCastle.Cryptography.dll");
    }

    /// <summary>
    /// Установка и удаление плагина. Сборки для Revit встроены в установщик ресурсами.
    /// </summary>
    internal static class Installer
    {
        // Версии Revit, под которые собран плагин.
        public static readonly string[] SupportedRevitVersions = { "2022", "2023", "2024", "2025" };

        // Отдельные плагины, которые теперь входят в IDS Core: файл манифеста, папка плагина,
        // название для журнала. При установке Core их нужно убрать, иначе кнопки задвоятся.
        private static readonly string[][] LegacyPlugins =
        {
            new[] { "IfcParamFiller.addin", "IfcParamFiller", "заполнение параметров из XLSX" },
            new[] { "BelvaRa.addin", "BelvaRa", "BelvaRa" },
        };

        /// <summary>С Revit 2025 плагин на .NET 8; 2022–2024 — .NET Framework 4.8.</summary>
        public static string Runtime(string revitVersion)
            => string.CompareOrdinal(revitVersion, "2025") >= 0 ? ".NET 8" : ".NET Framework 4.8";

        /// <summary>Версия установщика (AssemblyInformationalVersion без метаданных после «+»).</summary>
        public static string PluginVersion
        {
            // Strips build metadata, so "1.4.0+abc" gives "1.4.0". The plus > 0 test keeps a
            // string that starts with "+" whole, and the assembly version is used when the
            // attribute is absent.
            get
            {
                var info = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                           ?? Assembly.GetExecutingAssembly().GetName().Version.ToString();
                int plus = info.IndexOf('+');
                return plus > 0 ? info.Substring(0, plus) : info;
            }
        }

        public static string FindRevitExe(string version)
        {
            // Checks the Program Files folder of the running process first, then the fixed 64-bit
            // path. A 32-bit process, whose ProgramFiles points at the x86 folder, therefore still
            // finds a 64-bit Revit.
            foreach (var root in new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "Revit " + version),
                Path.Combine("C:\\Program Files\\Autodesk", "Revit " + version) })
            {
                var exe = Path.Combine(root, "Revit.exe");
                if (File.Exists(exe))
                {
                    return exe;
                }
            }
            return null;
        }

        public static bool IsRevitRunning()
        {
            // Any Revit process counts, whatever its version. A failure to list processes is read
            // as not running.
            try { return System.Diagnostics.Process.GetProcessesByName("Revit").Length > 0; }
            catch { return false; }
        }

        public static string InstalledVersion(InstallTarget target)
        {
            try
            {
                if (!File.Exists(target.DllPath))
                {
                    return null;
                }
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(target.DllPath);
                // Returns null when the DLL is absent or cannot be read, and "?" when it carries
                // no file version. Callers can therefore test for presence with != null.
                return string.IsNullOrEmpty(info.FileVersion) ? "?" : info.FileVersion;
            }
            catch { return null; }
        }

        public static void Install(InstallTarget target, Action<string> log)
        {
            if (IsRevitRunning())
            {
                throw new InvalidOperationException("Revit запущен. Закройте Revit и повторите установку — файл плагина занят.");
            }

            // Манифест пишется последним: при обрыве в середине Revit не увидит плагин,
            // а повторный запуск перезапишет частично записанные файлы.
            Directory.CreateDirectory(target.PluginDir);
            log($"Revit {target.RevitVersion} → {target.PluginDir}");

            // Resource names come from the version, so 2024 reads IdsIfcValidator.2024.dll. A
            // version with no embedded build makes WriteResource throw before the manifest is
            // written.
            WriteResource("IdsIfcValidator." + target.RevitVersion + ".dll", target.DllPath);
            log($"Скопировано: IdsIfcValidator.dll (сборка под Revit {target.RevitVersion}, {Runtime(target.RevitVersion)})");

            // BouncyCastle нужен проверке лицензии; своя сборка под каждую версию Revit.
            WriteResource("BouncyCastle." + target.RevitVersion + ".dll", target.BouncyCastlePath);
            log("Скопировано: BouncyCastle.Cryptography.dll (проверка лицензии)");

            WriteResource("IdsIfcValidator.addin", target.ManifestPath);
            log("Скопировано: IdsIfcValidator.addin");

            // Older add-ins are removed only after the new manifest is in place, and only from the
            // same add-ins folder.
            RemoveLegacyPlugins(target, log);
            WarnAboutDuplicateInstalls(target, log);
        }

        /// <summary>
        /// Убирает отдельные плагины, которые теперь входят в IDS Core: их .addin
        /// и подпапку в той же папке надстроек.
        /// </summary>
        private static void RemoveLegacyPlugins(InstallTarget target, Action<string> log)
        {
            // Each entry holds a manifest file name, a folder name and a display name. A failure
            // on one entry is logged as a warning and does not stop the install or the next entry.
            foreach (var legacy in LegacyPlugins)
            {
                var legacyManifest = Path.Combine(target.AddinsDir, legacy[0]);
                var legacyDir = Path.Combine(target.AddinsDir, legacy[1]);
                try
                {
                    if (!File.Exists(legacyManifest) && !Directory.Exists(legacyDir))
                    {
                        continue;
                    }
                    if (File.Exists(legacyManifest))
                    {
                        File.Delete(legacyManifest);
                    }
                    if (Directory.Exists(legacyDir))
                    {
                        Directory.Delete(legacyDir, recursive: true);
                    }
                    log($"Удалена отдельная установка «{legacy[2]}» — теперь она входит в IDS Core");
                }
                catch (Exception ex)
                {
                    log($"Внимание: не удалось удалить старую установку «{legacy[2]}» ({legacyManifest}): {ex.Message}. Удалите её вручную, иначе кнопки задвоятся.");
                }
            }
        }

        public static void Uninstall(InstallTarget target, Action<string> log)
        {
            if (IsRevitRunning())
            {
                throw new InvalidOperationException("Revit запущен. Закройте Revit и повторите удаление — файл плагина занят.");
            }

            // The manifest is removed before the folder, so if deleting the folder throws, the
            // add-in is already unregistered.
            bool removed = false;
            if (File.Exists(target.ManifestPath))
            {
                File.Delete(target.ManifestPath);
                log($"Удалён манифест: {target.ManifestPath}");
                removed = true;
            }
            if (Directory.Exists(target.PluginDir))
            {
                Directory.Delete(target.PluginDir, recursive: true);
                log($"Удалена папка: {target.PluginDir}");
                removed = true;
            }
            if (!removed)
            {
                log("Плагин в этой папке не найден — удалять нечего.");
            }
        }

        /// <summary>
        /// Находит установки в папке с другой областью (AppData⇄ProgramData).
        /// </summary>
        public static List<string> FindDuplicateInstalls(InstallTarget current)
        {
            var duplicates = new List<string>();
            // The twin target has no custom folder, so it points at the computed folder of the
            // opposite scope. The path comparison keeps a custom folder equal to that path from
            // being reported against itself.
            var otherScope = new InstallTarget
            {
                RevitVersion = current.RevitVersion,
                AllUsers = !current.AllUsers
            };
            if (!string.Equals(otherScope.ManifestPath, current.ManifestPath, StringComparison.OrdinalIgnoreCase)
                && File.Exists(otherScope.ManifestPath))
            {
                duplicates.Add(otherScope.ManifestPath);
            }
            return duplicates;
        }

        private static void WarnAboutDuplicateInstalls(InstallTarget target, Action<string> log)
        {
            foreach (var dup in FindDuplicateInstalls(target))
            {
                log($"Внимание: для Revit {target.RevitVersion} есть вторая копия плагина — {dup} (лучше удалить одну)");
            }
        }

        private static void WriteResource(string resourceName, string destination)
        {
            // The resource is checked before anything is written. File.Create truncates an
            // existing file, so a rerun fully overwrites files left by an interrupted install.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("Во вшитых ресурсах нет " + resourceName);
                }
                var directory = Path.GetDirectoryName(destination);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                using (var file = File.Create(destination))
                {
                    stream.CopyTo(file);
                }
            }
        }
    }
}
