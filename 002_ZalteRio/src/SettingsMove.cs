using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Moving one machine's settings to another through the portal: the package format (a text
    /// head and named files), what of it this machine takes (the plan: machine-local keys,
    /// secrets and features the licence tier does not include stay out), and merging and
    /// un-merging the products and users it brings.
    ///
    /// Package:
    ///   SOLSATEC-MOVE 1
    ///   source=&lt;request code&gt;  shop=&lt;shop name&gt;  version=&lt;v&gt;  at=&lt;ISO&gt;  [target=&lt;request code&gt;]
    ///   (blank line)
    ///   FILE &lt;name&gt; &lt;byte count&gt; (newline) the bytes (newline)   ... once per file
    ///   END
    /// The source machine writes it without a target; the portal adds the target it computed
    /// for the machine that takes it.
    /// </summary>
    public static class SettingsMove
    {
        public const string Magic = "SOLSATEC-MOVE 1";
        private static readonly string[] GroupOrder = { "shop", "receipt", "tax", "features", "logo", "users", "products" };

        public sealed class Package
        {
            public string SourceCode = "";
            public string SourceShop = "";
            public string Version = "";
            public string At = "";
            public string Target = "";
            public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

            public string Text(string name)
            {
                byte[] b;
                return Files.TryGetValue(name, out b) ? Encoding.UTF8.GetString(b).TrimStart('\uFEFF') : null;
            }
        }

        public sealed class Plan
        {
            /// <summary>Settings to write: key → value.</summary>
            public Dictionary<string, string> Set = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>Settings left out: key → why (local, secret, tier).</summary>
            public Dictionary<string, string> Skipped = new Dictionary<string, string>(StringComparer.Ordinal);
            public List<string> Groups = new List<string>();
            public byte[] Logo;
            public List<Product> Products;
            public List<User> Users;
        }

        // ------------------------------------------------------------ the package

        public static byte[] Container(string sourceCode, string shop, string version, DateTime at, List<KeyValuePair<string, byte[]>> files)
        {
            MemoryStream ms = new MemoryStream();
            StringBuilder head = new StringBuilder();
            head.Append(Magic).Append('\n');
            head.Append("source=").Append(OneLine(sourceCode)).Append('\n');
            head.Append("shop=").Append(OneLine(shop)).Append('\n');
            head.Append("version=").Append(OneLine(version)).Append('\n');
            head.Append("at=").Append(Stamps.Iso(new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Local)))).Append('\n');
            head.Append('\n');
            Write(ms, head.ToString());
            if (files != null)
                foreach (KeyValuePair<string, byte[]> f in files)
                {
                    string name = OneLine(f.Key).Replace(' ', '_');
                    byte[] b = f.Value ?? new byte[0];
                    Write(ms, "FILE " + name + " " + b.Length.ToString(CultureInfo.InvariantCulture) + "\n");
                    ms.Write(b, 0, b.Length);
                    Write(ms, "\n");
                }
            Write(ms, "END\n");
            return ms.ToArray();
        }

        private static void Write(MemoryStream ms, string s) { byte[] b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }

        private static string OneLine(string s) { return (s ?? "").Replace('\r', ' ').Replace('\n', ' '); }

        /// <summary>Reads a package; anything that is not one throws FormatException.</summary>
        public static Package Parse(byte[] data)
        {
            if (data == null || data.Length < Magic.Length) throw new FormatException("empty package");
            int pos = 0;
            string first = Line(data, ref pos);
            if (first != Magic) throw new FormatException("not a settings package");
            Package pk = new Package();
            while (true)
            {
                if (pos >= data.Length) throw new FormatException("package head cut short");
                string l = Line(data, ref pos);
                if (l.Length == 0) break;
                int eq = l.IndexOf('=');
                if (eq <= 0) continue;
                string k = l.Substring(0, eq), v = l.Substring(eq + 1);
                if (k == "source") pk.SourceCode = v;
                else if (k == "shop") pk.SourceShop = v;
                else if (k == "version") pk.Version = v;
                else if (k == "at") pk.At = v;
                else if (k == "target") pk.Target = v;
            }
            while (true)
            {
                if (pos >= data.Length) throw new FormatException("package cut short");
                string l = Line(data, ref pos);
                if (l == "END") break;
                string[] f = l.Split(' ');
                int n;
                if (f.Length != 3 || f[0] != "FILE" || !int.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out n))
                    throw new FormatException("bad file line in the package");
                if (n < 0 || pos + n + 1 > data.Length) throw new FormatException("package file cut short");
                byte[] b = new byte[n];
                Buffer.BlockCopy(data, pos, b, 0, n);
                pos += n;
                if (data[pos] != (byte)'\n') throw new FormatException("bad file end in the package");
                pos++;
                if (f[1].IndexOf('/') >= 0 || f[1].IndexOf('\\') >= 0 || f[1].Contains("..")) throw new FormatException("bad file name in the package");
                pk.Files[f[1]] = b;
            }
            if (pk.SourceCode.Length == 0) throw new FormatException("the package names no source");
            return pk;
        }

        private static string Line(byte[] data, ref int pos)
        {
            int start = pos;
            while (pos < data.Length && data[pos] != (byte)'\n') pos++;
            string s = Encoding.UTF8.GetString(data, start, pos - start).TrimEnd('\r');
            if (pos < data.Length) pos++;
            return s;
        }

        // ------------------------------------------------------------ the plan

        /// <summary>
        /// What this machine takes from a package: every setting except the machine's own keys
        /// (printers, ports, link, cloud, mode...), the secrets and the features the current
        /// licence tier does not include; the logo, the users and (when sent) the products.
        /// </summary>
        public static Plan MakePlan(Package pk, LicenseTier tier)
        {
            Plan plan = new Plan();
            string settings = pk.Text("settings.txt");
            if (settings != null)
            {
                foreach (KeyValuePair<string, string> kv in SettingsStore.Pairs(settings.Split('\n')))
                {
                    string key = kv.Key, value = kv.Value;
                    if (CloudSettings.LocalOnly(key) || key == "mode") { plan.Skipped[key] = "local"; continue; }
                    if (CloudBackup.IsSecret(key)) { plan.Skipped[key] = "secret"; continue; }
                    if (key.StartsWith("feat_", StringComparison.Ordinal) && SettingsStore.Bool(value, false) && !LicenseKeys.Allows(tier, key))
                    { plan.Skipped[key] = "tier"; continue; }
                    plan.Set[key] = value;
                    AddGroup(plan, GroupOf(key));
                }
            }
            byte[] logo;
            if (pk.Files.TryGetValue("logo.png", out logo) && logo.Length > 0) { plan.Logo = logo; AddGroup(plan, "logo"); }
            string users = pk.Text("users.txt");
            if (users != null)
            {
                List<User> list = new List<User>();
                foreach (string line in users.Split('\n'))
                {
                    if (line.Trim().Length == 0) continue;
                    User u = Tsv.ParseUserLine(line.TrimEnd('\r'));
                    if (u != null && !string.IsNullOrEmpty(u.Name)) list.Add(u);
                }
                if (list.Count > 0) { plan.Users = list; AddGroup(plan, "users"); }
            }
            string products = pk.Text("products.txt");
            if (products != null)
            {
                List<string> lines = new List<string>();
                foreach (string l in products.Split('\n')) lines.Add(l.TrimEnd('\r'));
                List<Product> list = Tsv.ParseProducts(lines);
                if (list.Count > 0) { plan.Products = list; AddGroup(plan, "products"); }
            }
            plan.Groups.Sort(delegate(string a, string b) { return Array.IndexOf(GroupOrder, a).CompareTo(Array.IndexOf(GroupOrder, b)); });
            return plan;
        }

        private static void AddGroup(Plan plan, string g)
        {
            if (!plan.Groups.Contains(g)) plan.Groups.Add(g);
        }

        private static string GroupOf(string key)
        {
            if (key.StartsWith("receipt_", StringComparison.Ordinal) || key.StartsWith("invoice_", StringComparison.Ordinal)
                || key.StartsWith("print_", StringComparison.Ordinal)) return "receipt";
            if (key.StartsWith("vat_", StringComparison.Ordinal) || key.StartsWith("tax_", StringComparison.Ordinal)
                || key.StartsWith("service_", StringComparison.Ordinal)) return "tax";
            if (key.StartsWith("feat_", StringComparison.Ordinal)) return "features";
            return "shop";
        }

        /// <summary>The groups a move brought, in words ("the shop settings, the users").</summary>
        public static string GroupWords(List<string> groups)
        {
            List<string> words = new List<string>();
            foreach (string g in groups ?? new List<string>()) words.Add(L.T("sm_group_" + g));
            return string.Join(L.T("list_comma"), words.ToArray());
        }

        // ------------------------------------------------------------ users

        /// <summary>The users file as it may travel: every account with its password hash (so
        /// people can still sign in) but without the raw card number.</summary>
        public static string SafeUsersText(List<User> users)
        {
            List<User> copies = new List<User>();
            foreach (User u in users ?? new List<User>())
            {
                User c = Tsv.ParseUserLine(Tsv.UserLine(u));
                if (c == null) continue;
                c.Card = "";
                copies.Add(c);
            }
            return Tsv.UsersText(copies);
        }

        /// <summary>
        /// The accounts after a move: an incoming account with the name (or id) of one here
        /// replaces its role, rights and credentials (its id stays); the others are added, with a
        /// new id when theirs is taken.
        /// </summary>
        public static List<User> MergeUsers(List<User> current, List<User> incoming, out List<string> addedIds, out List<string> replaced)
        {
            addedIds = new List<string>();
            replaced = new List<string>();
            List<User> merged = new List<User>(current ?? new List<User>());
            foreach (User inc in incoming ?? new List<User>())
            {
                User same = merged.Find(delegate(User x) { return string.Equals((x.Name ?? "").Trim(), (inc.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase); })
                    ?? merged.Find(delegate(User x) { return x.Id == inc.Id && !string.IsNullOrEmpty(inc.Id); });
                if (same != null)
                {
                    int i = merged.IndexOf(same);
                    User copy = Tsv.ParseUserLine(Tsv.UserLine(inc));
                    copy.Id = same.Id;
                    if (string.IsNullOrEmpty(copy.Card)) copy.Card = same.Card;
                    merged[i] = copy;
                    replaced.Add(same.Id);
                    continue;
                }
                User add = Tsv.ParseUserLine(Tsv.UserLine(inc));
                if (string.IsNullOrEmpty(add.Id) || merged.Exists(delegate(User x) { return x.Id == add.Id; })) add.Id = Ids.New();
                merged.Add(add);
                addedIds.Add(add.Id);
            }
            return merged;
        }

        /// <summary>The accounts after an undo: the added ones go, the ones the move replaced
        /// come back from the saved copy.</summary>
        public static List<User> UndoUsers(List<User> current, List<User> saved, List<string> addedIds)
        {
            List<User> list = new List<User>();
            HashSet<string> added = new HashSet<string>(addedIds ?? new List<string>(), StringComparer.Ordinal);
            Dictionary<string, User> before = new Dictionary<string, User>(StringComparer.Ordinal);
            foreach (User u in saved ?? new List<User>()) if (!string.IsNullOrEmpty(u.Id)) before[u.Id] = u;
            foreach (User u in current ?? new List<User>())
            {
                if (added.Contains(u.Id)) continue;
                User b;
                list.Add(before.TryGetValue(u.Id, out b) ? b : u);
            }
            foreach (KeyValuePair<string, User> kv in before)
                if (!list.Exists(delegate(User x) { return x.Id == kv.Key; })) list.Add(kv.Value);
            return list;
        }

        // ------------------------------------------------------------ products

        /// <summary>
        /// The catalogue after a move: an incoming product with the id, or else the barcode, of
        /// one here overwrites its values (its id and stock stay); the others are added with no
        /// stock, with a new id when theirs is taken.
        /// </summary>
        public static List<Product> MergeProducts(List<Product> current, List<Product> incoming, out List<string> added, out List<string> overwritten)
        {
            added = new List<string>();
            overwritten = new List<string>();
            List<Product> merged = new List<Product>(current ?? new List<Product>());
            foreach (Product inc in incoming ?? new List<Product>())
            {
                Product same = merged.Find(delegate(Product x) { return !string.IsNullOrEmpty(inc.Id) && x.Id == inc.Id; });
                if (same == null && !string.IsNullOrEmpty(inc.Barcode))
                    same = merged.Find(delegate(Product x) { return (x.Barcode ?? "").Trim() == inc.Barcode.Trim(); });
                if (same != null)
                {
                    string id = same.Id;
                    decimal stock = same.Stock;
                    Product copy = CloudMap.CopyProduct(inc);
                    copy.Id = id;
                    copy.Stock = stock;
                    merged[merged.IndexOf(same)] = copy;
                    overwritten.Add(id);
                    continue;
                }
                Product add = CloudMap.CopyProduct(inc);
                if (string.IsNullOrEmpty(add.Id) || merged.Exists(delegate(Product x) { return x.Id == add.Id; })) add.Id = Ids.New();
                add.Stock = 0;
                merged.Add(add);
                added.Add(add.Id);
            }
            return merged;
        }

        /// <summary>The catalogue after an undo: the added products go and the saved copy's come
        /// back (stock as it is now is kept for products that stayed).</summary>
        public static List<Product> UndoProducts(List<Product> current, List<Product> saved, List<string> addedIds)
        {
            HashSet<string> added = new HashSet<string>(addedIds ?? new List<string>(), StringComparer.Ordinal);
            Dictionary<string, Product> before = new Dictionary<string, Product>(StringComparer.Ordinal);
            foreach (Product p in saved ?? new List<Product>()) if (!string.IsNullOrEmpty(p.Id)) before[p.Id] = p;
            List<Product> list = new List<Product>();
            foreach (Product p in current ?? new List<Product>())
            {
                if (added.Contains(p.Id)) continue;
                Product b;
                if (before.TryGetValue(p.Id, out b))
                {
                    Product back = CloudMap.CopyProduct(b);
                    back.Stock = p.Stock;
                    list.Add(back);
                }
                else list.Add(p);
            }
            foreach (KeyValuePair<string, Product> kv in before)
                if (!list.Exists(delegate(Product x) { return x.Id == kv.Key; })) list.Add(kv.Value);
            return list;
        }
    }
}
