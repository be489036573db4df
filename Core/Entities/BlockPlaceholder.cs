namespace Aldalix.AutoConnect.Core.Entities
{
    /// <summary>
    /// Where a block stands in its parent: the parent content, the content area property, the
    /// local block property holding that area (null when the area is on the parent itself) and
    /// the position in the area.
    /// </summary>
    public class BlockPlaceholder
    {
        public BlockPlaceholder()
        {
        }

        public BlockPlaceholder(string parentId, string placeholderId, string localBlockPropertyId, int sortOrder)
        {
            ParentId = parentId;
            PlaceholderId = placeholderId;
            LocalBlockPropertyId = localBlockPropertyId;
            SortOrder = sortOrder;
        }

        public string ParentId { get; set; }
        public string PlaceholderId { get; set; }
        public string LocalBlockPropertyId { get; set; }
        public int SortOrder { get; set; }
    }
}
