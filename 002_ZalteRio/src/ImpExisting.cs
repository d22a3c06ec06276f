/*
 * Holds the shop's current products, customers, suppliers and balances for Check to compare rows
 * against. FromLists fills the public lists and builds private lookup tables keyed by trimmed
 * barcode, normalised name or phone key. The lookups use the same Norm and PhoneKey that ImpEngine
 * uses when it finds repeats within the file. Where two records share a key, the first one passed
 * in wins.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>What the shop already holds, for an import to compare its rows against: the
    /// products, customers and suppliers, looked up by id, barcode, phone or name, and what
    /// each customer owes and each supplier is owed.</summary>
    public class ImpExisting
    {
        /// <summary>
        /// The public lists keep every non-null record passed to FromLists, including those that
        /// lost a lookup key to an earlier record.
        /// </summary>
        public List<Product> Products = new List<Product>();
        public List<Customer> Customers = new List<Customer>();
        public List<Supplier> Suppliers = new List<Supplier>();
        /// <summary>Balances by customer id and by supplier id.</summary>
        public Dictionary<string, decimal> CustomerBalances = new Dictionary<string, decimal>();
        public Dictionary<string, decimal> SupplierBalances = new Dictionary<string, decimal>();

        /// <summary>
        /// Barcodes compare without regard to case; the name and phone tables compare keys that
        /// Norm or PhoneKey have already prepared.
        /// </summary>
        readonly Dictionary<string, Product> _byBarcode = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Product> _productByName = new Dictionary<string, Product>(StringComparer.Ordinal);
        readonly Dictionary<string, Customer> _customerByPhone = new Dictionary<string, Customer>(StringComparer.Ordinal);
        readonly Dictionary<string, Customer> _customerByName = new Dictionary<string, Customer>(StringComparer.Ordinal);
        readonly Dictionary<string, Supplier> _supplierByName = new Dictionary<string, Supplier>(StringComparer.Ordinal);

        public static ImpExisting FromLists(IEnumerable<Product> products, IEnumerable<Customer> customers,
            IEnumerable<Supplier> suppliers, Dictionary<string, decimal> customerBalances,
            Dictionary<string, decimal> supplierBalances)
        {
            ImpExisting x = new ImpExisting();
            if (products != null)
                foreach (Product p in products)
                {
                    if (p == null) continue;
                    x.Products.Add(p);
                    // Both the unit barcode and the pack barcode lead to the same product; the
                    // first product holding a given code keeps it.
                    if (!Fmt.IsBlank(p.Barcode) && !x._byBarcode.ContainsKey(p.Barcode.Trim())) x._byBarcode[p.Barcode.Trim()] = p;
                    if (!Fmt.IsBlank(p.PackBarcode) && !x._byBarcode.ContainsKey(p.PackBarcode.Trim())) x._byBarcode[p.PackBarcode.Trim()] = p;
                    // A variant is found by its name and variant together, such as "cola 330ml".
                    string n = Norm(p.IsVariant ? p.Name + " " + p.Variant : p.Name);
                    if (n.Length > 0 && !x._productByName.ContainsKey(n)) x._productByName[n] = p;
                }
            if (customers != null)
                foreach (Customer c in customers)
                {
                    if (c == null) continue;
                    x.Customers.Add(c);
                    string ph = PhoneKey(c.Phone);
                    // Customers with no phone digits are not indexed by phone, but can still be
                    // found by name.
                    if (ph.Length > 0 && !x._customerByPhone.ContainsKey(ph)) x._customerByPhone[ph] = c;
                    string n = Norm(c.Name);
                    if (n.Length > 0 && !x._customerByName.ContainsKey(n)) x._customerByName[n] = c;
                }
            if (suppliers != null)
                foreach (Supplier s in suppliers)
                {
                    if (s == null) continue;
                    x.Suppliers.Add(s);
                    string n = Norm(s.Name);
                    if (n.Length > 0 && !x._supplierByName.ContainsKey(n)) x._supplierByName[n] = s;
                }
            if (customerBalances != null)
                foreach (KeyValuePair<string, decimal> kv in customerBalances) x.CustomerBalances[kv.Key ?? ""] = kv.Value;
            if (supplierBalances != null)
                foreach (KeyValuePair<string, decimal> kv in supplierBalances) x.SupplierBalances[kv.Key ?? ""] = kv.Value;
            return x;
        }

        /// <summary>A name compared without case, surrounding blanks or doubled spaces.</summary>
        public static string Norm(string name)
        {
            // Example: "  Corner   Shop " becomes "corner shop"; the loop repeats until no double
            // space is left.
            string t = (name ?? "").Trim().ToLowerInvariant();
            while (t.IndexOf("  ", StringComparison.Ordinal) >= 0) t = t.Replace("  ", " ");
            return t;
        }

        /// <summary>A phone compared by its last nine digits (so a number with or without its
        /// country code matches).</summary>
        public static string PhoneKey(string phone)
        {
            string d = PhoneRules.Digits(phone);
            // Example: "00123456789" keeps its last nine digits, "123456789", the same key as
            // "123456789" written alone. Numbers of nine digits or fewer are kept whole.
            return d.Length > 9 ? d.Substring(d.Length - 9) : d;
        }

        public Product ProductByBarcode(string code)
        {
            Product p;
            // Blank codes return null; the code is trimmed to match the trimmed keys.
            return !Fmt.IsBlank(code) && _byBarcode.TryGetValue(code.Trim(), out p) ? p : null;
        }

        public Product ProductByName(string name)
        {
            Product p;
            return _productByName.TryGetValue(Norm(name), out p) ? p : null;
        }

        public Customer CustomerByPhone(string phone)
        {
            Customer c;
            string k = PhoneKey(phone);
            // A key under 6 digits never matches, so short fragments cannot pick out a customer.
            return k.Length >= 6 && _customerByPhone.TryGetValue(k, out c) ? c : null;
        }

        public Customer CustomerByName(string name)
        {
            Customer c;
            return _customerByName.TryGetValue(Norm(name), out c) ? c : null;
        }

        public Supplier SupplierByName(string name)
        {
            Supplier s;
            return _supplierByName.TryGetValue(Norm(name), out s) ? s : null;
        }

        /// <summary>What a customer owes now (0 when nothing).</summary>
        public decimal CustomerBalance(string id)
        {
            decimal v;
            // A null id or an id with no entry reads as 0.
            return id != null && CustomerBalances.TryGetValue(id, out v) ? v : 0m;
        }

        /// <summary>What the shop owes a supplier now (0 when nothing).</summary>
        public decimal SupplierBalance(string id)
        {
            decimal v;
            return id != null && SupplierBalances.TryGetValue(id, out v) ? v : 0m;
        }
    }
}
