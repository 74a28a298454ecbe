/*
 * Keeps a Start menu shortcut in the per-user Programs folder in step with the Plus entitlement.
 * Sync creates or overwrites the shortcut when entitled, deletes it otherwise, and swallows every
 * error. The shortcut targets the running executable with the --library argument and is built
 * through the WScript.Shell COM object using late-bound reflection calls.
 */
using System.IO;

namespace WordStarConverter.App.Purchasing;

/// <summary>
/// Start menu shortcut that opens the Conversion Library (plus) directly,
/// same folder as the main app: Programs/WordStar Converter.
/// </summary>
internal static class LibraryStartMenuShortcut
{
    public const string Arguments = "--library";

    private const string FolderName = "WordStar Converter";
    private const string ShortcutName = "Conversion Library.lnk";

    public static void Sync(bool plusEntitled)
    {
        try
        {
            if (plusEntitled)
                Create();
            else
                Remove();
        }
        catch
        {
            // Best-effort; never block launch.
        }
    }

    private static string GetShortcutPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        FolderName,
        ShortcutName);

    private static void Create()
    {
        // With no executable path on disk there is no target, so nothing is created and any
        // existing shortcut is left as it is.
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            return;

        var shortcutPath = GetShortcutPath();
        var folder = Path.GetDirectoryName(shortcutPath);
        if (!string.IsNullOrWhiteSpace(folder))
            Directory.CreateDirectory(folder);

        // Returns quietly when the shell COM class is not registered; creating it by ProgID avoids
        // a compile-time COM reference.
        var wshType = Type.GetTypeFromProgID("WScript.Shell");
        if (wshType is null)
            return;

        var shell = Activator.CreateInstance(wshType);
        if (shell is null)
            return;

        var shortcut = wshType.InvokeMember(
            "CreateShortcut",
            System.Reflection.BindingFlags.InvokeMethod,
            binder: null,
            shell,
            new object[] { shortcutPath });
        if (shortcut is null)
            return;

        var type = shortcut.GetType();
        Set(type, shortcut, "TargetPath", exe);
        Set(type, shortcut, "Arguments", Arguments);
        Set(type, shortcut, "WorkingDirectory", Path.GetDirectoryName(exe) ?? "");
        // Window style 1 opens a normal window, and the ",0" suffix on IconLocation selects the
        // first icon embedded in the executable.
        Set(type, shortcut, "WindowStyle", 1);
        Set(type, shortcut, "Description", "Open Conversion Library — browse and search converted files");
        Set(type, shortcut, "IconLocation", exe + ",0");

        type.InvokeMember(
            "Save",
            System.Reflection.BindingFlags.InvokeMethod,
            binder: null,
            shortcut,
            null);
    }

    private static void Remove()
    {
        var shortcutPath = GetShortcutPath();
        if (File.Exists(shortcutPath))
            File.Delete(shortcutPath);
    }

    /// <summary>
    /// Sets a COM property by name through late binding, passing the value as the single argument
    /// of the property put.
    /// </summary>
    private static void Set(Type type, object target, string property, object value) =>
        type.InvokeMember(
            property,
            System.Reflection.BindingFlags.SetProperty,
            binder: null,
            target,
            new[] { value });
}
