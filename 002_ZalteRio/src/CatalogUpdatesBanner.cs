using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // The thin strip on the sell screen that says catalogue updates are waiting. It sits by itself,
    // in a row of its own at the foot of the given column, and stays hidden when there is nothing to say.
    public static class CatalogUpdatesBanner
    {
        public const int Height = 46;

        // Refreshes itself each time it is shown rather than staying as it was started.
        public static Control Attach(TableLayoutPanel left, EventHandler changed)
        {
            try
            {
                // suggestions are for managers — a shared till not yet signed in shows nothing
                if (!Perms.Can("products") && Store.Users.Count > 0) return null;
                int row = left.RowCount;
                left.RowCount = row + 1;
                // The row starts at height 0 and grows only when there is something to show, so
                // the sell screen's layout stays as it was.
                left.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
                var t = Ui.Table(2, 1);
                Ui.Cols(t, -100, 150);
                t.Margin = new Padding(0, 6, 0, 0);
                t.Padding = new Padding(8, 0, 6, 0);
                t.Visible = false;
                var text = Ui.Lbl("", 12f, true, ContentAlignment.MiddleLeft);
                text.AutoEllipsis = true;
                t.Controls.Add(text, 0, 0);
                var go = Ui.Btn(L.T("catupd_show"), 12f, Ui.Green, Color.White, null);
                go.Dock = DockStyle.Fill;
                go.Margin = new Padding(4, 5, 0, 5);
                t.Controls.Add(go, 1, 0);
                left.Controls.Add(t, 0, row);
                // The style object is kept so later calls can change its height in place.
                var rowStyle = left.RowStyles[row];

                Action show = null;
                Action<int> showCount = delegate(int count)
                {
                    if (t.IsDisposed) return;
                    bool any = count > 0;
                    t.BackColor = Color.FromArgb(255, 243, 224);
                    text.ForeColor = Color.FromArgb(191, 54, 12);
                    text.Text = any ? "✦  " + L.T("catupd_banner", count) : "";
                    go.Text = L.T("catupd_show");
                    go.BackColor = Ui.Green;
                    go.ForeColor = Ui.Fresh ? Ui.On(Ui.Green) : Color.White;
                    t.Visible = any;
                    rowStyle.Height = any ? Height : 0;
                };
                show = delegate
                {
                    if (!CatalogAccess.Sharing)
                    {
                        // Only an admin sees the sharing prompt once users exist; anyone else gets
                        // the row hidden again.
                        if (!Session.IsAdmin && Store.Users.Count > 0) { t.Visible = false; rowStyle.Height = 0; return; }
                        t.BackColor = Ui.Bg;
                        text.ForeColor = Ui.Gray;
                        text.Font = Ui.F(10.5f, false);
                        text.Text = L.T("catupd_banner_share");
                        go.Text = L.T("catupd_how");
                        go.BackColor = Ui.LightGray;
                        go.ForeColor = Ui.Text;
                        t.Visible = true;
                        rowStyle.Height = Height;
                        return;
                    }
                    text.Font = Ui.F(12f, true);
                    int known = CatalogUpdateDesk.LastCount;
                    // If the count is not known yet, the strip stays as it was until the lookup
                    // below returns.
                    if (known >= 0) showCount(known);     // remembered — show it without waiting for the lookup
                    // No lookup is made until there is a cached catalogue or a loaded index.
                    if (!Catalog.Cached && !CatalogIndex.Loaded) return;
                    CatalogUpdateDesk.ComputeAsync(delegate(System.Collections.Generic.List<CatalogUpdates.Suggestion> list)
                    {
                        try
                        {
                            if (t.IsDisposed || !left.IsHandleCreated) return;
                            // A failed lookup (null) counts as zero, which hides the strip.
                            left.BeginInvoke(new MethodInvoker(delegate { showCount(list == null ? 0 : list.Count); }));
                        }
                        catch (Exception ex) { Store.Log(ex); }
                    });
                };
                go.Click += delegate
                {
                    var owner = t.FindForm();
                    if (!CatalogAccess.Sharing)
                    {
                        // tell them what to do, then offer to do it
                        if (CatalogAccess.Gate(owner)) show();
                        return;
                    }
                    // The caller is told only when an update was actually made; the strip
                    // refreshes either way.
                    if (CatalogUpdatesForm.Run(owner) && changed != null) changed(t, EventArgs.Empty);
                    show();
                };
                // show may end with BeginInvoke, so it waits until the column has a handle.
                if (left.IsHandleCreated) show(); else left.HandleCreated += delegate { show(); };
                return t;
            }
            catch (Exception ex) { Store.Log(ex); return null; }
        }
    }
}
