/*
 * Opens files and folders in the shell. The Open methods return an error text, or null when the
 * shell took the request.
 */
using System.Diagnostics;

namespace App.Dialogs;

internal static class PathOpener
{
    public static string OpenContainingFolder(string path)
    {
        return Start(Path.GetDirectoryName(Path.GetFullPath(path)));
    }

    public static string OpenInDefaultApp(string path)
    {
        return Start(path);
    }

    /// <summary>Shows the file in its folder; failures are thrown to the caller.</summary>
    public static void RevealPath(string path)
    {
        string error = OpenContainingFolder(path);
        if (error != null)
        {
            throw new InvalidOperationException(error);
        }
    }

    private static string Start(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}
