using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The kinds of work the order desk knows, each a template: its steps (in order, the ones a
    /// shop may switch off), the condition tags, the accessories a device comes in with, the
    /// garments with their measurements, and the days and warranty a job starts with. Every key
    /// is shown through the texts: job_tpl_*, job_s_*, job_tag_*, job_acc_*, job_g_*, job_m_*.
    /// </summary>
    public static class JobKeys
    {
        /// <summary>One template's defaults.</summary>
        public sealed class TemplateInfo
        {
            public string Code = "";
            /// <summary>The working steps in order; "collected" and "cancelled" follow every flow.</summary>
            public string[] Steps = new string[0];
            /// <summary>The steps a shop may switch off.</summary>
            public string[] Optional = new string[0];
            public string[] Tags = new string[0];
            public string[] Accessories = new string[0];
            public List<KeyValuePair<string, string[]>> Garments = new List<KeyValuePair<string, string[]>>();
            public int Days;
            public int WarrantyDays;
            public bool PieceTags;
        }

        /// <summary>The template codes, in the order the settings offer them.</summary>
        public static readonly string[] Templates = { "laundry", "repair", "tailoring" };

        /// <summary>The stages a job ends in (not on the board's working flow).</summary>
        public static readonly string[] Ends = { "collected", "cancelled" };

        /// <summary>Every step any template has, for the texts.</summary>
        public static readonly string[] AllSteps =
            { "received", "washing", "ironing", "diagnosis", "approval", "repairing", "cutting", "fitting", "sewing", "ready", "collected", "cancelled" };

        /// <summary>The template of a code; an unknown code gives laundry's.</summary>
        public static TemplateInfo Of(string code)
        {
            switch (code)
            {
                case "repair":
                    return new TemplateInfo
                    {
                        Code = "repair",
                        Steps = new[] { "received", "diagnosis", "approval", "repairing", "ready" },
                        Optional = new[] { "diagnosis", "approval" },
                        Tags = new[] { "scratched", "cracked", "dented", "water", "no_power" },
                        Accessories = new[] { "charger", "cable", "case", "sim", "memory_card", "battery", "box" },
                        Days = 3, WarrantyDays = 90, PieceTags = false
                    };
                case "tailoring":
                    var t = new TemplateInfo
                    {
                        Code = "tailoring",
                        Steps = new[] { "received", "cutting", "fitting", "sewing", "ready" },
                        Optional = new[] { "cutting", "fitting" },
                        Tags = new[] { "lining", "buttons", "zip", "embroidery" },
                        Accessories = new string[0],
                        Days = 7, WarrantyDays = 0, PieceTags = false
                    };
                    t.Garments.Add(new KeyValuePair<string, string[]>("shirt", new[] { "neck", "chest", "waist", "shoulder", "sleeve", "length" }));
                    t.Garments.Add(new KeyValuePair<string, string[]>("trousers", new[] { "waist", "hip", "thigh", "inseam", "length", "bottom" }));
                    t.Garments.Add(new KeyValuePair<string, string[]>("dress", new[] { "bust", "waist", "hip", "shoulder", "sleeve", "length" }));
                    t.Garments.Add(new KeyValuePair<string, string[]>("thobe", new[] { "neck", "chest", "shoulder", "sleeve", "length" }));
                    t.Garments.Add(new KeyValuePair<string, string[]>("abaya", new[] { "shoulder", "bust", "sleeve", "length" }));
                    return t;
                default:
                    return new TemplateInfo
                    {
                        Code = "laundry",
                        Steps = new[] { "received", "washing", "ironing", "ready" },
                        Optional = new[] { "washing", "ironing" },
                        Tags = new[] { "stain", "torn", "button_missing", "faded", "delicate" },
                        Accessories = new string[0],
                        Days = 2, WarrantyDays = 0, PieceTags = true
                    };
            }
        }

        /// <summary>True for a code of <see cref="Templates"/>.</summary>
        public static bool Known(string code) { return Array.IndexOf(Templates, code) >= 0; }
    }
}
