using System;
using System.Threading.Tasks;

namespace ZalteRio.Hr.Ports
{
    /// <summary>Where HR's money goes in the host: staff ledger entries and expenses. Each call
    /// gives back the id of what it wrote.</summary>
    public interface IHrMoney
    {
        Task<string> PostLedger(StaffEntry e, string byUser, string byName);
        Task<string> PostExpense(string branch, DateTime day, long amount, string category, string note, string byUser, string byName);
    }
}
