using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The floor worked out from the held bills: which table has which order, the takeaway
    /// orders, and whether a bill may move to or merge into another table.</summary>
    public static class TableBoard
    {
        public enum MoveCheck { Ok, Same, Taken }
        public enum MergeCheck { Ok, Same, Empty }

        /// <summary>A held bill that sits on a floor table: not a plain park, not a delivery order,
        /// not takeaway.</summary>
        static bool AtTable(HeldOrder h)
        {
            if (h == null || h.Order != null) return false;
            string key = TableText.Key(h.Table);
            return key.Length > 0 && key != TableText.Key(L.T("takeaway"));
        }

        /// <summary>The tables 1..<paramref name="count"/>, each with its orders, then any other table a
        /// held bill names (a renamed table or one above the count) so no bill drops off the floor.</summary>
        public static List<WaiterSpot> Build(IList<HeldOrder> held, int count, int inCart)
        {
            List<WaiterSpot> spots = new List<WaiterSpot>();
            Dictionary<string, WaiterSpot> byKey = new Dictionary<string, WaiterSpot>();
            for (int i = 1; i <= count; i++)
            {
                string label = L.T("table_n", i);
                string key = TableText.Key(label);
                if (byKey.ContainsKey(key)) continue;
                WaiterSpot s = new WaiterSpot { Label = label };
                byKey[key] = s;
                spots.Add(s);
            }
            List<HeldOrder> sorted = new List<HeldOrder>(held ?? new List<HeldOrder>());
            sorted.Sort((a, b) => a.Time.CompareTo(b.Time));
            foreach (HeldOrder h in sorted)
            {
                if (!AtTable(h)) continue;
                string key = TableText.Key(h.Table);
                WaiterSpot s;
                if (!byKey.TryGetValue(key, out s))
                {
                    s = new WaiterSpot { Label = h.Table.Trim() };
                    byKey[key] = s;
                    spots.Add(s);
                }
                if (s.Held == null) s.Held = h;
                s.Orders++;
                s.Total += h.Total;
                if (inCart > 0 && h.No == inCart) s.InCart = true;
                if (h.PartOf > 0) s.InParts = true;
            }
            return spots;
        }

        /// <summary>Takeaway orders on hold, oldest first, leaving out the one in the cart.</summary>
        public static List<HeldOrder> Takeaway(IList<HeldOrder> held, int inCart)
        {
            List<HeldOrder> list = new List<HeldOrder>();
            if (held == null) return list;
            string take = TableText.Key(L.T("takeaway"));
            foreach (HeldOrder h in held)
            {
                if (h == null || h.Order != null || (inCart > 0 && h.No == inCart)) continue;
                if (TableText.Key(h.Table) == take) list.Add(h);
            }
            list.Sort((a, b) => a.Time.CompareTo(b.Time));
            return list;
        }

        /// <summary>The oldest held bill on that floor table, or null (free table, takeaway, blank).</summary>
        public static HeldOrder Find(IList<HeldOrder> held, string table)
        {
            if (held == null) return null;
            string key = TableText.Key(table);
            if (key.Length == 0 || key == TableText.Key(L.T("takeaway"))) return null;
            HeldOrder best = null;
            foreach (HeldOrder h in held)
            {
                if (!AtTable(h) || TableText.Key(h.Table) != key) continue;
                if (best == null || h.Time < best.Time) best = h;
            }
            return best;
        }

        /// <summary>May bill <paramref name="h"/> move to <paramref name="table"/>? Not to its own table, and
        /// not onto a table that has another bill (that is a merge).</summary>
        public static MoveCheck CheckMove(HeldOrder h, string table, IList<HeldOrder> held)
        {
            if (TableText.Same(h.Table, table)) return MoveCheck.Same;
            HeldOrder there = Find(Others(held, h), table);
            return there != null ? MoveCheck.Taken : MoveCheck.Ok;
        }

        /// <summary>May bill <paramref name="h"/> merge into the bill on <paramref name="table"/>?
        /// <paramref name="target"/> is that bill when there is one.</summary>
        public static MergeCheck CheckMerge(HeldOrder h, string table, IList<HeldOrder> held, out HeldOrder target)
        {
            target = null;
            if (TableText.Same(h.Table, table)) return MergeCheck.Same;
            target = Find(Others(held, h), table);
            return target == null ? MergeCheck.Empty : MergeCheck.Ok;
        }

        static List<HeldOrder> Others(IList<HeldOrder> held, HeldOrder h)
        {
            List<HeldOrder> list = new List<HeldOrder>();
            if (held == null) return list;
            foreach (HeldOrder o in held)
                if (o != null && o.No != h.No) list.Add(o);
            return list;
        }
    }
}
