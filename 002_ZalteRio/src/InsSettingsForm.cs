/*
 * A modal settings dialog for instalments (whether a mark-up is allowed and the maximum payment
 * count) and for the deposits-and-VAT policy (the switch, how the mark-up is taxed and the CBE
 * rate). Starting values come from InsDesk.Dvt and Store.Settings, and nothing is written until
 * OK. The OK handler validates the CBE rate, stores the instalment values, asks for and records an
 * acknowledgement when the exempt treatment is newly chosen, rewrites the policy keys only when
 * something changed or the policy needs confirmation, and then saves. Cancel closes without
 * writing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // Settings.
    public sealed class InsSettingsForm : Form
    {
        private readonly CheckBox _markup;
        private readonly CheckBox _dvtOn;          // dvt_on
        private readonly NumericUpDown _max;
        private readonly ComboBox _mkTax;          // vat / exempt / cbe
        private readonly TextBox _cbe;             // dvt_cbe_rate

        public static void Open(IWin32Window owner)
        {
            using (InsSettingsForm f = new InsSettingsForm()) f.ShowDialog(owner);
        }

        // The explanation and legal basis shown under the switch.
        public static string HelpText()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string[] keys = new string[] { "dvt_help_1", "dvt_help_2", "dvt_help_3", "dvt_help_4", "dvt_help_5", "dvt_help_law" };
            for (int i = 0; i < keys.Length; i++) sb.Append(L.T(keys[i])).Append("\n\n");
            sb.Append(L.T("dvt_set_adviser"));
            return sb.ToString();
        }

        /// <summary>
        /// The order matches the combo items: index 0 is vat, 1 exempt and 2 cbe. The cbe item is
        /// the last one and is added only when offered, so an index always maps to the right code.
        /// </summary>
        private static readonly string[] MkCodes = new string[] { "vat", "exempt", "cbe" };

        private InsSettingsForm()
        {
            Ui.Setup(this);
            DvtPolicy pol = InsDesk.Dvt;
            // CBE is offered when it is either the country default or the current choice.
            bool cbeOn = pol.CountryDefaultMarkup == "cbe" || pol.MarkupTax == "cbe";
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            // A policy awaiting confirmation makes the form taller and row 4 grow from 30 to 110
            // pixels for the prompt text.
            ClientSize = new Size(720, pol.NeedsConfirm ? 620 : 540);
            Text = L.T("ins_settings");
            TableLayoutPanel t = Ui.Table(2, 10);
            Ui.Cols(t, -60, -40);
            Ui.Rows(t, 40, 60, 46, 40, pol.NeedsConfirm ? 110 : 30, 70, 44, 44, 60, -100);
            t.Padding = new Padding(12);
            Label h = Ui.Lbl(L.T("ins_feature"), 14, true, ContentAlignment.MiddleLeft);
            t.Controls.Add(h, 0, 0); t.SetColumnSpan(h, 2);

            // Instalments.
            _markup = new CheckBox { Text = L.T("ins_markup_allow"), Checked = Store.Settings.GetBool("ins_markup", false), Dock = DockStyle.Fill, Font = Ui.F(11) };
            t.Controls.Add(_markup, 0, 1); t.SetColumnSpan(_markup, 2);
            t.Controls.Add(Ui.Lbl(L.T("ins_max_label"), 11, false, ContentAlignment.MiddleLeft), 0, 2);
            _max = new NumericUpDown { Minimum = 1, Maximum = 60, Value = InsDesk.Max, Font = Ui.F(12), Width = 100 };
            t.Controls.Add(_max, 1, 2);

            // Deposits and VAT: the switch, the tax, the notice, the country help.
            Label dt = Ui.Lbl(L.T("dvt_set_title"), 13, true, ContentAlignment.MiddleLeft);
            t.Controls.Add(dt, 0, 3); t.SetColumnSpan(dt, 2);
            Label intro = Ui.Lbl(pol.NeedsConfirm ? L.T("dvt_prompt_title") + "\n" + L.T("dvt_prompt_text") : L.T("dvt_set_intro"), 9, pol.NeedsConfirm, ContentAlignment.TopLeft);
            if (pol.NeedsConfirm) intro.ForeColor = Ui.Orange;
            t.Controls.Add(intro, 0, 4); t.SetColumnSpan(intro, 2);
            _dvtOn = new CheckBox { Text = L.T("dvt_set_on") + "\n" + L.T("dvt_set_on_help"), Checked = pol.On, Dock = DockStyle.Fill, Font = Ui.F(10) };
            t.Controls.Add(_dvtOn, 0, 5); t.SetColumnSpan(_dvtOn, 2);
            t.Controls.Add(Ui.Lbl(L.T("dvt_set_markup"), 11, false, ContentAlignment.MiddleLeft), 0, 6);
            _mkTax = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.F(10), Dock = DockStyle.Fill };
            _mkTax.Items.Add(L.T("dvt_set_mk_vat"));
            _mkTax.Items.Add(L.T("dvt_set_mk_exempt"));
            if (cbeOn) _mkTax.Items.Add(L.T("dvt_set_mk_cbe"));
            // The stored choice wins; when it is empty the country default is used, and a code not
            // in MkCodes falls back to the first item, vat.
            int at = Array.IndexOf(MkCodes, pol.MarkupTax.Length > 0 ? pol.MarkupTax : pol.CountryDefaultMarkup);
            _mkTax.SelectedIndex = at >= 0 && at < _mkTax.Items.Count ? at : 0;
            t.Controls.Add(_mkTax, 1, 6);
            // the CBE rate, kept beside its choice
            t.Controls.Add(Ui.Lbl(L.T("dvt_set_cbe_rate"), 10, false, ContentAlignment.MiddleLeft), 0, 7);
            // The rate box is disabled unless CBE is offered, but OK still reads, validates and
            // compares its text.
            _cbe = new TextBox { Text = Store.Settings.Get("dvt_cbe_rate", ""), Font = Ui.F(11), Width = 100, Enabled = cbeOn };
            t.Controls.Add(_cbe, 1, 7);
            Label adv = Ui.Lbl(L.T("dvt_set_adviser") + "  " + L.T("dvt_set_country_default", L.T(pol.CountryDefaultOn ? "dvt_on_word" : "dvt_off_word")), 9, true, ContentAlignment.MiddleLeft);
            t.Controls.Add(adv, 0, 8);
            Button more = Ui.Btn(L.T("dvt_set_more"), 10, Ui.Gray, Color.White, delegate { BigMsg.Info(this, InsSettingsForm.HelpText()); });
            more.Dock = DockStyle.Fill;
            t.Controls.Add(more, 1, 8);

            FlowLayoutPanel p = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            Button ok = Ui.Btn(L.T("ok"), 13, Ui.Green, Color.White, delegate
            {
                // An invalid rate stops the handler before any setting is written, and the dialog
                // stays open.
                string cbeRaw = (_cbe.Text ?? "").Trim();
                if (DvtKeys.Invalid("dvt_cbe_rate", cbeRaw) != null) { BigMsg.Info(this, L.T("dvt_set_cbe_rate") + ": 0–100"); return; }
                Store.Settings.Set("ins_markup", _markup.Checked);
                Store.Settings.Set("ins_max", ((int)_max.Value).ToString(System.Globalization.CultureInfo.InvariantCulture));
                // The selected index is clamped into MkCodes, so -1 reads as vat.
                string code = MkCodes[Math.Max(0, Math.Min(MkCodes.Length - 1, _mkTax.SelectedIndex))];
                // An existing acknowledgement counts only when the stored policy is already exempt
                // and an acknowledgement is recorded; otherwise choosing exempt asks again.
                bool acky = pol.MarkupTax == "exempt" && pol.ExemptAck.Length > 0;
                if (code == "exempt" && !acky)
                {
                    // The acknowledgement of the exempt finance charge.
                    if (!BigMsg.Confirm(this, L.T("fx2_mk_ack"))) { BigMsg.Info(this, L.T("fx2_mk_ack_need")); return; }
                    // The acknowledgement record is built from today's date and the session name,
                    // and the log quotes the English prompt text.
                    string rec = DvtKeys.Ack(Host.Clock.Today, Session.Name);
                    Store.Settings.Set("dvt_exempt_ack", rec);
                    Store.Log("deposits and VAT: the instalment mark-up made an exempt finance charge with the acknowledgement " + rec + " (" + L.GetIn("fx2_mk_ack", "en") + ")");
                }
                else if (code != "exempt" && Store.Settings.Get("dvt_exempt_ack", "").Length > 0)
                    Store.Settings.Set("dvt_exempt_ack", "");
                // The stored rate is compared before it is overwritten. With no pending
                // confirmation and no change in switch, code or rate, nothing here is written and
                // dvt_confirmed keeps its old date.
                if (pol.NeedsConfirm || _dvtOn.Checked != pol.On || code != pol.MarkupTax || cbeRaw != Store.Settings.Get("dvt_cbe_rate", ""))
                {
                    Store.Settings.Set("dvt_on", _dvtOn.Checked);
                    Store.Settings.Set("dvt_markup_tax", code);
                    Store.Settings.Set("dvt_cbe_rate", cbeRaw);
                    Store.Settings.Set("dvt_confirmed", Fmt.Date(Host.Clock.Today));
                    Store.Log("deposits and VAT: dvt_on=" + (_dvtOn.Checked ? "1" : "0") + ", dvt_markup_tax=" + code + (cbeRaw.Length > 0 ? ", dvt_cbe_rate=" + cbeRaw : "") + " by " + Session.Name);
                }
                // A failed save is only logged; the dialog still closes with OK.
                try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
                DialogResult = DialogResult.OK;
            }); ok.Size = new Size(140, 44);
            Button cancel = Ui.Btn(L.T("cancel"), 13, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.Cancel; }); cancel.Size = new Size(140, 44);
            p.Controls.Add(ok); p.Controls.Add(cancel);
            t.Controls.Add(p, 0, 9); t.SetColumnSpan(p, 2);
            Controls.Add(t);
            AcceptButton = ok; CancelButton = cancel;
        }
    }
}
