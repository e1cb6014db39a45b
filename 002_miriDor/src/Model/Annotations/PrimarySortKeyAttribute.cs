using System;

namespace miriDor.Model.Annotations
{
    /// <summary>
    /// An attribute for any entity type that can be sorted. It specifies the primary key to query sorted entities.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    class PrimarySortKeyAttribute : Attribute
    {
        /// <summary>
        /// Ascending is used when no order is given.
        /// </summary>
        public PrimarySortKeyAttribute(SortKeyOrder order = SortKeyOrder.Ascending)
        {
            Order = order;
        }

        public SortKeyOrder Order { get; private set; }

        /// <summary>
        /// Any order other than Descending yields "ASC", which is also SQLite's default direction.
        /// </summary>
        public string SQLiteOrder
        {
            get
            {
                if (Order == SortKeyOrder.Descending)
                    return "DESC";
                else return "ASC";
            }
        }
    }
}
