using System.Configuration;
using System.Runtime.CompilerServices;

namespace WordStarConverter.App.Properties;

/// <summary>
/// The app's per-user settings, kept in user.config by the settings provider. The search panel
/// and right sidebar start off; the preview shell turns each on once and records that in its
/// DefaultOnApplied flag.
/// </summary>
internal sealed class Settings : ApplicationSettingsBase
{
    /// <summary>
    /// One shared, synchronized instance, so every reader sees the same unsaved changes.
    /// </summary>
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    [UserScopedSetting, DefaultSettingValue("True")]
    public bool KnowledgeMapShowTreePanel { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("True")]
    public bool KnowledgeMapShowGraphPanel { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("True")]
    public bool KnowledgeMapShowReaderPanel { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool KnowledgeMapShowSearchPanel { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool KnowledgeMapSearchPanelDefaultOnApplied { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("True")]
    public bool KnowledgeMapShowLeftSidebar { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool KnowledgeMapShowRightSidebar { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool KnowledgeMapRightSidebarDefaultOnApplied { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool KnowledgeMapTabsStacked { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("Tree")]
    public string KnowledgeMapLeftSidebarMode { get => Get<string>(); set => Set(value); }

    /// <summary>Files the main window has converted, which the trial counts against its limit.</summary>
    [UserScopedSetting, DefaultSettingValue("0")]
    public int TrialFilesConverted { get => Get<int>(); set => Set(value); }

    // Each setting is stored under its property's name.
    private T Get<T>([CallerMemberName] string name = "") => (T)this[name];

    private void Set(object value, [CallerMemberName] string name = "") => this[name] = value;
}
