/*
 * Stores a per-user flag under the app's HKCU key that collapses the purchase strips, and caches
 * it in memory after the first read. Marketing is hidden only when the flag is set and the user
 * has Standard without Plus.
 */
using Microsoft.Win32;

namespace WordStarConverter.App.Purchasing;

/// <summary>
/// Collapses purchase strips for users already on Standard so the UI stays minimal.
/// </summary>
internal static class PurchaseChromeSettings
{
    public const string ValueName = "PurchaseChromeCollapsed";

    private static bool? _cached;

    public static bool IsCollapsed
    {
        get
        {
            if (_cached is not null)
                return _cached.Value;

            _cached = Read();
            return _cached.Value;
        }
        set
        {
            // The cache is updated before the write, so the new value holds for this session even
            // if the registry write fails.
            _cached = value;
            Write(value);
        }
    }

    public static bool CanCollapse =>
        App.HasStandardEntitlement && !App.HasPlusEntitlement;

    public static bool ShouldHideUnentitledMarketing =>
        CanCollapse && IsCollapsed;

    private static string KeyPath =>
        @"SOFTWARE\" + App.Product.StorageBaseName;

    private static bool Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            // Accepts a DWORD, which is how Write stores it, or a string "1" or "true" in any
            // case. A missing key, any other value type, or a read error all count as not
            // collapsed.
            if (key?.GetValue(ValueName) is int i)
                return i != 0;
            if (key?.GetValue(ValueName) is string s)
                return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            return false;
        }
        catch
        {
            return false;
        }
    }

    private static void Write(bool collapsed)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key?.SetValue(ValueName, collapsed ? 1 : 0, RegistryValueKind.DWord);
        }
        catch
        {
            // Best-effort
        }
    }
}
