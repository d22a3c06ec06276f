/*
 * Up to four thread-pool workers share one cursor into the product list and take the next index
 * under a lock. Each fetches its picture through CatalogNet.Picture and hands the result to the UI
 * thread with BeginInvoke. OneDone stores the picture, keeps the counts and moves the bar. The
 * worker that leaves last posts Finish, which closes the dialog. Cancel and a user close both only
 * raise the stop flag, so the dialog stays open until every fetch already in progress has reported
 * back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ZalteRio
{
    // Download the pictures for the given products on several threads, with a cap on how
    // many run together. Each that arrives is kept in the shop's own store at once, so
    // stopping here leaves every one already fetched in use.
    public class CatalogPicturesForm : Form
    {
        private readonly List<Product> _products;
        private readonly List<string> _codes;
        private readonly Label _status;
        private readonly ProgressBar _bar;
        private readonly Button _cancel;
        private volatile bool _stop;
        /// <summary>
        /// Index of the next product to hand out, read and advanced only under _lock.
        /// </summary>
        private int _next;
        /// <summary>
        /// Workers still in their loop; the close handler reads it to decide whether to keep the
        /// form open.
        /// </summary>
        private int _workers;
        private int _done;
        /// <summary>
        /// Written only by OneDone on the UI thread, so the caller can read them once ShowDialog
        /// returns.
        /// </summary>
        public int Saved, Missing, Failed;
        public int PeakParallel;
        private int _inFlight;
        /// <summary>
        /// Extra delay before each fetch when above zero.
        /// </summary>
        public int SlowMs;
        private readonly object _lock = new object();

        public CatalogPicturesForm(List<Product> products, List<string> barcodes)
        {
            _products = products;
            _codes = barcodes;
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new Size(560, 230);
            Padding = new Padding(16);
            TableLayoutPanel t = Ui.Table(1, 3);
            Ui.Rows(t, -100, 40, 70);
            _status = Ui.Lbl(L.T("cat_pics_progress", 0, products.Count), 13, true, ContentAlignment.MiddleCenter);
            t.Controls.Add(_status, 0, 0);
            _bar = new ProgressBar();
            _bar.Dock = DockStyle.Fill;
            _bar.Margin = new Padding(8);
            // Kept at least 1 so an empty list still gives the bar a valid range.
            _bar.Maximum = Math.Max(1, products.Count);
            t.Controls.Add(_bar, 0, 1);
            _cancel = Ui.Btn(L.T("cancel"), 13, Ui.Gray, Color.White, delegate { Stop(); });
            _cancel.Dock = DockStyle.Fill;
            _cancel.Margin = new Padding(120, 10, 120, 0);
            t.Controls.Add(_cancel, 0, 2);
            Controls.Add(t);
            CancelButton = _cancel;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The cap is four or the product count, whichever is smaller: 10 products start 4
            // workers, 2 products start 2.
            int n = Math.Min(4, _products.Count);
            if (n == 0) { DialogResult = DialogResult.OK; return; }
            _workers = n;
            for (int i = 0; i < n; i++) ThreadPool.QueueUserWorkItem(delegate { Worker(); });
        }

        private void Worker()
        {
            for (;;)
            {
                int i;
                lock (_lock)
                {
                    // After a stop no new index is taken, but a fetch already under way still
                    // finishes and posts its result.
                    if (_stop || _next >= _products.Count) break;
                    i = _next++;
                    _inFlight++;
                    if (_inFlight > PeakParallel) PeakParallel = _inFlight;
                }
                byte[] jpeg = null;
                string error = "";
                try
                {
                    if (SlowMs > 0) Thread.Sleep(SlowMs);
                    // Barcodes are looked up by the product's index, so the list must line up with
                    // _products and be at least as long.
                    jpeg = CatalogNet.Picture(_codes[i]);
                }
                catch (Exception ex) { error = ex.Message; }
                // Counted down before the result is posted, so PeakParallel measures fetches only,
                // not the saving that follows.
                lock (_lock) _inFlight--;
                int idx = i;
                byte[] pic = jpeg;
                string er = error;
                Post(delegate { OneDone(idx, pic, er); });
            }
            int last;
            lock (_lock) { _workers--; last = _workers; }
            // Every worker posts its own results before it counts itself out. The last one's
            // Finish is therefore queued behind all the OneDone calls and runs once.
            if (last == 0) Post(delegate { Finish(); });
        }

        private void Post(MethodInvoker m)
        {
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(m); }
            catch (Exception ex) { Store.Log(ex); }
        }

        private void OneDone(int i, byte[] jpeg, string error)
        {
            _done++;
            // A picture that fails to save counts as Failed. No bytes and no error means the
            // product simply has no picture.
            if (jpeg != null)
            {
                try { _products[i].Image = CatalogNet.Keep(jpeg, _products[i].Id); Saved++; }
                catch (Exception ex) { Store.Log(ex); Failed++; }
            }
            else if (error.Length > 0) { Failed++; Store.Log("catalog picture " + _codes[i] + ": " + error); }
            else Missing++;
            _bar.Value = Math.Min(_bar.Maximum, _done);
            _status.Text = L.T("cat_pics_progress", _done, _products.Count);
        }

        private void Finish()
        {
            Store.Log("catalog pictures: " + Saved.ToString(Fmt.Inv) + " saved, " + Missing.ToString(Fmt.Inv)
                + " without a picture, " + Failed.ToString(Fmt.Inv) + " failed" + (_stop ? " (cancelled)" : "")
                + ", at most " + PeakParallel.ToString(Fmt.Inv) + " at once");
            // Any stop gives Cancel, even if every product was already done.
            DialogResult = _stop ? DialogResult.Cancel : DialogResult.OK;
        }

        private void Stop()
        {
            _cancel.Enabled = false;
            _status.Text = L.T("working");
            _stop = true;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            lock (_lock)
            {
                // Only a user close is held back while workers remain; Finish later sets
                // DialogResult and closes the form. Closes for other reasons go ahead.
                if (_workers > 0 && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    _stop = true;
                }
            }
            base.OnFormClosing(e);
        }
    }
}
