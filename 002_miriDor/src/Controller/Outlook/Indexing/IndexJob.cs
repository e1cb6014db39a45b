/*
 * Holds one indexing request: an item type, an index mode and an id.
 */
using Redemption;

namespace miriDor.Controller.Outlook.Indexing
{
    class IndexJob
    {
        public rdoItemType ItemType { get; set; }
        public IndexMode IndexMode { get; set; }
        public string Id { get; set; }
    }
}
