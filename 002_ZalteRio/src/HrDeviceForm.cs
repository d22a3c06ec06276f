/*
 * Edits one attendance device record together with a bridge connection record stored under the
 * same Id. The constructor looks up both records, builds the layout and fills the controls. Save
 * stores the device first through HrDesk.PutDevice. When the route is "bridge", it then validates
 * the bridge fields and saves them through HrBridge. Stored key and password are never put back
 * into their boxes: a "kept" placeholder stands in, and an empty value on save keeps the old
 * secret. Edit runs the form modally and returns Saved so the caller knows whether anything
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZalteRio.Devices;

namespace ZalteRio {
    /// <summary>Edits one attendance device and its bridge connection.</summary>
    public class HrDeviceForm : Form {
        readonly AttDevice _d;
        readonly BridgeDevice _b;
        /// <summary>
        /// Set true as soon as the device record is stored, so it stays true even when the bridge
        /// step then reports an error and the form stays open.
        /// </summary>
        public bool Saved;

        /// <summary>
        /// Passing null adds a new device. The form is disposed before returning, so only Saved
        /// leaves it.
        /// </summary>
        public static bool Edit(IWin32Window owner, AttDevice d) {
            using (HrDeviceForm f = new HrDeviceForm(d)) { f.ShowDialog(owner); return f.Saved; }
        }

        readonly TextBox _name = HrUi.Box(), _model = HrUi.Box(), _note = HrUi.Box();
        readonly TextBox _host = HrUi.Num(), _port = HrUi.Num(), _key = HrUi.Num(), _user = HrUi.Num();
        readonly TextBox _password = HrUi.Num(), _devNo = HrUi.Num();
        readonly ComboBox _brand = HrUi.Combo(), _route = HrUi.Combo(), _meaning = HrUi.Combo();
        readonly ComboBox _proto = HrUi.Combo();
        readonly CheckBox _trusted = new CheckBox(), _enabled = new CheckBox(), _blocked = new CheckBox();
        readonly DateTimePicker _since = HrUi.Date(true);
        readonly Panel _conn = new Panel { Dock = DockStyle.Fill };
        readonly Label _err = HrUi.Err();

        public HrDeviceForm(AttDevice d) {
            // A new device gets a fresh Id, the bridge route and "ok" status. Its bridge record
            // will later be keyed by this same Id.
            _d = d ?? new AttDevice { Id = Ids.New(), Route = "bridge", Status = "ok" };
            // When no bridge record exists yet, a blank one with the device's Id stands in, so the
            // connection fields start from its defaults.
            _b = HrBridge.Find(_d.Id) ?? new BridgeDevice { Id = _d.Id };
            // The title depends on the argument d, not on _d, because _d is never null here.
            HrUi.Dialog(this, L.T(d == null ? "att_add_device" : "att_setup_and_edit"), 1000, 680);

            TableLayoutPanel t = Ui.Table(4, 10);
            Ui.Cols(t, -20, -30, -20, -30);
            Ui.Rows(t, 38, HrUi.H(46), HrUi.H(46), HrUi.H(46), 40, 40, 34, -100, 28, 60);
            Label head = Ui.Lbl(L.T(d == null ? "att_add_device" : "att_setup_and_edit"), 14, true, ContentAlignment.MiddleLeft);
            head.AutoEllipsis = true;
            t.Controls.Add(head, 0, 0); t.SetColumnSpan(head, 4);

            foreach (string brand in AttDeviceCatalog.Brands()) _brand.Items.Add(new HrItem(brand, brand));
            _brand.Items.Add(new HrItem("other", L.T("hr_dt_custom")));
            _route.Items.Add(new HrItem("bridge", L.T("hr_dk_route_bridge")));
            _route.Items.Add(new HrItem("file", L.T("att_route_file")));
            foreach (string m in AttKeys.Meanings) _meaning.Items.Add(new HrItem(m, L.T("att_mean_" + m)));

            HrUi.Pair(t, 1, "att_f_name", _name, "att_f_brand", _brand);
            HrUi.Pair(t, 2, "att_f_model", _model, "att_f_route", _route);
            HrUi.Pair(t, 3, "att_f_meaning", _meaning, "att_f_since", _since);
            Check(_trusted, "att_f_trusted");
            t.Controls.Add(_trusted, 0, 4); t.SetColumnSpan(_trusted, 4);
            Check(_blocked, "att_block");
            t.Controls.Add(_blocked, 0, 5); t.SetColumnSpan(_blocked, 2);
            // The null left pair leaves columns 0–1 of row 5 free for the blocked check box placed
            // just above.
            HrUi.Pair(t, 5, null, null, "att_f_note", _note);

            Label conky = HrUi.Head(L.T("hr_dk_conn"));
            t.Controls.Add(conky, 0, 6); t.SetColumnSpan(conky, 4);
            TableLayoutPanel b = Ui.Table(4, 4);
            Ui.Cols(b, -20, -30, -20, -30);
            Ui.Rows(b, HrUi.H(46), HrUi.H(46), HrUi.H(46), 40);
            _proto.Items.Add(new HrItem("zk", L.T("att_br_brand_zk")));
            _proto.Items.Add(new HrItem("hik", L.T("att_br_brand_hik")));
            _proto.Items.Add(new HrItem("anviz", L.T("att_br_brand_anviz")));
            HrUi.Pair(b, 0, "hr_dk_protocol", _proto, "att_br_host", _host);
            HrUi.Pair(b, 1, "att_br_port", _port, "att_br_key", _key);
            HrUi.Pair(b, 2, "att_br_user", _user, "att_br_password", _password);
            HrUi.Pair(b, 3, "att_br_device_no", _devNo, null, null);
            Check(_enabled, "att_br_enabled");
            b.Controls.Add(_enabled, 2, 3); b.SetColumnSpan(_enabled, 2);
            _password.UseSystemPasswordChar = true; _key.UseSystemPasswordChar = true;
            _conn.Controls.Add(b);
            t.Controls.Add(_conn, 0, 7); t.SetColumnSpan(_conn, 4);

            t.Controls.Add(_err, 0, 8); t.SetColumnSpan(_err, 4);
            List<Button> row = new List<Button> { StaffUi.Btn("save", Ui.Green, delegate { Save(); }) };
            if (d != null) row.Add(StaffUi.Btn("att_remove", Ui.Red, delegate { Remove(); }));
            Button cancel = StaffUi.Btn("cancel", Ui.Gray, delegate { Close(); });
            row.Add(cancel);
            TableLayoutPanel btns = HrUi.Buttons(row.ToArray());
            t.Controls.Add(btns, 0, 9); t.SetColumnSpan(btns, 4);
            Controls.Add(t);
            CancelButton = cancel;
            // The connection panel is usable only for the bridge route. The constructor's last
            // line sets it once more after the initial pick.
            _route.SelectedIndexChanged += delegate { _conn.Enabled = HrItem.IdOf(_route) == "bridge"; };

            _name.Text = _d.Name; _model.Text = _d.Model; _note.Text = _d.Note;
            HrItem.Pick(_brand, _d.Brand);
            // Any stored route other than "file" is shown as bridge.
            HrItem.Pick(_route, _d.Route == "file" ? "file" : "bridge");
            HrItem.Pick(_meaning, _d.Meaning);
            HrUi.SetDay(_since, _d.Since);
            _trusted.Checked = _d.Trusted; _blocked.Checked = _d.Status == "blocked";

            HrItem.Pick(_proto, _b.Brand);
            _host.Text = _b.Host;
            // A port of 0 or less shows as an empty box; on save, an empty box turns back into 0.
            _port.Text = _b.Port > 0 ? _b.Port.ToString(Fmt.Inv) : "";
            _user.Text = _b.User; _devNo.Text = _b.DeviceNo.ToString(Fmt.Inv);
            _enabled.Checked = _b.Enabled;
            // Stored secrets are never shown. A non-empty one is replaced by the kept placeholder,
            // so saving without touching the box preserves it.
            if (_b.Key.Length > 0) SetKept(_key);
            if (_b.Password.Length > 0) SetKept(_password);
            _conn.Enabled = HrItem.IdOf(_route) == "bridge";
        }

        /// <summary>
        /// Shows the placeholder text unmasked and grey, with Tag "kept". On the first focus, the
        /// handler clears the text, restores normal colour and masking, and drops the tag, so later
        /// focus events do nothing.
        /// </summary>
        static void SetKept(TextBox t) {
            t.Text = ""; t.UseSystemPasswordChar = false; t.ForeColor = Ui.Gray;
            t.Tag = "kept"; t.Text = L.T("att_br_kept");
            t.Enter += delegate { if ((string)t.Tag == "kept") { t.Text = ""; t.ForeColor = SystemColors.WindowText; t.UseSystemPasswordChar = true; t.Tag = null; } };
        }

        /// <summary>
        /// Returns "" while the placeholder is still there, which Save reads as "keep the stored
        /// value".
        /// </summary>
        static string Secret(TextBox t) { return (string)t.Tag == "kept" ? "" : t.Text.Trim(); }
        static void Check(CheckBox c, string key) { c.Text = L.T(key); c.Font = Ui.F(11); c.Dock = DockStyle.Fill; c.AutoEllipsis = true; }

        void Save() {
            // Name and model are trimmed and cut to 60 characters, the note to 300.
            _d.Name = HrKeys.Cut(_name.Text.Trim(), 60);
            _d.Brand = HrItem.IdOf(_brand);
            _d.Model = HrKeys.Cut(_model.Text.Trim(), 60);
            _d.Note = HrKeys.Cut(_note.Text.Trim(), 300);
            _d.Route = HrItem.IdOf(_route);
            _d.Meaning = HrItem.IdOf(_meaning);
            _d.Since = HrUi.DayOf(_since);
            _d.Trusted = _trusted.Checked;
            _d.Status = _blocked.Checked ? "blocked" : "ok";
            // PutDevice returns an error key, with empty meaning success. The device is stored
            // before any bridge field is checked.
            string bad = HrDesk.PutDevice(_d);
            if (bad.Length > 0) { _err.Text = L.T(bad); return; }
            Saved = true;
            if (_d.Route == "bridge") {
                int port = 0;
                // An empty port is allowed and stays 0. Otherwise only plain digits in 1–65535
                // pass, because NumberStyles.None rejects signs and spaces. For example, "8080"
                // passes, while "+80" and "70000" both show the port error.
                if (_port.Text.Trim().Length > 0 && (!int.TryParse(_port.Text.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535)) {
                    _err.Text = L.T("att_br_err_port"); return;
                }
                // A device number that does not parse, or is 0, falls back to 1. For example,
                // "abc" gives 1, "0" gives 1 and "5" gives 5.
                uint no; if (!uint.TryParse(_devNo.Text.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out no) || no == 0) no = 1;
                BridgeDevice b = new BridgeDevice {
                    Id = _d.Id, Name = _d.Name, Brand = HrItem.IdOf(_proto), Host = _host.Text.Trim(), Port = port,
                    Key = Secret(_key), User = _user.Text.Trim(), Password = Secret(_password),
                    DeviceNo = no, Enabled = _enabled.Checked
                };
                BridgeDevice old = HrBridge.Find(_d.Id);
                // An empty key, user or password takes the value from the stored record. An
                // untouched placeholder therefore keeps the old secret.
                if (old != null) { if (b.Key.Length == 0) b.Key = old.Key; if (b.User.Length == 0) b.User = old.User; if (b.Password.Length == 0) b.Password = old.Password; }
                bad = b.Check();
                // Check's error keys are re-prefixed to pick this form's wording, so
                // "att_br_err_port" shows the text of "hr_dk_br_err_port". HrBridge.Save's errors
                // below get the same treatment.
                if (bad.Length > 0) { _err.Text = L.T(bad.Replace("att_br_err_", "hr_dk_br_err_")); return; }
                bad = HrBridge.Save(b);
                if (bad.Length > 0) { _err.Text = L.T(bad.Replace("att_br_err_", "hr_dk_br_err_")); return; }
            }
            // The file route reaches this point straight after the device is stored.
            Saved = true;
            Close();
        }

        void Remove() {
            // After confirmation, removal is requested for both the device and its bridge record
            // by the shared Id.
            if (!BigMsg.Confirm(this, L.T("att_remove_confirm"))) return;
            HrDesk.RemoveDevice(_d.Id);
            HrBridge.Remove(_d.Id);
            Saved = true;
            Close();
        }
    }
}
