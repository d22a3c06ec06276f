/*
 * Holds the letterhead fields and turns them to and from a JSON object through JsonText. Read
 * starts from the shop's own name, address and phone, so a missing or unreadable setting still
 * gives a usable letterhead, and then lays over it whatever keys the JSON carries.
 */
using System;

namespace ZalteRio
{
    /// <summary>The top and foot of HR letters (setting hr_letterhead, JSON).</summary>
    public class Letterhead
    {
        public string Company = "";
        public string Address = "";
        public string Phone = "";
        public string Email = "";
        public string Signer = "";
        public string SignerTitle = "";
        public string Footer = "";

        public string Write()
        {
            return JsonText.Write(JsonText.Obj().Set("company", Company).Set("address", Address).Set("phone", Phone)
                .Set("email", Email).Set("signer", Signer).Set("signer_title", SignerTitle).Set("footer", Footer));
        }

        /// <summary>The stored letterhead; with none, the shop's name, address and phone from the settings.</summary>
        public static Letterhead Read(string json, string shopName, string shopAddress, string shopPhone)
        {
            // Nulls become empty strings, so none of these fields is null even when the JSON step
            // is skipped.
            var l = new Letterhead { Company = shopName ?? "", Address = shopAddress ?? "", Phone = shopPhone ?? "" };
            if (string.IsNullOrWhiteSpace(json)) return l;
            object o;
            // Malformed JSON returns the shop defaults instead of throwing.
            try { o = JsonText.Parse(json); } catch (Exception) { return l; }
            if (o == null) return l;
            // Company, address and phone pass the shop value as the fallback argument; the
            // remaining four fields get none.
            l.Company = JsonText.Str(o, "company", l.Company);
            l.Address = JsonText.Str(o, "address", l.Address);
            l.Phone = JsonText.Str(o, "phone", l.Phone);
            l.Email = JsonText.Str(o, "email");
            l.Signer = JsonText.Str(o, "signer");
            l.SignerTitle = JsonText.Str(o, "signer_title");
            l.Footer = JsonText.Str(o, "footer");
            return l;
        }
    }
}
