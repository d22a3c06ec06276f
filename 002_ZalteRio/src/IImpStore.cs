using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The import's door into the shop's own files (Store.ImportStore): the lists it
    /// changes and how they are saved, the stock, the opening balances it books, the checks an
    /// undo makes ("was this used since?") and its own history of batches.</summary>
    public interface IImpStore
    {
        List<Product> Products { get; }
        List<Customer> Customers { get; }
        List<Supplier> Suppliers { get; }
        void SaveProducts();
        void SaveCustomers();
        void SaveSuppliers();
        void MoveStock(Product p, decimal delta, string kind, string reference, string user);
        /// <summary>An opening balance a customer owes, booked at the given time.</summary>
        void AppendCredit(Customer c, decimal amount, string note, DateTime time);
        /// <summary>An opening balance owed to a supplier, booked at the given time.</summary>
        void AppendPayable(Supplier s, decimal amount, string note, DateTime time);
        List<CreditEntry> LoadCredit();
        List<PayableEntry> LoadPayables();
        /// <summary>Takes the lines the predicate picks out of the credit book (an undo).</summary>
        void DropCredit(Predicate<CreditEntry> drop);
        void DropPayables(Predicate<PayableEntry> drop);
        bool ProductUsedSince(string productId, DateTime since);
        bool CustomerOnSaleSince(string customerId, DateTime since);
        bool SupplierDeliveredSince(string supplierId, DateTime since);
        void SaveBatch(ImpBatch b);
        /// <summary>Every batch on record, newest first.</summary>
        List<ImpBatch> LoadBatches();
        void Log(string line);
    }
}
