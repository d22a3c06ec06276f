using System;

namespace ZalteRio
{
    /// <summary>The life of a delivery order: new -> preparing -> out -> delivered, or returned while open.</summary>
    public static class OrderStatus
    {
        static readonly string[] Flow = { "new", "preparing", "out", "delivered" };

        /// <summary>Still in the queue: new, preparing or out (a blank status is new).</summary>
        public static bool IsOpen(string status)
        {
            string s = Norm(status);
            return s == "new" || s == "preparing" || s == "out";
        }

        /// <summary>Orders only move forward; an open order may also come back as returned.</summary>
        public static bool CanMove(string from, string to)
        {
            string f = Norm(from), t = Norm(to);
            if (!IsOpen(f)) return false;
            if (t == "returned") return true;
            int a = Array.IndexOf(Flow, f), b = Array.IndexOf(Flow, t);
            return a >= 0 && b > a;
        }

        static string Norm(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant();
            return s.Length == 0 ? "new" : s;
        }
    }
}
