/*
 * Reads product rows for import from a sheet file or from a database table, and remembers column
 * mappings and the last connection in a small text file. A file goes through ProductFiles.Inspect
 * and FromFile. A database is opened with a connection string built by FileConnString or
 * OdbcConnString, listed with Tables or Sheets, and read with Read, which tries SelectForms in
 * turn and turns every cell into text. Both paths cap the row list at MaxRows + 1. RememberMap and
 * RememberConnection rewrite the whole memory file, and RecallMap and RecallConnection read it
 * back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Management;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZalteRio
{
    /// <summary>
    /// Imports products from a file or from a database instead of typing them in.
    /// Sheets are read directly or over OLE DB; a database is read over OLE DB or ODBC.
    /// The column mapping of every source and the last database connection are remembered.
    /// </summary>
    public static class Migrate
    {
        /// <summary>
        /// Row cap for every import. The lists carry one more row than this, the header or the
        /// source's own first row.
        /// </summary>
        public const int MaxRows = 20000;
        public const int BackupAbove = 200;

        // =====[ File ]=====

        /// <summary>
        /// A product file as an import source, cut to <see cref="MaxRows"/> rows after the header.
        /// Its own pictures are dropped; only pictures the store already has are kept.
        /// </summary>
        public static MigrateSource FromFile(string path)
        {
            MigrateSource s = new MigrateSource();
            s.Title = Path.GetFileName(path);
            // The key is lower-cased so the same path typed in another case recalls the same
            // remembered mapping.
            s.Key = "file:" + path.ToLowerInvariant();

            ImportFile f = ProductFiles.Inspect(path);
            if (!f.CanImport) throw new InvalidDataException(f.Message(L.IsArabic));
            // Pictures embedded in the file are discarded first. KeepKnownPictures then keeps only
            // references ProductFiles.HavePicture accepts.
            f.Pictures.Clear();
            f.KeepKnownPictures(ProductFiles.HavePicture);

            s.Table = f.Table;
            // Index 0 is the header, so up to MaxRows + 1 rows are kept. For example, 25000 rows
            // lose the 4999 from index 20001 on, leaving the header plus 20000 rows.
            if (s.Table.Count > MaxRows + 1)
            {
                s.Table.RemoveRange(MaxRows + 1, s.Table.Count - MaxRows - 1);
                s.Truncated = true;
            }
            return s;
        }

        // =====[ Connect ]=====

        /// <summary>Every OLE DB provider this machine lists, plus the ACE and Jet providers found registered.</summary>
        public static List<string> Providers()
        {
            List<string> have = new List<string>();
            // A failed enumeration is only logged, so the registry lookups below still run and can
            // still return providers.
            try
            {
                foreach (DataRow r in new OleDbEnumerator().GetElements().Rows)
                {
                    // Blank names and names already seen are skipped, so the list holds each
                    // provider once.
                    string name = Cell(r, "SOURCES_NAME");
                    if (name.Length > 0 && !have.Contains(name)) have.Add(name);
                }
            }
            catch (Exception ex)
            {
                Store.Log("Migrate: OLE DB enumeration failed - " + ex.Message);
            }

            // The enumeration may miss installed engines, so the well-known providers are looked up directly as well.
            foreach (string p in AceProviders)
                if (!have.Contains(p) && ProgIdExists(p)) have.Add(p);
            foreach (string p in JetProviders)
                if (!have.Contains(p) && ProgIdExists(p)) have.Add(p);
            return have;
        }

        /// <summary>
        /// Returns "" for a missing column, a null or DBNull value, or any error, so callers can
        /// test Length instead of catching.
        /// </summary>
        private static string Cell(DataRow r, string column)
        {
            try
            {
                object v = r[column];
                return v == null || v == DBNull.Value ? "" : v.ToString().Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// A ProgID counts as registered when HKEY_CLASSES_ROOT has its CLSID subkey. Any registry
        /// error counts as not registered.
        /// </summary>
        private static bool ProgIdExists(string progId)
        {
            try
            {
                using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(progId + @"\CLSID"))
                    return k != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Providers that can open <paramref name="path"/>: ACE for every file, the old Jet engine not for .xlsx, .xlsm or .accdb.</summary>
        public static List<string> ProvidersFor(string path)
        {
            // GetExtension result is lower-cased, so ".XLSX" and ".xlsx" are treated alike.
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            List<string> have = Providers();
            List<string> r = new List<string>();

            // ACE providers come first, in AceProviders order (16.0 before 12.0), and only if
            // Providers found them.
            foreach (string ace in AceProviders)
                if (have.Contains(ace)) r.Add(ace);

            // The Jet engine has no driver for the newer Excel and Access formats, so it is
            // offered only for other extensions.
            if (ext != ".xlsx" && ext != ".xlsm" && ext != ".accdb")
                foreach (string jet in JetProviders)
                    if (have.Contains(jet)) r.Add(jet);
            return r;
        }

        public static string FileConnString(string provider, string path)
        {
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            // HDR=NO returns the sheet's first row as data rather than as column names, and IMEX=1
            // reads mixed-type columns as text.
            if (ext == ".xlsx" || ext == ".xlsm")
                return "Provider=" + provider + ";Data Source=" + path + ";Extended Properties=\"Excel 12.0 Xml;HDR=NO;IMEX=1\";";
            if (ext == ".xls")
                return "Provider=" + provider + ";Data Source=" + path + ";Extended Properties=\"Excel 8.0;HDR=NO;IMEX=1\";";
            // For dBASE the data source is the folder holding the file, and each .dbf in it is a
            // table.
            if (ext == ".dbf")
                return "Provider=" + provider + ";Data Source=" + Path.GetDirectoryName(Path.GetFullPath(path)) + ";Extended Properties=\"dBASE IV\";";
            return "Provider=" + provider + ";Data Source=" + path + ";";
        }

        public static bool IsSheet(string path)
        {
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            return ext == ".xls" || ext == ".xlsx" || ext == ".xlsm";
        }

        // ---------- ODBC ----------

        /// <summary>Every ODBC driver installed for the machine or the user, sorted by name.</summary>
        public static List<string> OdbcDrivers()
        {
            List<string> list = new List<string>();
            // Machine drivers are read before user drivers. A user entry with a name already
            // listed is skipped, and the list is then sorted case-insensitively.
            ReadDriverKey(list, Registry.LocalMachine);
            ReadDriverKey(list, Registry.CurrentUser);
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        private static void ReadDriverKey(List<string> list, RegistryKey root)
        {
            try
            {
                using (RegistryKey k = root.OpenSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers"))
                {
                    if (k == null) return;
                    // Each value name under the key is a driver name. The unnamed default value
                    // and blank names are left out.
                    foreach (string name in k.GetValueNames())
                        if (!Fmt.IsBlank(name) && !string.Equals(name, "(Default)", StringComparison.OrdinalIgnoreCase)
                            && !list.Contains(name)) list.Add(name);
                }
            }
            catch (Exception ex)
            {
                Store.Log("Migrate: ODBC driver list - " + ex.Message);
            }
        }

        public static string OdbcConnString(string driver, string server, string database, string user, string pass)
        {
            string dr = driver ?? "";
            // Any driver whose name contains "SQL Server", in any case, takes the comma form of
            // host and port below.
            bool sqlServer = dr.IndexOf("SQL Server", StringComparison.OrdinalIgnoreCase) >= 0;
            StringBuilder sb = new StringBuilder();
            // A "}" in the driver name is removed so it cannot close the braced value early.
            sb.Append("Driver={").Append(dr.Replace("}", "")).Append("};");
            if (!Fmt.IsBlank(server))
            {
                // "host:port" is split into host and port; SQL Server gets them as "host,port", other drivers get a Port= entry.
                string host = server.Trim();
                string port = "";
                int colon = host.LastIndexOf(':');
                int colonPort;
                // The part after the last colon must parse as an integer and the colon must not be
                // first or last. For example, ":1433" and "host:" stay whole, and "db1:5432"
                // splits into db1 and 5432.
                if (colon > 0 && colon < host.Length - 1 && int.TryParse(host.Substring(colon + 1).Trim(), out colonPort))
                {
                    port = host.Substring(colon + 1).Trim();
                    host = host.Substring(0, colon).Trim();
                }
                // With a SQL Server driver, "db1:1433" becomes Server=db1,1433; with another
                // driver, it becomes Server=db1;Port=1433;.
                if (port.Length > 0 && sqlServer) sb.Append("Server=").Append(host).Append(",").Append(port).Append(";");
                else
                {
                    sb.Append("Server=").Append(host).Append(";");
                    if (port.Length > 0) sb.Append("Port=").Append(port).Append(";");
                }
            }
            if (!Fmt.IsBlank(database)) sb.Append("Database=").Append(database.Trim()).Append(";");
            if (!Fmt.IsBlank(user)) sb.Append("Uid=").Append(user.Trim()).Append(";");
            // The password is appended untrimmed, unlike the other values, so leading or trailing
            // spaces stay part of it.
            if (!Fmt.IsBlank(pass)) sb.Append("Pwd=").Append(pass).Append(";");
            return sb.ToString();
        }

        /// <summary>User tables as SCHEMA.NAME (the dbo schema left out), system tables dropped, sorted by name.</summary>
        public static List<string> Tables(IDbConnection c)
        {
            List<string> r = new List<string>();
            DataTable schema = null;
            // OLE DB and ODBC report tables through different schema calls. Any other connection
            // type yields an empty list.
            OleDbConnection ole = c as OleDbConnection;
            if (ole != null) schema = ole.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
            else
            {
                OdbcConnection od = c as OdbcConnection;
                if (od != null) schema = od.GetSchema("Tables");
            }
            if (schema == null) return r;

            foreach (DataRow row in schema.Rows)
            {
                // Rows whose type mentions SYSTEM or ACCESS TABLE are skipped, as are names
                // starting with MSys.
                string type = Cell(row, "TABLE_TYPE");
                if (type.IndexOf("SYSTEM", StringComparison.OrdinalIgnoreCase) >= 0
                    || type.IndexOf("ACCESS TABLE", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                string name = Cell(row, "TABLE_NAME");
                if (name.Length == 0 || name.StartsWith("MSys", StringComparison.OrdinalIgnoreCase)) continue;
                // ODBC names the schema column TABLE_SCHEM and OLE DB names it TABLE_SCHEMA.
                // Whichever is filled is used.
                string schemaName = Cell(row, "TABLE_SCHEM");
                if (schemaName.Length == 0) schemaName = Cell(row, "TABLE_SCHEMA");
                // For example, schema "sales" with table "items" gives "sales.items", while "dbo"
                // with "items" gives just "items".
                string shown = schemaName.Length > 0 && schemaName != "dbo" ? schemaName + "." + name : name;
                if (!r.Contains(shown)) r.Add(shown);
            }
            r.Sort(StringComparer.OrdinalIgnoreCase);
            return r;
        }

        public static List<string> Sheets(OleDbConnection c)
        {
            List<string> r = new List<string>();
            // A workbook's sheets show up as OLE DB tables.
            DataTable schema = c.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
            if (schema == null) return r;
            foreach (DataRow row in schema.Rows)
            {
                string name = Cell(row, "TABLE_NAME");
                if (name.Length == 0) continue;
                string bare = name.Trim('\'');
                // Only names ending in "$" are sheets, checked after stripping quotes from names
                // like 'My Sheet$'. Excel's built-in names starting with "_xlnm" are skipped, and
                // so are named ranges without "$".
                if (!bare.EndsWith("$") || bare.StartsWith("_xlnm")) continue;
                if (!r.Contains(name)) r.Add(name);
            }
            return r;
        }

        /// <summary>The same SELECT with the table name bare, then quoted in [], "" and `. Access rejects the bare form of a name that has spaces in it.</summary>
        public static string[] SelectForms(string table)
        {
            string bare = table.Trim('\'');
            // A sheet name stays one part because it may contain dots. Other names split on '.'
            // into schema and table, matching the SCHEMA.NAME form Tables returns.
            string[] parts = bare.EndsWith("$") ? new string[] { bare } : table.Split('.');
            string[] forms = new string[4];
            // Four quoting styles in order: none, brackets, double quotes and backticks.
            string[][] quotes = new string[][] { new string[] { "", "" }, new string[] { "[", "]" }, new string[] { "\"", "\"" }, new string[] { "`", "`" } };
            for (int q = 0; q < quotes.Length; q++)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < parts.Length; i++)
                {
                    if (i > 0) sb.Append('.');
                    string close = quotes[q][1];
                    // A closing quote inside a name is doubled to escape it. For example, a name
                    // with "]" in it becomes "]]" inside the brackets.
                    string part = close.Length > 0 ? parts[i].Replace(close, close + close) : parts[i];
                    sb.Append(quotes[q][0]).Append(part).Append(close);
                }
                // For "sales.items" the forms are sales.items, [sales].[items], "sales"."items"
                // and `sales`.`items`.
                forms[q] = "SELECT * FROM " + sb.ToString();
            }
            return forms;
        }

        public static List<string[]> Read(IDbConnection c, string table, bool useColumnNames, out bool truncated)
        {
            truncated = false;
            Exception error = null;
            // The first form that runs returns at once. Each failure is held, and the last one is
            // logged and rethrown once every form has failed.
            foreach (string sql in SelectForms(table))
            {
                try
                {
                    return ReadSql(c, sql, useColumnNames, out truncated);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }
            if (error != null) { Store.Log("Migrate: reading " + table + " - " + error.Message); throw error; }
            return new List<string[]>();
        }

        private static List<string[]> ReadSql(IDbConnection c, string sql, bool useColumnNames, out bool truncated)
        {
            truncated = false;
            List<string[]> rows = new List<string[]>();
            using (IDbCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                using (IDataReader rd = cmd.ExecuteReader())
                {
                    int n = rd.FieldCount;
                    // With useColumnNames, the field names form row 0, so data starts at row 1.
                    if (useColumnNames)
                    {
                        string[] heads = new string[n];
                        for (int i = 0; i < n; i++) heads[i] = rd.GetName(i);
                        rows.Add(heads);
                    }
                    while (rd.Read())
                    {
                        // The check runs before a row is added, so the list stops at MaxRows + 1
                        // rows. truncated is set only when yet another row exists; a source with
                        // exactly MaxRows + 1 rows reports false.
                        if (rows.Count > MaxRows) { truncated = true; break; }
                        string[] f = new string[n];
                        // Every field becomes text through Text, with DBNull turned to "" there.
                        for (int i = 0; i < n; i++) f[i] = Text(rd.IsDBNull(i) ? null : rd.GetValue(i));
                        rows.Add(f);
                    }
                }
            }
            return rows;
        }

        /// <summary>A value as text: numbers in invariant form, dates as dates, binary data as nothing.</summary>
        public static string Text(object v)
        {
            if (v == null || v == DBNull.Value) return "";
            // A DateTime at exactly midnight shows as yyyy-MM-dd, and any other time adds HH:mm.
            if (v is DateTime) return ((DateTime)v).TimeOfDay == TimeSpan.Zero ? ((DateTime)v).ToString("yyyy-MM-dd", Fmt.Inv) : ((DateTime)v).ToString("yyyy-MM-dd HH:mm", Fmt.Inv);
            // Numbers get at most four decimals in invariant form, so 12.50000 gives "12.5" and
            // 3.14159 gives "3.1416".
            if (v is decimal) return ((decimal)v).ToString("0.####", Fmt.Inv);
            if (v is double) return ((double)v).ToString("0.####", Fmt.Inv);
            if (v is float) return ((float)v).ToString("0.####", Fmt.Inv);
            if (v is bool) return (bool)v ? "1" : "0";
            // Binary values such as images become "" rather than a type name.
            if (v is byte[]) return "";
            return Store.Clean(v.ToString());
        }

        /// <summary>A copy of a connection string or message with the values of pwd= and password= starred out.</summary>
        public static string NoSecrets(string s)
        {
            if (s == null) return "";
            string[] keys = new string[] { "pwd", "password" };
            for (int k = 0; k < keys.Length; k++)
            {
                int at = 0;
                while (true)
                {
                    // The search runs on a lower-cased copy, so Pwd= and PASSWORD= are found too,
                    // while the case of the rest of s is kept.
                    int i = s.ToLowerInvariant().IndexOf(keys[k] + "=", at);
                    if (i < 0) break;
                    int start = i + keys[k].Length + 1;
                    int end = s.IndexOf(';', start);
                    if (end < 0) end = s.Length;
                    // The value runs up to the next ';' or to the end. For example,
                    // "Uid=sa;Pwd=abc;" becomes "Uid=sa;Pwd=***;".
                    s = s.Substring(0, start) + "***" + s.Substring(end);
                    // The search resumes after the three stars, so they are not matched again and
                    // the loop moves forward.
                    at = start + 3;
                }
            }
            return s;
        }

        public static void LogConnect(Exception ex)
        {
            // The full exception text, stack included, is logged with password values starred out.
            if (ex != null) Store.Log("migrate: " + NoSecrets(ex.ToString()));
        }

        /// <summary>A connection error short enough to show: secrets starred out, runs of spaces closed up, at most 300 characters.</summary>
        public static string Why(Exception ex)
        {
            string s = ex == null ? "" : NoSecrets(Store.Clean(ex.Message));
            while (s.IndexOf("  ") >= 0) s = s.Replace("  ", " ");
            // Longer messages keep their first 300 characters plus an ellipsis, 301 characters in
            // all.
            if (s.Length > 300) s = s.Substring(0, 300) + "…";
            return s;
        }

        // =====[ Remembered mappings ]=====

        // One line per source with its column mapping, and one line for the last database connection.
        private static string MemoryFile { get { return Path.Combine(Store.DataDir, "migrate.txt"); } }

        /// <summary>
        /// A missing file yields an empty list. A read error is logged and also yields an empty
        /// list.
        /// </summary>
        private static List<string> MemoryLines()
        {
            List<string> lines = new List<string>();
            try
            {
                if (File.Exists(MemoryFile)) lines.AddRange(File.ReadAllLines(MemoryFile, Encoding.UTF8));
            }
            catch (Exception ex) { Store.Log(ex); }
            return lines;
        }

        /// <summary>
        /// Blank lines and lines starting with "#" are dropped before the two header comment lines
        /// are written. A failed write is logged, not thrown.
        /// </summary>
        private static void WriteMemory(List<string> lines)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# SolsaTec: the last column mapping of every import source, and how to reach the last");
                sb.AppendLine("# database again. Passwords are never written here.");
                // Lines starting with "#" are filtered here, so the header lines read back with
                // the rest are not written twice.
                foreach (string ln in lines) if (!Fmt.IsBlank(ln) && !ln.StartsWith("#")) sb.AppendLine(ln);
                Store.WriteAtomic(MemoryFile, sb.ToString());
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        /// <summary>The last columns this source's own names meant, so a recurring source arrives already matched.</summary>
        public static Dictionary<string, string> RecallMap(string sourceKey)
        {
            Dictionary<string, string> r = new Dictionary<string, string>();
            if (Fmt.IsBlank(sourceKey)) return r;
            foreach (string ln in MemoryLines())
            {
                string[] f = ln.Split('\t');
                // Lines look like "MAP", the source key, then name=column fields, all separated by
                // tabs. Lines of other sources and CONN lines are skipped.
                if (f.Length < 2 || f[0] != "MAP" || f[1] != sourceKey) continue;
                for (int i = 2; i < f.Length; i++)
                {
                    int eq = f[i].LastIndexOf('=');
                    // Text before the last '=' is the name and text after it is the column. Fields
                    // without a name before '=' are ignored, and a later line for the same source
                    // overrides earlier keys.
                    if (eq > 0) r[f[i].Substring(0, eq)] = f[i].Substring(eq + 1);
                }
            }
            return r;
        }

        public static void RememberMap(string sourceKey, string[] header, string[] map)
        {
            if (Fmt.IsBlank(sourceKey) || header == null) return;
            StringBuilder sb = new StringBuilder();
            sb.Append("MAP\t").Append(sourceKey);
            List<string> saved = new List<string>();
            for (int i = 0; i < header.Length; i++)
            {
                // A header column whose map entry is missing or null is not remembered.
                string m = map != null && i < map.Length ? map[i] : null;
                if (m == null) continue;
                // Names pass through ProductIO.Norm with '=' removed, so the last '=' in a field
                // is the separator. The first column with a given normalized name wins.
                string name = ProductIO.Norm(header[i]).Replace("=", "");
                if (name.Length == 0 || saved.Contains(name)) continue;
                saved.Add(name);
                sb.Append('\t').Append(name).Append('=').Append(m);
            }
            List<string> lines = MemoryLines();
            List<string> kept = new List<string>();
            foreach (string ln in lines)
            {
                string[] f = ln.Split('\t');
                // The source's earlier MAP line is replaced, and the new one goes at the end of
                // the file.
                if (f.Length >= 2 && f[0] == "MAP" && f[1] == sourceKey) continue;
                kept.Add(ln);
            }
            kept.Add(sb.ToString());
            WriteMemory(kept);
        }

        // -----[ Database ]-----

        /// <summary>Kind, driver, server, database and user of the last database connection - never a password.</summary>
        public static string[] RecallConnection()
        {
            foreach (string ln in MemoryLines())
            {
                string[] f = ln.Split('\t');
                // The first CONN line with at least six tab fields wins. Without one, five empty
                // strings come back, so callers can index without null checks.
                if (f.Length >= 6 && f[0] == "CONN") return new string[] { f[1], f[2], f[3], f[4], f[5] };
            }
            return new string[] { "", "", "", "", "" };
        }

        public static void RememberConnection(string kind, string driver, string server, string database, string user)
        {
            List<string> lines = MemoryLines();
            List<string> kept = new List<string>();
            // Any earlier CONN line is dropped, so the file holds at most the one written here. No
            // password is stored.
            foreach (string ln in lines) if (!ln.StartsWith("CONN\t")) kept.Add(ln);
            kept.Add("CONN\t" + Store.Clean(kind) + "\t" + Store.Clean(driver) + "\t" + Store.Clean(server) + "\t" + Store.Clean(database) + "\t" + Store.Clean(user));
            WriteMemory(kept);
        }

        private static readonly string[] AceProviders = new string[] { "Microsoft.ACE.OLEDB.16.0", "Microsoft.ACE.OLEDB.12.0" };
        private static readonly string[] JetProviders = new string[] { "Microsoft.Jet.OLEDB.4.0" };
    }

    // =====[ Picking one option ]=====

    /// <summary>
    /// A plain list a cashier Tabs to and Enters on, instead of a combo box whose keys do their own
    /// thing. Returns the text picked, or null when nothing was picked.
    /// </summary>
    public class MigratePick : Form
    {
        private string _result;
        private readonly ListView _lv;

        /// <summary>
        /// Shows the list as a modal dialog. The result is null when the dialog closes through
        /// Cancel, Escape or the window's close box.
        /// </summary>
        public static string Ask(IWin32Window owner, string title, string head, List<string> options)
        {
            using (MigratePick f = new MigratePick(title, head, options))
            {
                f.ShowDialog(owner);
                return f._result;
            }
        }

        private MigratePick(string title, string head, List<string> options)
        {
            Ui.Setup(this, false);
            Text = title;
            ClientSize = new Size(560, 480);

            TableLayoutPanel grid = Ui.Table(1, 3);
            Ui.Rows(grid, new float[] { 44, -100, 56 });
            grid.Padding = new Padding(14);

            grid.Controls.Add(Ui.Lbl(head, 13, true, ContentAlignment.MiddleLeft), 0, 0);

            _lv = Ui.BigList(12.5f, 32);
            _lv.Columns.Add(head, 480);
            // Keeps the single column filling the list's width. The width-over-60 guard skips very
            // small sizes.
            _lv.Resize += delegate
            {
                if (_lv.ClientSize.Width > 60) _lv.Columns[0].Width = _lv.ClientSize.Width - 4;
            };
            _lv.DoubleClick += delegate { Take(); };
            foreach (string o in options) _lv.Items.Add(new ListViewItem(o));
            // The first option starts selected and focused, so the list begins with a pick ready.
            if (_lv.Items.Count > 0) { _lv.Items[0].Selected = true; _lv.Items[0].Focused = true; }
            grid.Controls.Add(_lv, 0, 1);

            TableLayoutPanel buttonsGrid = Ui.Table(3, 1);
            Ui.Cols(buttonsGrid, new float[] { -100, 180, 140 });
            Button ok = Ui.Btn(L.T("ok"), 14, Ui.Green, Color.White, delegate { Take(); });
            ok.Dock = DockStyle.Fill; ok.Margin = new Padding(4, 6, 4, 4);
            Button cancel = Ui.Btn(L.T("cancel"), 14, Ui.Gray, Color.White, delegate { Close(); });
            cancel.Dock = DockStyle.Fill; cancel.Margin = new Padding(4, 6, 4, 4);
            buttonsGrid.Controls.Add(ok, 1, 0); buttonsGrid.Controls.Add(cancel, 2, 0);
            grid.Controls.Add(buttonsGrid, 0, 2);

            Controls.Add(grid);
            // Escape presses Cancel, which closes without setting a result.
            CancelButton = cancel;
        }

        private void Take()
        {
            // Nothing happens unless exactly one row is selected, so OK with no selection leaves
            // the dialog open.
            if (_lv.SelectedItems.Count != 1) return;
            _result = _lv.SelectedItems[0].Text;
            Close();
        }
    }
}
