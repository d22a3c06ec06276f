/*
 * Supplies the wording of HR letters by kind and language and fills their placeholder fields. Of
 * is asked first and searches the shop's JSON for the exact language, then the base language, then
 * falls back to shipped text in the base language, then English, then an empty string. Fill is a
 * separate later step that replaces every given field by plain text substitution. Keys everywhere
 * have the form "kind.lang", such as "salary.en".
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The wording of HR letters. The shop's own wording (setting hr_letter_tpl, JSON
    /// {"kind.lang": text}) wins; otherwise the shipped English or Arabic text (other languages
    /// take English). Fields in braces are filled in when the letter is written: {name},
    /// {position}, {department}, {joined}, {start}, {nationality}, {salary}, {basic},
    /// {allowances}, {to}, {purpose}, {today}, {company}, {signer}, {signer_title},
    /// {level}, {day}, {facts}.
    /// </summary>
    public static class LetterTemplates
    {
        /// <summary>
        /// Five kinds, each in "en" and "ar". {department} follows {position} with no separator, so
        /// whatever value is passed supplies its own leading text; in the experience letters
        /// {start} closes the "from … to" span.
        /// </summary>
        static readonly Dictionary<string, string> Shipped = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "employment.en", "Date: {today}\nTo: {to}\n\nTo whom it may concern,\n\nThis is to certify that {name}, a {nationality} national, has been employed by {company} since {joined} and currently works with us as {position}{department}.\n\nThis letter is issued at the employee's request for the purpose of {purpose}, without any liability on the company.\n\nYours faithfully,\n{signer}\n{signer_title}" },
            { "employment.ar", "التاريخ: {today}\nإلى: {to}\n\nإلى من يهمه الأمر،\n\nنشهد بأن السيد/السيدة {name}، {nationality} الجنسية، يعمل لدى {company} منذ {joined}، ويشغل حالياً وظيفة {position}{department}.\n\nأعطيت هذه الشهادة بناءً على طلب الموظف لغرض {purpose}، دون أدنى مسؤولية على الشركة.\n\nوتفضلوا بقبول فائق الاحترام،\n{signer}\n{signer_title}" },
            { "salary.en", "Date: {today}\nTo: {to}\n\nTo whom it may concern,\n\nThis is to certify that {name}, a {nationality} national, is employed by {company} as {position} since {joined}, with a monthly salary of {salary} (basic {basic}, allowances {allowances}).\n\nThis certificate is issued at the employee's request for the purpose of {purpose}.\n\nYours faithfully,\n{signer}\n{signer_title}" },
            { "salary.ar", "التاريخ: {today}\nإلى: {to}\n\nإلى من يهمه الأمر،\n\nنشهد بأن السيد/السيدة {name}، {nationality} الجنسية، يعمل لدى {company} بوظيفة {position} منذ {joined}، ويتقاضى راتباً شهرياً قدره {salary} (الأساسي {basic}، البدلات {allowances}).\n\nأعطيت هذه الشهادة بناءً على طلب الموظف لغرض {purpose}.\n\nوتفضلوا بقبول فائق الاحترام،\n{signer}\n{signer_title}" },
            { "experience.en", "Date: {today}\n\nTo whom it may concern,\n\nThis is to certify that {name} worked with {company} as {position} from {joined} to {start}.\n\nDuring this time we found them dedicated and reliable, and we wish them every success.\n\nYours faithfully,\n{signer}\n{signer_title}" },
            { "experience.ar", "التاريخ: {today}\n\nإلى من يهمه الأمر،\n\nنشهد بأن السيد/السيدة {name} عمل لدى {company} بوظيفة {position} من {joined} إلى {start}.\n\nوقد عرفناه خلال هذه المدة مخلصاً وأهلاً للثقة، ونتمنى له التوفيق.\n\nوتفضلوا بقبول فائق الاحترام،\n{signer}\n{signer_title}" },
            { "noc.en", "Date: {today}\nTo: {to}\n\nNo objection certificate\n\n{company} has no objection to {name}, our {position}, applying for {purpose}. This letter does not change the terms of their employment.\n\nYours faithfully,\n{signer}\n{signer_title}" },
            { "noc.ar", "التاريخ: {today}\nإلى: {to}\n\nشهادة عدم ممانعة\n\nلا تمانع {company} في تقدم السيد/السيدة {name}، {position} لدينا، بطلب {purpose}. ولا تغير هذه الرسالة شيئاً من شروط عمله.\n\nوتفضلوا بقبول فائق الاحترام،\n{signer}\n{signer_title}" },
            { "warning.en", "Date: {today}\nTo: {name}, {position}\n\nSubject: {level} warning\n\nOn {day} the following took place:\n{facts}\n\nThis conduct does not meet what is expected of you. Please take this {level} warning as notice that a repeat may lead to further disciplinary action under the company's rules and the labour law.\n\n{signer}\n{signer_title}\n\nReceived by the employee: ______________" },
            { "warning.ar", "التاريخ: {today}\nإلى: {name}، {position}\n\nالموضوع: إنذار {level}\n\nبتاريخ {day} حدث ما يلي:\n{facts}\n\nإن هذا التصرف لا يتفق مع ما هو مطلوب منك. يرجى اعتبار هذا الإنذار {level} تنبيهاً بأن تكراره قد يؤدي إلى إجراءات تأديبية أخرى وفق لائحة الشركة وقانون العمل.\n\n{signer}\n{signer_title}\n\nاستلم الموظف: ______________" },
        };

        /// <summary>The text of a kind of letter in a language.</summary>
        public static string Of(string json, string kind, string lang)
        {
            // A null or empty language means English.
            string l = string.IsNullOrEmpty(lang) ? "en" : lang;
            // Any code starting with lowercase "ar" (such as "ar-AE") maps to "ar"; the comparison
            // is ordinal, so "AR" keeps its own value. Other codes stay as they are, so "fr" finds
            // no shipped text and falls to English.
            string baseLang = l.StartsWith("ar", StringComparison.Ordinal) ? "ar" : l;
            if (!string.IsNullOrWhiteSpace(json))
            {
                // A setting that fails to parse is ignored and the shipped wording is used.
                try
                {
                    object o = JsonText.Parse(json);
                    // Example: kind "salary" and lang "ar-AE" try "salary.ar-AE", then
                    // "salary.ar"; with lang "ar" the same key is tried twice.
                    foreach (string k in new[] { kind + "." + l, kind + "." + baseLang })
                    {
                        string t = JsonText.Str(o, k);
                        // An empty text in the shop's setting counts as absent, so the shipped
                        // wording is used.
                        if (t.Length > 0) return t;
                    }
                }
                catch (Exception) { }
            }
            string s;
            // The shipped lookup uses the base language, never the full code, so "ar-AE" finds
            // "salary.ar".
            if (Shipped.TryGetValue(kind + "." + baseLang, out s)) return s;
            if (Shipped.TryGetValue(kind + ".en", out s)) return s;
            // Only reached for a kind with no shipped English text.
            return "";
        }

        /// <summary>The text with each {field} replaced; fields not given stay as they are.</summary>
        public static string Fill(string text, Dictionary<string, string> fields)
        {
            string s = text ?? "";
            // Each given key is replaced everywhere, case-sensitively, and a null value becomes
            // "". Example: "Dear {name}, {facts}" with only name="Sam" gives "Dear Sam, {facts}".
            // Passes run in the dictionary's enumeration order, so a value that itself contains a
            // brace field can be replaced by a later pass.
            foreach (var kv in fields) s = s.Replace("{" + kv.Key + "}", kv.Value ?? "");
            return s;
        }
    }
}
