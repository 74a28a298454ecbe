/*
 * Maps each preview panel setting one-to-one onto a KnowledgeMap-prefixed property of the app's
 * default settings, so the preview shell reads and writes the saved panel layout directly.
 */
using PmdConverter.Preview;
using Settings = WordStarConverter.App.Properties.Settings;

namespace WordStarConverter.App.Services;

/// <summary>
/// Preview shell panel settings, stored in the app's KnowledgeMap settings keys.
/// </summary>
public sealed class WordStarPreviewSettingsStore : IPreviewSettingsStore
{
    /// <summary>
    /// Every property goes through the shared Settings.Default instance, so every store instance
    /// and any other code using the app settings sees the same values.
    /// </summary>
    private static Settings Store => Settings.Default;

    public bool ShowTreePanel
    {
        get => Store.KnowledgeMapShowTreePanel;
        set => Store.KnowledgeMapShowTreePanel = value;
    }

    public bool ShowGraphPanel
    {
        get => Store.KnowledgeMapShowGraphPanel;
        set => Store.KnowledgeMapShowGraphPanel = value;
    }

    public bool ShowReaderPanel
    {
        get => Store.KnowledgeMapShowReaderPanel;
        set => Store.KnowledgeMapShowReaderPanel = value;
    }

    public bool ShowSearchPanel
    {
        get => Store.KnowledgeMapShowSearchPanel;
        set => Store.KnowledgeMapShowSearchPanel = value;
    }

    public bool SearchPanelDefaultOnApplied
    {
        get => Store.KnowledgeMapSearchPanelDefaultOnApplied;
        set => Store.KnowledgeMapSearchPanelDefaultOnApplied = value;
    }

    public bool ShowLeftSidebar
    {
        get => Store.KnowledgeMapShowLeftSidebar;
        set => Store.KnowledgeMapShowLeftSidebar = value;
    }

    public bool ShowRightSidebar
    {
        get => Store.KnowledgeMapShowRightSidebar;
        set => Store.KnowledgeMapShowRightSidebar = value;
    }

    public bool RightSidebarDefaultOnApplied
    {
        get => Store.KnowledgeMapRightSidebarDefaultOnApplied;
        set => Store.KnowledgeMapRightSidebarDefaultOnApplied = value;
    }

    public bool TabsStacked
    {
        get => Store.KnowledgeMapTabsStacked;
        set => Store.KnowledgeMapTabsStacked = value;
    }

    /// <summary>
    /// Unlike the flags, this is a string passed through unchanged; no allowed values are checked
    /// here.
    /// </summary>
    public string LeftSidebarMode
    {
        get => Store.KnowledgeMapLeftSidebarMode;
        set => Store.KnowledgeMapLeftSidebarMode = value;
    }

    /// <summary>
    /// The setters change values only in memory; Save persists the whole settings set, not just
    /// these keys.
    /// </summary>
    public void Save() => Store.Save();
}
