using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZalteRio.Hr.Ports
{
    /// <summary>The host's sales for labour and commission: by hour, by day and by cashier, and
    /// who sold on a day.</summary>
    public interface IHrSales
    {
        Task<List<HrSalesHour>> ByHour(string branch, DateTime from, DateTime to);
        Task<Dictionary<DateTime, HrSalesHour>> ByDay(string branch, DateTime from, DateTime to);
        Task<Dictionary<string, HrSalesCashier>> ByCashier(string branch, DateTime from, DateTime to);
        Task<HashSet<string>> SellingToday(string branch, DateTime day);
    }
}
