/*
 * Holds one folder of a scanned tree with its files and child folders; both counts recurse through
 * every descendant, so selection changes anywhere show up in the root totals.
 */
using System.Collections.Generic;
using System.Linq;

namespace WpdConverter.Core.Conversion
{
    public class WpdFolderInfo
    {
        public required string FullPath { get; init; }
        public required string RelativePath { get; init; }
        public required string FolderName { get; init; }
        public List<WpdFileInfo> Files { get; init; } = new();
        public List<WpdFolderInfo> SubFolders { get; init; } = new();
        public bool IsExpanded { get; set; } = true;

        public int TotalFileCount => Files.Count + SubFolders.Sum(f => f.TotalFileCount);
        public int SelectedFileCount => Files.Count(f => f.IsSelected) + SubFolders.Sum(f => f.SelectedFileCount);
    }
}
