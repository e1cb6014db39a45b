// Stand-in for Redemption (Interop.Redemption): MAPI tables (a folder's contents, a message's
// recipients) over the in-memory mailbox, with columns, sorting, a cursor, and restrictions (AND,
// property comparison, property exists) used both to restrict the table and to find rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Redemption
{
    internal interface IRestriction
    {
        bool Matches(Func<int, object> row);
    }

    public class MAPITable
    {
        readonly Func<List<Func<int, object>>> source;
        List<Func<int, object>> rows;
        int cursor;
        int[] columns = { Tags.PR_ENTRYID };
        int[] sortTags;
        bool[] sortDescending;
        IRestriction restriction;
        TableFilter filter;

        internal MAPITable(Func<List<Func<int, object>>> source)
        {
            this.source = source;
        }

        /// <summary>The rows as they are now (restricted and sorted), read once until the view changes.</summary>
        internal List<Func<int, object>> Rows
        {
            get
            {
                if (rows == null)
                {
                    var all = source();
                    if (restriction != null)
                        all = all.Where(r => restriction.Matches(r)).ToList();
                    if (sortTags != null)
                    {
                        IOrderedEnumerable<Func<int, object>> sorted = null;
                        for (int i = 0; i < sortTags.Length; i++)
                        {
                            int tag = sortTags[i];
                            Func<Func<int, object>, object> key = r => r(tag);
                            bool desc = sortDescending[Math.Min(i, sortDescending.Length - 1)];
                            if (sorted == null)
                                sorted = desc ? all.OrderByDescending(key, ValueComparer.Instance) : all.OrderBy(key, ValueComparer.Instance);
                            else
                                sorted = desc ? sorted.ThenByDescending(key, ValueComparer.Instance) : sorted.ThenBy(key, ValueComparer.Instance);
                        }
                        all = sorted.ToList();
                    }
                    rows = all;
                }
                return rows;
            }
        }

        internal void Restrict(IRestriction r)
        {
            restriction = r;
            rows = null;
            cursor = 0;
        }

        internal int Cursor
        {
            get { return cursor; }
            set { cursor = value; }
        }

        /// <summary>The filter used to restrict the table or to find rows in it.</summary>
        public TableFilter Filter
        {
            get { return filter ?? (filter = new TableFilter(this)); }
        }

        /// <summary>The property tags each row holds, in order (an int[], or a single tag).</summary>
        public object Columns
        {
            get { return columns; }
            set { columns = Ints(value); }
        }

        public void Sort(object Columns, object Descending = null)
        {
            sortTags = Ints(Columns);
            sortDescending = Descending is IEnumerable && !(Descending is string)
                ? ((IEnumerable)Descending).Cast<object>().Select(Convert.ToBoolean).ToArray()
                : new[] { Descending != null && !(Descending is System.Reflection.Missing) && Convert.ToBoolean(Descending) };
            rows = null;
            cursor = 0;
        }

        static int[] Ints(object value)
        {
            if (value is IEnumerable && !(value is string))
                return ((IEnumerable)value).Cast<object>().Select(Tags.Resolve).ToArray();
            return new[] { Tags.Resolve(value) };
        }

        public int RowCount
        {
            get { return Rows.Count; }
        }

        public void GoToFirst()
        {
            cursor = 0;
        }

        internal object[] Row(int index)
        {
            var r = Rows[index];
            return columns.Select(tag => Variant.ToRdo(r(tag))).ToArray();
        }

        /// <summary>Up to Count rows from the cursor on (each an object[] of the columns); null at the end.</summary>
        public dynamic GetRows(int Count)
        {
            int n = Math.Min(Count, Rows.Count - cursor);
            if (n <= 0)
                return null;
            var result = new object[n];
            for (int i = 0; i < n; i++)
                result[i] = Row(cursor + i);
            cursor += n;
            return result;
        }

        /// <summary>The row at the cursor (after FindFirst / FindNext: the row found), or null.</summary>
        public object GetRow()
        {
            return cursor >= 0 && cursor < Rows.Count ? Row(cursor) : null;
        }
    }

    /// <summary>Orders property values: missing first, then by value.</summary>
    internal sealed class ValueComparer : IComparer<object>
    {
        public static readonly ValueComparer Instance = new ValueComparer();

        public int Compare(object x, object y)
        {
            if (x == null || y == null)
                return x == null ? (y == null ? 0 : -1) : 1;
            if (x is string || y is string)
                return string.Compare(Convert.ToString(x, CultureInfo.InvariantCulture), Convert.ToString(y, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            if (x is DateTime && y is DateTime)
                return ((DateTime)x).ToUniversalTime().CompareTo(((DateTime)y).ToUniversalTime());
            if (x is byte[] && y is byte[])
                return string.CompareOrdinal(Variant.Hex((byte[])x), Variant.Hex((byte[])y));
            if (x is IConvertible && y is IConvertible && !(x is DateTime) && !(y is DateTime))
                return Convert.ToDouble(x, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(y, CultureInfo.InvariantCulture));
            return string.CompareOrdinal(Convert.ToString(x, CultureInfo.InvariantCulture), Convert.ToString(y, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>A table's filter: one restriction (SetKind) used by Restrict or by FindFirst / FindNext.</summary>
    public class TableFilter
    {
        readonly MAPITable table;
        IRestriction root;

        internal TableFilter(MAPITable table)
        {
            this.table = table;
        }

        public void Clear()
        {
            root = null;
        }

        /// <summary>Makes the filter's restriction one of the given kind and returns it to be filled in.</summary>
        public object SetKind(RestrictionKind Kind)
        {
            root = Restrictions.New(Kind);
            return root;
        }

        /// <summary>Restricts the table to the rows matching the filter.</summary>
        public void Restrict()
        {
            table.Restrict(root);
        }

        public bool FindFirst(bool Forward)
        {
            return Find(Forward ? 0 : table.Rows.Count - 1, Forward);
        }

        public bool FindNext(bool Forward)
        {
            return Find(table.Cursor + (Forward ? 1 : -1), Forward);
        }

        bool Find(int start, bool forward)
        {
            var rows = table.Rows;
            for (int i = start; i >= 0 && i < rows.Count; i += forward ? 1 : -1)
            {
                if (root == null || root.Matches(rows[i]))
                {
                    table.Cursor = i;
                    return true;
                }
            }
            table.Cursor = forward ? rows.Count : -1;
            return false;
        }
    }

    internal static class Restrictions
    {
        public static IRestriction New(RestrictionKind kind)
        {
            switch (kind)
            {
                case RestrictionKind.RES_AND:
                    return new RestrictionAnd();
                case RestrictionKind.RES_PROPERTY:
                    return new RestrictionProperty();
                case RestrictionKind.RES_EXIST:
                    return new RestrictionExist();
                default:
                    throw new NotSupportedException("Restriction kind " + kind);
            }
        }
    }

    /// <summary>All of its sub-restrictions must match.</summary>
    public class RestrictionAnd : IRestriction
    {
        readonly List<IRestriction> items = new List<IRestriction>();

        internal RestrictionAnd()
        {
        }

        /// <summary>Adds a sub-restriction of the given kind and returns it to be filled in.</summary>
        public object Add(RestrictionKind Kind)
        {
            var r = Restrictions.New(Kind);
            items.Add(r);
            return r;
        }

        bool IRestriction.Matches(Func<int, object> row)
        {
            return items.All(r => r.Matches(row));
        }
    }

    /// <summary>Compares a property with a value (a missing property never matches).</summary>
    public class RestrictionProperty : IRestriction
    {
        internal RestrictionProperty()
        {
        }

        public int ulPropTag { get; set; }

        public PropsRelop relop { get; set; }

        public object lpProp { get; set; }

        bool IRestriction.Matches(Func<int, object> row)
        {
            object value = row(ulPropTag);
            object wanted = Variant.ToStored(lpProp);
            if (value == null || wanted == null)
                return false;
            int cmp = ValueComparer.Instance.Compare(value, wanted);
            switch (relop)
            {
                case PropsRelop.RELOP_LT: return cmp < 0;
                case PropsRelop.RELOP_LE: return cmp <= 0;
                case PropsRelop.RELOP_GT: return cmp > 0;
                case PropsRelop.RELOP_GE: return cmp >= 0;
                case PropsRelop.RELOP_EQ: return cmp == 0;
                default: return cmp != 0;
            }
        }
    }

    /// <summary>The property is present.</summary>
    public class RestrictionExist : IRestriction
    {
        internal RestrictionExist()
        {
        }

        public int ulPropTag { get; set; }

        bool IRestriction.Matches(Func<int, object> row)
        {
            return row(ulPropTag) != null;
        }
    }
}
