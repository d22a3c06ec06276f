/*
 * Supplies the helper text and icons for the settings pages and the rights list. Why turns an
 * option key into its "why_" text, or null when there is none. IconOf and GroupIcon each normalise
 * a key and hand it to Find, which walks Rules in order and returns the icon id of the first word
 * found inside the key. Glyph turns that id into the symbol stored in Glyphs, and DrawGlyph paints
 * the symbol in grey in the control's leading edge. Rules and Glyphs are fixed static tables, and
 * every icon id that Rules can yield has an entry in Glyphs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>The small print of the settings pages and the rights list: the plain-words
    /// "why" sentence under an option, and the icon shown beside an option or a group.</summary>
    public static class OptionHelp
    {
        // Icon id -> the symbol drawn for it.
        private static readonly string[][] Glyphs =
        {
            new[] { "shop", "\u2302" }, new[] { "look", "\u25D0" }, new[] { "sell", "\u25A4" },
            new[] { "alert", "\u26A0" }, new[] { "update", "\u27F3" }, new[] { "tills", "\u21C4" },
            new[] { "printer", "\u2630" }, new[] { "drawer", "\u229F" }, new[] { "money", "\u00A4" },
            new[] { "scale", "\u2696" }, new[] { "web", "\u2295" }, new[] { "mail", "\u2709" },
            new[] { "lock", "\u26B7" }, new[] { "cloud", "\u2601" }, new[] { "star", "\u2605" },
            new[] { "tax", "%" }, new[] { "kitchen", "\u2668" }, new[] { "table", "\u25A6" },
            new[] { "people", "\u263A" }, new[] { "stock", "\u25A3" }, new[] { "support", "\u260E" },
            new[] { "device", "\u2328" }, new[] { "time", "\u25F7" }, new[] { "card", "\u25AD" },
            new[] { "gear", "\u2699" }
        };

        // The first rule whose word the key holds gives its icon; the order puts the narrow words
        // before the broad ones.
        private static readonly string[][] Rules =
        {
            new[] { "lang", "look" }, new[] { "look", "look" }, new[] { "theme", "look" }, new[] { "scale_title", "look" },
            new[] { "font", "look" },
            new[] { "update", "update" }, new[] { "alert", "alert" }, new[] { "warn", "alert" },
            new[] { "till", "tills" }, new[] { "link", "tills" },
            new[] { "cert", "lock" }, new[] { "https", "lock" }, new[] { "pass", "lock" }, new[] { "secret", "lock" },
            new[] { "secure", "lock" }, new[] { "pin", "lock" }, new[] { "token", "lock" }, new[] { "key", "lock" },
            new[] { "email", "mail" }, new[] { "smtp", "mail" }, new[] { "mail", "mail" },
            new[] { "summary", "mail" }, new[] { "telegram", "mail" },
            new[] { "drawer", "drawer" }, new[] { "pulse", "drawer" },
            new[] { "scale", "scale" }, new[] { "wgt", "scale" }, new[] { "weigh", "scale" },
            new[] { "print", "printer" }, new[] { "paper", "printer" }, new[] { "receipt", "printer" },
            new[] { "copies", "printer" }, new[] { "logo", "printer" }, new[] { "feed", "printer" },
            new[] { "_mm", "printer" }, new[] { "label", "printer" }, new[] { "invoice", "printer" },
            new[] { "web", "web" }, new[] { "url", "web" }, new[] { "port", "web" }, new[] { "http", "web" },
            new[] { "integrate", "cloud" }, new[] { "cloud", "cloud" }, new[] { "sync", "cloud" },
            new[] { "backup", "cloud" }, new[] { "phone_home", "support" },
            new[] { "pts", "star" }, new[] { "stp", "star" }, new[] { "point", "star" }, new[] { "stamp", "star" },
            new[] { "loyal", "star" },
            new[] { "tax", "tax" }, new[] { "vat", "tax" }, new[] { "eta", "tax" },
            new[] { "kitchen", "kitchen" }, new[] { "dmenu", "kitchen" }, new[] { "dlv", "kitchen" },
            new[] { "table", "table" }, new[] { "waiter", "table" }, new[] { "service", "table" },
            new[] { "hr", "people" }, new[] { "stf", "people" }, new[] { "user", "people" }, new[] { "right", "people" },
            new[] { "staff", "people" }, new[] { "shifts", "people" }, new[] { "exit", "people" },
            new[] { "stock", "stock" }, new[] { "sta_", "stock" }, new[] { "expir", "stock" }, new[] { "product", "stock" },
            new[] { "inventory", "stock" }, new[] { "cost", "stock" }, new[] { "proc", "stock" }, new[] { "pcd", "stock" },
            new[] { "held", "stock" }, new[] { "parties", "stock" }, new[] { "buying", "stock" },
            new[] { "support", "support" }, new[] { "phone", "support" },
            new[] { "device", "device" }, new[] { "pole", "device" }, new[] { "cust", "device" }, new[] { "chk", "device" },
            new[] { "checker", "device" }, new[] { "baud", "device" }, new[] { "serial", "device" },
            new[] { "time", "time" },
            new[] { "card", "card" }, new[] { "qr", "card" }, new[] { "pay", "money" }, new[] { "price", "money" },
            new[] { "discount", "money" }, new[] { "currency", "money" }, new[] { "credit", "money" },
            new[] { "money", "money" }, new[] { "ins_", "money" }, new[] { "rem_", "money" }, new[] { "rc_", "money" },
            new[] { "expenses", "money" }, new[] { "reports", "money" }, new[] { "drawer", "money" },
            new[] { "sell", "sell" }, new[] { "void", "sell" }, new[] { "return", "sell" }, new[] { "reprint", "sell" },
            new[] { "ask_amount", "sell" }, new[] { "hide_out", "sell" }, new[] { "alt_name", "sell" },
            new[] { "job", "sell" }, new[] { "modules", "gear" }, new[] { "feat", "gear" },
            new[] { "shop", "shop" }, new[] { "brand", "shop" }, new[] { "store", "shop" }, new[] { "address", "shop" },
            new[] { "name", "shop" }
        };

        /// <summary>The plain-words sentence that says why an option is there (text key
        /// "why_&lt;option key&gt;"); null when the option has none.</summary>
        public static string Why(string key)
        {
            // A blank or null key returns null at once, so no "why_" key is ever built from
            // nothing.
            if (Fmt.IsBlank(key)) return null;
            // The key is trimmed but its case is kept as it is, unlike IconOf, which lower-cases.
            string k = "why_" + key.Trim();
            // Only an option that has its own "why_" text gets a sentence; for every other option
            // the result is null.
            if (!L.Has(k)) return null;
            string text = L.T(k);
            // A text that exists but is blank also counts as no sentence.
            return Fmt.IsBlank(text) ? null : text;
        }

        /// <summary>The icon beside an option; null only for no option.</summary>
        public static string IconOf(string key)
        {
            // This is the only way to get null, because for any real key Find falls back to
            // "gear".
            if (Fmt.IsBlank(key)) return null;
            // The key is lower-cased because every rule word is lower case and Find compares
            // ordinally. For example, "Receipt_Copies" becomes "receipt_copies", which first meets
            // the rule "receipt" and gets "printer".
            return Find(key.Trim().ToLowerInvariant());
        }

        /// <summary>The icon of a group heading (its og_ key).</summary>
        public static string GroupIcon(string groupId)
        {
            if (Fmt.IsBlank(groupId)) return null;
            string g = groupId.Trim().ToLowerInvariant();
            // "og_rights_" is ten characters long. Stripping it matters because the rule "right"
            // (people) comes before most others. Without the strip, "og_rights_sell" would match
            // "right" and give "people". With it, "sell" goes on to the "sell" rule.
            if (g.StartsWith("og_rights_", StringComparison.Ordinal)) g = g.Substring(10);
            else if (g.StartsWith("og_", StringComparison.Ordinal)) g = g.Substring(3);
            // The stripped id goes through the same rule table as option keys, so a group and its
            // options tend to share an icon.
            return Find(g);
        }

        /// <summary>The symbol drawn for an icon id; "" for none.</summary>
        public static string Glyph(string iconId)
        {
            // A blank id draws nothing. Callers pass the id that IconOf or GroupIcon returned.
            if (Fmt.IsBlank(iconId)) return "";
            // This is a linear, case-sensitive match on the id column. Rules only yields ids that
            // appear here.
            foreach (string[] g in Glyphs)
                if (g[0] == iconId) return g[1];
            // An unknown id gives "", which DrawGlyph treats as nothing to draw.
            return "";
        }

        /// <summary>Draws an icon symbol in the leading 30 pixels of a control's bounds.</summary>
        internal static void DrawGlyph(Graphics g, string glyph, Rectangle bounds, Font near, bool rtl)
        {
            // An empty glyph leaves the control untouched, so callers can pass Glyph's "" straight
            // in.
            if (string.IsNullOrEmpty(glyph)) return;
            // The box is 26 pixels wide and set 2 pixels in from the leading edge. In a
            // right-to-left layout it sits at Right-28 to Right-2, otherwise at Left+2 to Left+28.
            // It keeps the control's full height so vertical centring lines up with the text.
            Rectangle box = new Rectangle(rtl ? bounds.Right - 28 : bounds.Left + 2, bounds.Top, 26, bounds.Height);
            // The symbol is drawn 5% larger than the neighbouring font. The temporary font is
            // disposed as soon as the text is drawn.
            using (Font f = new Font(Ui.FontFamily, near.SizeInPoints * 1.05f, FontStyle.Regular, GraphicsUnit.Point))
                TextRenderer.DrawText(g, glyph, f, box, Ui.Gray,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }

        /// <summary>
        /// Finds the first rule whose word occurs anywhere in the key as a substring, so table
        /// order decides ties. For example, "scale_title" is listed before "scale", so that key
        /// gets "look" and not "scale".
        /// </summary>
        private static string Find(string k)
        {
            foreach (string[] r in Rules)
                if (k.IndexOf(r[0], StringComparison.Ordinal) >= 0) return r[1];
            // A key that no rule matches gets the generic "gear" icon.
            return "gear";
        }
    }
}
