/*
 * Carries one page of query results together with its paging counters and the item type name, from
 * which ItemEntityTypeReflected resolves a Type. The five-argument constructor sets only the
 * counters and the type name; Items and PageBufferKey are assigned separately.
 */
using System;
using NPoco;
using miriDor.Model.EntityCore;
using miriDor.Utilities;

namespace miriDor.Model.Entities
{
    class PageEntity : Entity
    {
        public PageEntity()
            : base()
        { }

        public long CurrentPage { get; set; }
        public long ItemsPerPage { get; set; }
        public long TotalPages { get; set; }
        public long TotalItems { get; set; }
        public int PageBufferKey { get; set; }
        
        public String ItemEntityType { get; set; }

        /// <summary>
        /// Type.GetType with throwOnError true throws when ItemEntityType names no loadable type,
        /// rather than returning null.
        /// </summary>
        [Annotations.Visibility(Annotations.Visibility.Hidden)]
        public Type ItemEntityTypeReflected 
        {
            get {
                return Type.GetType(ItemEntityType, true);
            }
        }

        public Entity[] Items { get; set; }

        public PageEntity(long currentPage, long itemsPerPage, long totalPages, long totalItems, String entityType)
        {
            CurrentPage = currentPage;
            ItemsPerPage = itemsPerPage;
            TotalPages = totalPages;
            TotalItems = totalItems;
            ItemEntityType = entityType;
        }
    }
}
