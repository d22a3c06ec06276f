/*
 * Activates the license with a master key for a chosen package, and records a stamp of that
 * activation in the settings. Later checks, the activation form's text and reports all read that
 * stamp back. Activate builds the key from the tier code and this machine's request code and sends
 * it through License.Activate, then writes four activated_* settings. Unstamp blanks those
 * settings again. IsMaster honours the stamp only through MasterKey.StampApplies with the stored
 * and current machine codes, and StampText and ReportedBy both depend on that answer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // Activate by master key, that is all
    public static class MasterActivation
    {
        // delegated so they can be replaced in tests
        internal static Func<string> ReadClipboard = delegate { return System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : ""; };
        internal static Action ClearClipboard = delegate { System.Windows.Forms.Clipboard.Clear(); };

        // Feeds the master key through the very same activation a code would go
        // through, then stamps who and how.
        public static bool Activate(LicenseTier tier)
        {
            // The key is built from the tier code and this machine's request code; if
            // License.Activate rejects it, nothing is stamped and false is returned.
            string code = LicenseKeys.TierCode(tier);
            string machine = License.RequestCode();
            if (!License.Activate(License.KeyFor(machine, code))) return false;
            // By this point the license is already active, so a failure while stamping is only
            // logged and Activate still returns true.
            try
            {
                Store.Settings.Set("activated_by", "master");
                Store.Settings.Set("activated_at", Fmt.DateTime(Host.Clock.Now));
                // The tier is stored as its code so StampText can parse it back, and
                // activated_machine lets IsMaster tie the stamp to the machine it was made on.
                Store.Settings.Set("activated_tier", code);
                Store.Settings.Set("activated_machine", machine);
                Store.Settings.Save();
            }
            catch (Exception ex) { Store.Log(ex); }
            Store.Log("license: activated with the master key, package " + code + ", machine " + machine);
            return true;
        }

        // Clear the master stamp so a normal code can take over again
        public static void Unstamp()
        {
            try
            {
                // An empty activated_by means there is no stamp, so nothing is written or saved.
                if (Store.Settings.Get("activated_by", "").Length == 0) return;
                foreach (string key in new[] { "activated_by", "activated_at", "activated_tier", "activated_machine" })
                    Store.Settings.Set(key, "");
                Store.Settings.Save();
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        // the stamp counts only for the machine it names
        public static bool IsMaster()
        {
            try
            {
                LicenseStatus s = License.Current();
                // Any exception while reading the license or the settings yields false, so an
                // unreadable store never counts as a master activation.
                return MasterKey.StampApplies(
                    Store.Settings.Get("activated_by", ""),
                    Store.Settings.Get("activated_machine", ""),
                    s.RequestCode, s.Mode == LicenseMode.Trial);
            }
            catch { return false; }
        }

        // shown from the activation form only
        public static string StampText()
        {
            if (!IsMaster()) return "";
            LicenseTier tier;
            // A stored tier code that does not parse falls back to the tier of the current
            // license.
            if (!LicenseKeys.TryParseTierCode(Store.Settings.Get("activated_tier", ""), out tier))
                tier = License.Current().Tier;
            string at = Store.Settings.Get("activated_at", "");
            // Only the first ten characters of activated_at are shown, or the whole value if it is
            // shorter; the U+200E left-to-right marks keep that value in order inside
            // right-to-left text.
            return L.T("master_stamp", License.TierName(tier), "\u200E" + (at.Length >= 10 ? at.Substring(0, 10) : at) + "\u200E");
        }

        // "master" when the license carries a valid master key stamp, else empty
        public static string ReportedBy()
        {
            return IsMaster() ? "master" : "";
        }

        // Clear the clipboard when it still holds the typed master key.
        public static void ForgetClipboard(string typed)
        {
            try
            {
                if (string.IsNullOrEmpty(typed)) return;
                string clip = ReadClipboard();
                // The match ignores surrounding whitespace and letter case, so a clipboard holding
                // " abcd " matches a typed "ABCD"; a blank clipboard is left alone.
                if (clip != null && clip.Trim().Length > 0
                    && (clip.Trim() == typed.Trim()
                        || clip.Trim().ToUpperInvariant() == typed.Trim().ToUpperInvariant()))
                    ClearClipboard();
            }
            catch { }   // the clipboard can be busy
        }
    }

    // Demo/Normal/Plus/Master
    public class TierPickForm : Form
    {
        private static readonly Color Bronze = Color.FromArgb(150, 94, 52);
        /// <summary>
        /// _tier starts as Master, but Ask returns false unless a tier button was clicked, so
        /// callers must check the return value before using the tier.
        /// </summary>
        private LicenseTier _tier = LicenseTier.Master;
        private bool _ok;

        private TierPickForm()
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new Size(760, 300);
            Padding = new Padding(16);

            var panel = Ui.Table(1, 4);
            Ui.Rows(panel, 44f, 34f, 84f, 56f);
            panel.Controls.Add(Ui.Lbl(L.T("master_title"), 16f, true, ContentAlignment.MiddleCenter), 0, 0);
            Label note = Ui.Lbl(L.T("master_note"), 11f, false, ContentAlignment.MiddleCenter);
            note.ForeColor = Ui.Gray;
            panel.Controls.Add(note, 0, 1);

            var row = Ui.Table(4, 1);
            Ui.Cols(row, -25f, -25f, -25f, -25f);
            row.Controls.Add(Tier(LicenseTier.Demo, Bronze), 0, 0);
            row.Controls.Add(Tier(LicenseTier.Normal, Ui.Gray), 1, 0);
            row.Controls.Add(Tier(LicenseTier.Plus, Ui.Orange), 2, 0);
            row.Controls.Add(Tier(LicenseTier.Master, Ui.Blue), 3, 0);
            panel.Controls.Add(row, 0, 2);

            Button cancel = Ui.Btn(L.T("cancel"), 13f, Ui.Gray, Color.White,
                delegate { Close(); });
            cancel.Dock = DockStyle.Fill;
            panel.Controls.Add(cancel, 0, 3);
            Controls.Add(panel);
            // Setting CancelButton lets Escape close the form, which leaves _ok false.
            CancelButton = cancel;
        }

        private Button Tier(LicenseTier tier, Color color)
        {
            Button b = Ui.Btn(License.TierName(tier), 12.5f, color, Color.White,
                delegate { _tier = tier; _ok = true; Close(); });
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(6);
            return b;
        }

        public static bool Ask(IWin32Window owner, out LicenseTier tier)
        {
            using (TierPickForm f = new TierPickForm())
            {
                // ShowDialog blocks until a tier button or Cancel closes the form, and both fields
                // are read before the using block disposes it.
                f.ShowDialog(owner);
                tier = f._tier;
                return f._ok;
            }
        }
    }
}
