using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>Who a device code belongs to: the person whose HR file carries that code.</summary>
    public static class AttMapping
    {
        /// <summary>The active person with this device code, or null.</summary>
        public static StaffMember Resolve(string code, List<StaffMember> staff, List<HrEmployee> files)
        {
            string c = RawPunch.CleanCode(code);
            if (c.Length == 0 || files == null) return null;
            foreach (HrEmployee f in files)
            {
                if (f.DeviceCode.Length == 0 || RawPunch.CleanCode(f.DeviceCode) != c) continue;
                StaffMember m = StaffMember.Find(staff, f.StaffId);
                if (m != null && m.Active) return m;
            }
            return null;
        }

        static string[] Words(string s)
        {
            return (s ?? "").ToLowerInvariant().Split(new[] { ' ', '.', '-', '_', ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Active people without a device code whose name is like the name the device
        /// holds: the same name first, then names sharing a word. Only a suggestion.</summary>
        public static List<StaffMember> Suggest(string deviceName, List<StaffMember> staff, List<HrEmployee> files)
        {
            var exact = new List<StaffMember>();
            var near = new List<StaffMember>();
            string[] dn = Words(deviceName);
            if (dn.Length == 0 || staff == null) return exact;
            foreach (StaffMember m in staff)
            {
                if (!m.Active) continue;
                HrEmployee f = HrEmployee.Find(files, m.Id);
                if (f != null && f.DeviceCode.Length > 0) continue;
                string[] mn = Words(m.Name);
                if (string.Join(" ", mn) == string.Join(" ", dn)) { exact.Add(m); continue; }
                foreach (string w in dn)
                    if (w.Length >= 3 && Array.IndexOf(mn, w) >= 0) { near.Add(m); break; }
            }
            exact.AddRange(near);
            return exact;
        }
    }
}
