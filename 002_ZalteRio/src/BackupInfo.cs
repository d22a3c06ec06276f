/*
 * Data holder for one backup: its path, write time, receipt and product counts, brand, which parts
 * it contains, completeness and cloud origin; Display labels it by time, or by file name when Time
 * was never set.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ZalteRio
{
    public class BackupInfo
    {
        public string Path = "";
        public DateTime Time;
        public int Receipts, Products;
        public string Brand    = "";     // whose till wrote this
        public bool HasSettings, HasProducts, HasCustomers, HasUsers, HasSales, Complete;
        public bool FromCloud;

        public string Display
        {
            get
            {
                return Time != DateTime.MinValue
                    ? Time.ToString("yyyy-MM-dd  HH:mm", Fmt.Inv)
                    : System.IO.Path.GetFileName(Path);
            }
        }
    }
}
