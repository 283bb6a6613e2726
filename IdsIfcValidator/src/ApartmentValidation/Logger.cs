/*
 * Appends timestamped lines to a single log file under the user's application data folder. Every
 * write goes through AppendLine, which takes a process-wide lock, creates the folder, trims an
 * oversized file via Rotate, and then appends. AppendException and AppendStartup only build
 * messages for AppendLine. Failures are swallowed, so callers never receive an exception from
 * logging.
 */
using Localization;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace ApartmentValidation;

// Протокол сессии в папке %APPDATA%, ротация ~1 МБ.
// Запись в лог никогда не роняет валидацию: ошибки дописи глотаются.
internal static class Logger {
    /// <summary>
    /// 1048576 bytes is 1 MiB; Rotate compares the file length against this value.
    /// </summary>
    private const long MaxLogSize = 1048576;
    private static readonly object SyncRoot = new();

    // Путь лога в %APPDATA%.
    public static string GetLogPath() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Messages.LogFolder(), Messages.LogFileName());
    }

    // Запись строки в лог с меткой времени. Ошибки записи глотаются — лог не должен ронять валидацию.
    public static void AppendLine(string message) {
        try {
            lock (SyncRoot) {
                var path = GetLogPath();
                var dir = Path.GetDirectoryName(path);

                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) {
                    Directory.CreateDirectory(dir);
                }

                // Rotation runs before each append, so the file can briefly exceed the limit by
                // the newest line until the next call trims it.
                Rotate(path);

                var line = string.Format(CultureInfo.InvariantCulture, Messages.LogLineFormat(), DateTime.Now, message);

                File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            }
        } catch {
            // Журнал необязателен — сбой записи не должен ронять валидацию.
        }
    }

    // Запись исключения с контекстом (источник).
    public static void AppendException(string source, Exception ex) {
        AppendLine(Messages.ExceptionPrefix() + source + Messages.ExceptionSeparator() + ex);
    }

    // Заголовок сессии: версия сборки, путь загрузки и переданное значение.
    public static void AppendStartup(string value) {
        var asm = Assembly.GetExecutingAssembly();

        AppendLine(Messages.StartupVersionPrefix() + asm.GetName().Version + Messages.StartupLocationPrefix() + asm.Location);

        AppendLine(Messages.StartupValuePrefix() + value);
    }

    // При превышении порога в ~1 МБ: перезапись последних 500 строк.
    private static void Rotate(string path) {
        try {
            if (!File.Exists(path) || new FileInfo(path).Length < MaxLogSize) {
                return;
            }

            // Keeps the last 500 lines: with 1200 lines, copying starts at index 700. A file with
            // fewer lines is kept whole.
            var lines = File.ReadAllLines(path);
            var keep = new string[Math.Min(lines.Length, 500)];

            Array.Copy(lines, lines.Length - keep.Length, keep, 0, keep.Length);

            File.WriteAllLines(path, keep, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        } catch {
            // Ротация — подстраховка; сбой не страшен.
        }
    }
}
