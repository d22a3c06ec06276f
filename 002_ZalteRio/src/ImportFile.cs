using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// A file offered for a product import, as ImportFiles.Inspect found it: what kind it is, in
    /// what it came wrapped ("zip", "pmbak", "xlsx", "folder" or ""), its rows as a table (the
    /// header first), the products when it is one of the program's own lists, the pictures it
    /// carries (by the name the list gives them), and why it cannot be imported when it cannot.
    /// </summary>
    public class ImportFile
    {
        public string FileName = "";
        public string Wrapper = "";
        public ImportFileKind Kind = ImportFileKind.None;
        public List<string[]> Table = new List<string[]>();
        /// <summary>The products of a products.txt, a backup or the exported list; null for a plain table.</summary>
        public List<Product> Products;
        public Dictionary<string, byte[]> Pictures = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The text key saying why the file cannot be imported; "" when it can.</summary>
        public string Reason = "";

        public bool CanImport
        {
            get
            {
                if (Reason.Length > 0) return false;
                switch (Kind)
                {
                    case ImportFileKind.Table:
                    case ImportFileKind.OwnList:
                        return Table.Count >= 2;
                    case ImportFileKind.Own:
                    case ImportFileKind.Backup:
                        return Products != null && Products.Count > 0;
                    default:
                        return false;
                }
            }
        }

        /// <summary>A whole list of another till (a backup, a products.txt) or one bringing
        /// pictures: the owner is told what it brings before anything is written.</summary>
        public bool AskFirst
        {
            get { return CanImport && (Kind == ImportFileKind.Backup || Kind == ImportFileKind.Own || Pictures.Count > 0); }
        }

        static string Text(bool arabic, string key, params object[] args)
        {
            string t = arabic ? L.GetIn(key, "ar") : L.T(key);
            try { return args.Length == 0 ? t : string.Format(Fmt.Inv, t, args); }
            catch (FormatException) { return t; }
        }

        /// <summary>Why the file cannot be imported (or, when it can, what it is), in Arabic or
        /// in the till's language.</summary>
        public string Message(bool arabic)
        {
            if (Reason.Length > 0) return Text(arabic, Reason, FileName);
            return Text(arabic, "isn_ready", FileName, Products != null ? Products.Count : Math.Max(0, Table.Count - 1));
        }

        /// <summary>The question before a whole list comes in: how many products it adds and
        /// updates, and how many pictures it brings.</summary>
        public string Ask(bool arabic, int toAdd, int toUpdate)
        {
            string q = Text(arabic, Kind == ImportFileKind.Backup ? "isn_ask_backup" : "isn_ask", FileName, toAdd, toUpdate);
            if (Pictures.Count > 0) q += "\n" + Text(arabic, "isn_ask_pictures", Pictures.Count);
            return q;
        }

        /// <summary>
        /// Leaves only the pictures that are worth writing and the references that will work: a
        /// picture the till already has (by <paramref name="have"/>) is not written again, and a
        /// product's picture name that neither the file brings nor the till has is dropped.
        /// </summary>
        public void KeepKnownPictures(Func<string, bool> have)
        {
            if (have == null) return;
            foreach (string name in new List<string>(Pictures.Keys))
                if (have(name)) Pictures.Remove(name);
            if (Products != null)
                foreach (Product p in Products)
                    if (p != null && !Fmt.IsBlank(p.Image) && !Pictures.ContainsKey(p.Image.Trim()) && !have(p.Image.Trim())) p.Image = "";
            if (Table.Count > 1)
            {
                int col = Array.IndexOf(ProductIO.GuessMap(Table[0]), "image");
                if (col >= 0)
                    for (int r = 1; r < Table.Count; r++)
                    {
                        string[] row = Table[r];
                        if (row == null || col >= row.Length) continue;
                        string n = (row[col] ?? "").Trim();
                        if (n.Length > 0 && !Pictures.ContainsKey(n) && !have(n)) row[col] = "";
                    }
            }
        }

        /// <summary>What importing the file would do.</summary>
        public ProductIO.Plan Plan()
        {
            ProductIO.Plan plan;
            if ((Kind == ImportFileKind.Own || Kind == ImportFileKind.Backup) && Products != null)
            {
                plan = ProductIO.Build(ProductIO.Table(Products), ProductIO.Keys);
                // Another till's stock counts only for the products new here; the stock of a
                // product this till already has is its own.
                foreach (ProductIO.Row row in plan.Rows) if (row.Target != null) row.Values.Remove("stock");
            }
            else if (Table.Count > 0)
                plan = ProductIO.Build(Table, ProductIO.GuessMap(Table[0]));
            else plan = new ProductIO.Plan();
            plan.File = this;
            plan.Source = FileName;
            if (!CanImport && plan.Rows.Count == 0) plan.Errors.Add(Message(L.IsArabic));
            return plan;
        }
    }
}
