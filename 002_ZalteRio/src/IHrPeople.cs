using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZalteRio.Hr.Ports
{
    /// <summary>The host's people: the staff list, the product's logins, and taking away a
    /// person's way in (their clock code, their login, or both).</summary>
    public interface IHrPeople
    {
        Task<List<StaffMember>> People();
        Task<Dictionary<string, HrLogin>> Logins();
        /// <summary>what: "code", "login" or "all"; gives back what was really removed.</summary>
        Task<List<string>> Revoke(string staffId, string what);
    }
}
