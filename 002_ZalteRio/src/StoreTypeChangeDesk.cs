using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Changing the kind of shop from the settings: the question before it, the modules
    /// that stay on because the new kind does not speak of them (the operator may switch them off
    /// at the same time), and the line that tells what was switched off.</summary>
    public static class StoreTypeChangeDesk
    {
        // Module switches no store type sets, with the text key of their name.
        private static readonly string[][] Modules =
        {
            new[] { "feat_cust_display", "feat_cust_display" }, new[] { "feat_pay_qr", "feat_pay_qr" },
            new[] { "feat_price_tiers", "feat_price_tiers" }, new[] { "feat_recipes", "feat_recipes" },
            new[] { "feat_lots", "feat_lots" }, new[] { "feat_purchasing", "feat_purchasing" },
            new[] { "feat_proc", "feat_proc" }, new[] { "feat_weight", "feat_weight" },
            new[] { "feat_delivery", "dlv_feat" }, new[] { "feat_staff", "stf_feat" },
            new[] { "feat_hr", "hr_switch_label" }, new[] { "feat_instal", "ins_feature" },
            new[] { "feat_jobs", "job_feature" }, new[] { "feat_remind", "rem_dk_feature" }
        };

        /// <summary>The question before the change: the new kind and what it turns on.</summary>
        public static string ConfirmText(StoreType chosen)
        {
            if (chosen == null) return "";
            string summary = StoreTypes.Summary(chosen);
            return L.T("store_type_change_confirm", chosen.Name,
                summary.Length == 0 ? L.T("store_type_nothing") : summary);
        }

        /// <summary>The modules on now that the new kind leaves as they are. With none, an empty
        /// list at once; otherwise the operator ticks those to switch off. Null when cancelled.</summary>
        public static List<string> AskOthers(IWin32Window owner, StoreType chosen)
        {
            List<string> on = Others(chosen);
            if (on.Count == 0) return new List<string>();
            using (Form f = new Form())
            {
                Ui.Setup(f, false);
                f.Text = L.T("store_type_change");
                f.BackColor = Ui.Panel;
                f.Padding = new Padding(16);
                f.ClientSize = new Size(560, Math.Min(640, 190 + 44 * on.Count));
                TableLayoutPanel root = Ui.Table(1, 3);
                Ui.Rows(root, 70, -100, 64);
                Label head = Ui.WrapLbl(L.T("store_type_others", chosen == null ? "" : chosen.Name), 12f, false, ContentAlignment.MiddleLeft);
                root.Controls.Add(head, 0, 0);
                FlowLayoutPanel list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
                List<CheckBox> boxes = new List<CheckBox>();
                foreach (string key in on)
                {
                    CheckBox cb = new OptionCheck(OptionHelp.IconOf(key));
                    cb.Text = L.T("store_type_switch_off", NameOf(key));
                    cb.UseMnemonic = false;
                    cb.Font = Ui.F(12f);
                    cb.Size = new Size(500, 40);
                    cb.Tag = key;
                    boxes.Add(cb);
                    list.Controls.Add(cb);
                }
                root.Controls.Add(list, 0, 1);
                TableLayoutPanel btns = Ui.Table(2, 1);
                Ui.Cols(btns, -50, -50);
                Button ok = Ui.Btn(L.T("ok"), 13f, Ui.Green, Color.White, delegate { f.DialogResult = DialogResult.OK; });
                ok.Dock = DockStyle.Fill;
                Button cancel = Ui.Btn(L.T("cancel"), 13f, Ui.Gray, Color.White, delegate { f.DialogResult = DialogResult.Cancel; });
                cancel.Dock = DockStyle.Fill;
                btns.Controls.Add(ok, 0, 0);
                btns.Controls.Add(cancel, 1, 0);
                root.Controls.Add(btns, 0, 2);
                f.Controls.Add(root);
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                List<string> off = new List<string>();
                foreach (CheckBox cb in boxes)
                    if (cb.Checked) off.Add((string)cb.Tag);
                return off;
            }
        }

        /// <summary>The modules switched on now that the kind's settings do not set.</summary>
        private static List<string> Others(StoreType chosen)
        {
            List<string> on = new List<string>();
            if (chosen == null || Store.Settings == null) return on;
            foreach (string[] m in Modules)
                if (!chosen.Profile.ContainsKey(m[0]) && Store.Settings.GetBool(m[0], false)) on.Add(m[0]);
            return on;
        }

        /// <summary>The line added to the "applied" message naming the modules switched off with
        /// the change; "" when none were.</summary>
        public static string AlsoOffText(List<string> off)
        {
            if (off == null || off.Count == 0) return "";
            List<string> names = new List<string>();
            foreach (string k in off) names.Add(NameOf(k));
            return "\n\n" + L.T("store_type_also_off", string.Join(L.IsRtl ? "، " : ", ", names.ToArray()));
        }

        private static string NameOf(string key)
        {
            foreach (string[] m in Modules)
                if (m[0] == key) return L.T(m[1]);
            return L.T(key);
        }
    }
}
