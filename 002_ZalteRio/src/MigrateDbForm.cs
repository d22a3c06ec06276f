/*
 * Lets the user pick one table from an external database. The source is either a local Access or
 * dBase file opened through OLE DB, or a server reached through an ODBC driver. The constructor
 * builds the layout, fills the driver list and restores the last remembered connection. Connect
 * proves a connection works, lists its tables and keeps the working connection string in _conn,
 * with _kind recording which provider family it needs. Take then reopens that string, reads the
 * selected table into a MigrateSource and closes the dialog with OK. Mode and Connect both discard
 * the listing and _conn first, so stale tables are never read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace ZalteRio
{
    public class MigrateDbForm : Form
    {
        private readonly RadioButton _file;
        private readonly RadioButton _server;
        private readonly TextBox _path;
        private readonly TextBox _srv;
        private readonly TextBox _db;
        private readonly TextBox _user;
        private readonly TextBox _pass;
        private readonly ComboBox _driver;
        private readonly ListView _tables;
        private readonly Label _status;
        private readonly Button _browse;
        private readonly Button _connect;
        private readonly Button _ok;
        /// <summary>
        /// Set only by Take after a successful read, and stays null if the dialog is cancelled or
        /// every read fails.
        /// </summary>
        public MigrateSource Result;
        /// <summary>
        /// Holds a connection string that has already opened successfully. While it is empty, the
        /// read button stays disabled and Take returns at once.
        /// </summary>
        private string _conn = "";
        /// <summary>
        /// Either "file" or "odbc". It picks the connection class in Take and which fields Remember
        /// stores. It starts from the recalled value and is overwritten by each Connect attempt.
        /// </summary>
        private string _kind = "";

        public MigrateDbForm()
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            Text = L.T("mig_db_title");
            ClientSize = new System.Drawing.Size(880, 684);
            MinimumSize = new System.Drawing.Size(720, 584);
            var all = Ui.Table(1, 6);
            Ui.Rows(all, 46, 68, 200, 34, -100, 60);
            all.Padding = new Padding(14);
            var intro = Ui.Lbl(L.T("mig_db_intro"), 12);
            all.Controls.Add(intro, 0, 0);
            var kind = Ui.Table(1, 2);
            Ui.Rows(kind, 34, 34);
            _file = Radio(L.T("mig_db_kind_file"), true);
            _server = Radio(L.T("mig_db_kind_odbc"), false);
            kind.Controls.Add(_file, 0, 0);
            kind.Controls.Add(_server, 0, 1);
            all.Controls.Add(kind, 0, 1);
            var form = Ui.Table(3, 5);
            Ui.Cols(form, 190, -100, 160);
            Ui.Rows(form, 38, 38, 38, 38, 38);
            _path = Box();
            _browse = Ui.Btn(L.T("mig_db_browse"), 11.5f, Ui.Gray, System.Drawing.Color.White, (a, e) => BrowseFile());
            _browse.Dock = DockStyle.Fill;
            _browse.Margin = new Padding(4, 3, 0, 3);
            form.Controls.Add(Ui.Lbl(L.T("mig_db_file"), 12), 0, 0);
            form.Controls.Add(_path, 1, 0);
            form.Controls.Add(_browse, 2, 0);
            _driver = new ComboBox();
            _driver.DropDownStyle = ComboBoxStyle.DropDownList;
            _driver.Font = Ui.F(11.5f);
            _driver.Dock = DockStyle.Fill;
            _driver.Margin = new Padding(0, 5, 6, 5);
            // The list is filled before the remembered connection is restored, so IndexOf can find
            // the saved driver name.
            foreach (var d in Migrate.OdbcDrivers()) _driver.Items.Add(d);
            form.Controls.Add(Ui.Lbl(L.T("mig_db_driver"), 12), 0, 1);
            form.Controls.Add(_driver, 1, 1);
            _srv = Box();
            _db = Box();
            _user = Box();
            _pass = Box();
            _pass.UseSystemPasswordChar = true;
            form.Controls.Add(Ui.Lbl(L.T("mig_db_server"), 12), 0, 2);
            form.Controls.Add(_srv, 1, 2);
            form.Controls.Add(Ui.Lbl(L.T("mig_db_database"), 12), 0, 3);
            form.Controls.Add(_db, 1, 3);
            var userRow = Ui.Table(3, 1);
            Ui.Cols(userRow, -50, 110, -50);
            userRow.Controls.Add(_user, 0, 0);
            userRow.Controls.Add(Ui.Lbl(L.T("mig_db_pass"), 12, false, System.Drawing.ContentAlignment.MiddleCenter), 1, 0);
            userRow.Controls.Add(_pass, 2, 0);
            form.Controls.Add(Ui.Lbl(L.T("mig_db_user"), 12), 0, 4);
            form.Controls.Add(userRow, 1, 4);
            _connect = Ui.Btn(L.T("mig_db_connect"), 12, Ui.Blue, System.Drawing.Color.White, (a, e) => Connect());
            _connect.Dock = DockStyle.Fill;
            _connect.Margin = new Padding(4, 3, 0, 3);
            form.Controls.Add(_connect, 2, 4);
            all.Controls.Add(form, 0, 2);
            _status = Ui.Lbl(L.T("mig_pass_not_saved"), 11.5f);
            _status.ForeColor = Ui.Gray;
            all.Controls.Add(_status, 0, 3);
            _tables = Ui.BigList(12, 30);
            _tables.Columns.Add(L.T("mig_db_tables"), 620);
            // Keeps the single column spanning the list, 4 pixels narrower than the client area.
            // Widths of 60 or less are ignored, so the column is never set to a tiny or negative
            // size.
            _tables.Resize += (a, e) => { if (_tables.ClientSize.Width > 60) _tables.Columns[0].Width = _tables.ClientSize.Width - 4; };
            _tables.DoubleClick += (a, e) => Take();
            // Enables reading only when exactly one table is selected and a connection has
            // succeeded.
            _tables.SelectedIndexChanged += (a, e) => _ok.Enabled = _tables.SelectedItems.Count == 1 && _conn.Length > 0;
            all.Controls.Add(_tables, 0, 4);
            var bar = Ui.Table(3, 1);
            Ui.Cols(bar, -100, 220, 160);
            _ok = Ui.Btn(L.T("mig_db_read"), 14, Ui.Green, System.Drawing.Color.White, (a, e) => Take());
            _ok.Dock = DockStyle.Fill;
            _ok.Margin = new Padding(4, 8, 4, 4);
            _ok.Enabled = false;
            var no = Ui.Btn(L.T("cancel"), 14, Ui.Gray, System.Drawing.Color.White, (a, e) => { DialogResult = DialogResult.Cancel; Close(); });
            no.Dock = DockStyle.Fill;
            no.Margin = new Padding(4, 8, 4, 4);
            bar.Controls.Add(_ok, 1, 0);
            bar.Controls.Add(no, 2, 0);
            all.Controls.Add(bar, 0, 5);
            Controls.Add(all);
            CancelButton = no;
            // The recalled values follow the order Remember saves them in: kind, driver, server,
            // database or file path, then user. Slot 3 is the database name for ODBC and the file
            // path otherwise.
            var remembered = Migrate.RecallConnection();
            _kind = remembered[0];
            if (remembered[0] == "odbc") { _server.Checked = true; _file.Checked = false; }
            var driverAt = _driver.Items.IndexOf(remembered[1]);
            // Falls back to the first driver when the saved one is not in the list; with no
            // drivers the box stays unselected.
            if (driverAt >= 0) _driver.SelectedIndex = driverAt;
            else if (_driver.Items.Count > 0) _driver.SelectedIndex = 0;
            _srv.Text = remembered[2];
            if (remembered[0] == "odbc") _db.Text = remembered[3]; else _path.Text = remembered[3];
            _user.Text = remembered[4];
            // The handler is attached after restoring, so switching the radios above does not fire
            // Mode early. Mode is then run once explicitly. Only _file is watched, because
            // unchecking it is enough to detect a change of source.
            _file.CheckedChanged += (a, e) => Mode();
            Mode();
        }

        private RadioButton Radio(string text, bool on)
        {
            return new RadioButton { Text = text, Checked = on, Font = Ui.F(12), Dock = DockStyle.Fill, Margin = new Padding(4, 0, 4, 0) };
        }

        private static TextBox Box()
        {
            return new TextBox { Font = Ui.F(11.5f), Dock = DockStyle.Fill, Margin = new Padding(0, 5, 6, 5) };
        }

        private void Mode()
        {
            var db = _file.Checked;
            _path.Enabled = db; _browse.Enabled = db;
            _driver.Enabled = !db; _srv.Enabled = !db; _db.Enabled = !db; _user.Enabled = !db; _pass.Enabled = !db;
            // The tables listed belong to the previous source, so switching source discards them
            // and the connection string.
            _tables.Items.Clear(); _conn = ""; _ok.Enabled = false;
        }

        private void BrowseFile()
        {
            using (var pick = new OpenFileDialog())
            {
                pick.Title = L.T("mig_db_kind_file");
                pick.Filter = "Access / dBase|*.mdb;*.accdb;*.dbf|All files|*.*";
                pick.CheckFileExists = true;
                if (pick.ShowDialog(this) != DialogResult.OK) return;
                _path.Text = pick.FileName;
                // Choosing a file connects straight away, without a separate press of the connect
                // button.
                Connect();
            }
        }

        private void Connect()
        {
            // State is cleared before trying, so a failed attempt leaves nothing that Take could
            // read.
            _tables.Items.Clear();
            _conn = "";
            _ok.Enabled = false;
            Cursor = Cursors.WaitCursor;
            try
            {
                List<string> names;
                if (_file.Checked)
                {
                    if (Fmt.IsBlank(_path.Text) || !File.Exists(_path.Text.Trim()))
                    {
                        Say(L.T("mig_db_pick_file"), true);
                        return;
                    }
                    // Each candidate engine is tried in turn and the first one that opens and
                    // lists tables wins. Each failure is logged, but only the reason from the last
                    // one reaches the user.
                    var engines = Migrate.ProvidersFor(_path.Text.Trim());
                    if (engines.Count == 0)
                    {
                        Say(L.T("mig_no_ole"), true);
                        return;
                    }
                    _kind = "file";
                    string why = "";
                    names = null;
                    foreach (var engine in engines)
                    {
                        var conn = Migrate.FileConnString(engine, _path.Text.Trim());
                        try
                        {
                            using (var conn2 = new System.Data.OleDb.OleDbConnection(conn))
                            {
                                conn2.Open();
                                names = Migrate.Tables(conn2);
                            }
                            // Reached only after both Open and Tables succeeded for this engine.
                            _conn = conn;
                            break;
                        }
                        catch (Exception q)
                        {
                            Store.Log("Migrate: " + engine + " - " + q.Message);
                            why = Migrate.Why(q);
                        }
                    }
                    // An empty _conn after the loop means every engine failed.
                    if (_conn.Length == 0)
                    {
                        Say(L.T("mig_conn_failed", why), true);
                        return;
                    }
                }
                else
                {
                    if (_driver.SelectedItem == null)
                    {
                        Say(L.T("mig_db_no_drivers"), true);
                        return;
                    }
                    _kind = "odbc";
                    // The password is part of this connection string, but Remember never receives
                    // it.
                    var conn = Migrate.OdbcConnString(_driver.SelectedItem.ToString(), _srv.Text, _db.Text, _user.Text, _pass.Text);
                    try
                    {
                        using (var conn2 = new System.Data.Odbc.OdbcConnection(conn))
                        {
                            conn2.Open();
                            names = Migrate.Tables(conn2);
                        }
                        _conn = conn;
                    }
                    catch (Exception q)
                    {
                        Migrate.LogConnect(q);
                        Say(L.T("mig_conn_failed", Migrate.Why(q)), true);
                        return;
                    }
                }
                // With no tables found, _conn stays set, but the empty list leaves nothing to
                // select.
                if (names == null || names.Count == 0)
                {
                    Say(L.T("mig_db_no_tables"), true);
                    return;
                }
                foreach (var n in names) _tables.Items.Add(new ListViewItem(n));
                // Selecting the first item raises SelectedIndexChanged, which enables the read
                // button because _conn is already set.
                _tables.Items[0].Selected = true;
                _tables.Items[0].Focused = true;
                Say(L.T("mig_db_found", names.Count) + " · " + L.T("mig_pass_not_saved"), false);
                // Runs only after a successful listing, so a failed connection never overwrites
                // the saved one.
                Remember();
            }
            catch (Exception q)
            {
                Migrate.LogConnect(q);
                Say(L.T("mig_conn_failed", Migrate.Why(q)), true);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void Remember()
        {
            // A file connection stores its path in the database slot and blank driver, server and
            // user, matching how the constructor reads it back.
            if (_kind == "odbc")
                Migrate.RememberConnection("odbc", _driver.SelectedItem == null ? "" : _driver.SelectedItem.ToString(), _srv.Text, _db.Text, _user.Text);
            else
                Migrate.RememberConnection("file", "", "", _path.Text, "");
        }

        private void Say(string text, bool bad)
        {
            _status.Text = text;
            // Errors show in red; progress and hints stay gray.
            _status.ForeColor = bad ? Ui.Red : Ui.Gray;
        }

        private void Take()
        {
            // Double-clicking also reaches here, so the button's enabling condition is checked
            // again.
            if (_tables.SelectedItems.Count != 1 || _conn.Length == 0) return;
            var name = _tables.SelectedItems[0].Text;
            Cursor = Cursors.WaitCursor;
            try
            {
                var found = new MigrateSource();
                bool cut;
                if (_kind == "odbc")
                {
                    using (var conn = new System.Data.Odbc.OdbcConnection(_conn))
                    {
                        conn.Open();
                        // cut comes back from Read and is copied to Truncated below.
                        found.Table = Migrate.Read(conn, name, true, out cut);
                    }
                    // The key joins driver, cleaned server, cleaned database and table with "|".
                    // For example, driver X, server s, database d and table T give "odbc:X|s|d|T".
                    found.Key = "odbc:" + (_driver.SelectedItem == null ? "" : _driver.SelectedItem.ToString()) + "|" + Store.Clean(_srv.Text) + "|" + Store.Clean(_db.Text) + "|" + name;
                    found.Title = Store.Clean(_db.Text) + " · " + name;
                }
                else
                {
                    using (var conn = new System.Data.OleDb.OleDbConnection(_conn))
                    {
                        conn.Open();
                        found.Table = Migrate.Read(conn, name, true, out cut);
                    }
                    // The path is lowercased, so C:\Data\A.mdb and c:\data\a.mdb with table T both
                    // give "dbfile:c:\data\a.mdb|T".
                    found.Key = "dbfile:" + _path.Text.Trim().ToLowerInvariant() + "|" + name;
                    found.Title = Path.GetFileName(_path.Text.Trim()) + " · " + name;
                }
                found.Truncated = cut;
                // A table with fewer than two rows is rejected, and the dialog stays open so
                // another table can be chosen.
                if (found.Table.Count < 2) { Say(L.T("mig_empty_src"), true); return; }
                Result = found;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception q)
            {
                Migrate.LogConnect(q);
                // The message names the table, and the dialog stays open with Result unchanged.
                Say(L.T("mig_read_failed", name, Migrate.Why(q)), true);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }
    }
}
