/*
 * Runs a kitchen display board that polls an order source every 1.5 seconds and shows each order
 * as a card in one of three columns by status: NEW, PREP or DONE. MakeSource picks a local or
 * network source from settings, and Configure builds a new one after the settings dialog saves.
 * Each Refresh2 loads the orders, in the background for the network source. Show2 then removes old
 * DONE orders, beeps for newly seen NEW orders and rebuilds every card. Card buttons change status
 * or pause through the source and refresh the board again. The selection is kept as an order key
 * so it survives those rebuilds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace ZalteRio
{
    public class KitchenForm : Form
    {
        /// <summary>
        /// Card containers for the NEW, PREP and DONE columns; MakeColumn returns them and Rebuild
        /// refills them on every load.
        /// </summary>
        FlowLayoutPanel _colNew, _colPrep, _colDone;
        /// <summary>
        /// The first three labels show the card count of each column; _clock and _status sit in the
        /// top bar.
        /// </summary>
        Label _cNew, _cPrep, _cDone, _clock, _status;
        System.Windows.Forms.Timer _timer;
        IKitchenSource _source;
        /// <summary>
        /// Key of the selected order, not an index, so the selection follows the order across
        /// rebuilds and column changes; null when the board is empty.
        /// </summary>
        string _selKey;

        /// <summary>
        /// Uses the source's key when it has one, otherwise '#' plus the order number in invariant
        /// format, so order 42 becomes "#42".
        /// </summary>
        static string KeyOf(KitchenOrder o)
        {
            if (!String.IsNullOrEmpty(o.Key)) return o.Key;
            return "#" + o.OrderNo.ToString(Fmt.Inv);
        }

        /// <summary>
        /// Keys of every order shown so far; only Configure clears it. Show2 uses it to tell a
        /// first sighting from a repeat.
        /// </summary>
        readonly Dictionary<string, bool> _seen = new Dictionary<string, bool>();
        /// <summary>
        /// True until the first successful Show2, so the orders already waiting at startup do not
        /// trigger the new-order sound.
        /// </summary>
        bool _first = true;
        readonly KeyMap _km = new KeyMap();
        /// <summary>
        /// _cards and _cardBtns are filled side by side by Card, so index i in one matches index i
        /// in the other; Show2 clears both before each rebuild.
        /// </summary>
        readonly List<Panel> _cards = new List<Panel>();
        readonly List<Button> _cardBtns = new List<Button>();

        /// <summary>
        /// BuildUi must run before the first Refresh2 because Refresh2 writes to _clock and the
        /// column panels.
        /// </summary>
        public KitchenForm()
        {
            Ui.Setup(this, true);
            Text = L.T("kds_title");
            BackColor = Themed(Ui.Bg, Color.FromArgb(24, 26, 30));
            _source = MakeSource();
            BuildUi();
            _timer = new System.Windows.Forms.Timer { Interval = 1500 };
            _timer.Tick += delegate { Refresh2(); };
            _timer.Start();
            // Disposing the timer on close stops further ticks from reloading a closed form.
            FormClosed += delegate { _timer.Dispose(); };
            Refresh2();
        }

        void BuildUi()
        {
            TableLayoutPanel main = Ui.Table(1, 2);
            Ui.Rows(main, 64f, -100f);

            TableLayoutPanel top = Ui.Table(7, 1);
            Ui.Cols(top, -100f, 0f, 0f, 0f, 0f, 0f, 0f);
            top.BackColor = Themed(Ui.Panel, Color.FromArgb(16, 18, 22));
            top.Padding = new Padding(12, 6, 12, 6);
            Label title = Ui.Lbl(Store.Settings.Get("shop_name", "") + " — " + L.T("kds_title"), 18, true, ContentAlignment.MiddleLeft);
            title.ForeColor = Themed(Ui.Text, Color.White);
            top.Controls.Add(title, 0, 0);
            _status = Ui.Lbl("", 11, true, ContentAlignment.MiddleCenter);
            _status.ForeColor = Ui.Gray; _status.AutoSize = true; _status.Margin = new Padding(8, 0, 8, 0);
            top.Controls.Add(_status, 1, 0);
            _clock = Ui.Lbl("", 14, true, ContentAlignment.MiddleCenter);
            _clock.ForeColor = Themed(Ui.Text, Color.White); _clock.AutoSize = true; _clock.Margin = new Padding(10, 0, 16, 0);
            _clock.RightToLeft = RightToLeft.No;
            top.Controls.Add(_clock, 2, 0);
            // Size to the label (TopBtn) — the pad never pokes out, in any language.
            top.Controls.Add(TopBtn(L.T("kds_connect_cfg"), Ui.Blue, delegate { Configure(); }), 3, 0);
            // A failed clear is only logged; the board is reloaded either way so it shows what the
            // source actually holds.
            top.Controls.Add(TopBtn(L.T("kds_clear_done"), Ui.Gray, delegate { try { _source.ClearDone(); } catch (Exception ex) { Store.Log(ex); } Refresh2(); }), 4, 0);
            Button closeBtn = TopBtn(L.T("close"), Ui.Red, delegate { Close(); });
            top.Controls.Add(closeBtn, 5, 0);
            // Escape is also caught directly in ProcessCmdKey, which closes the form before any
            // button sees it.
            CancelButton = closeBtn;
            Button kHelp = Shortcuts.HelpBtn(this, L.T("kds_title"), _km);
            kHelp.Anchor = AnchorStyles.None;
            top.Controls.Add(kHelp, 6, 0);
            main.Controls.Add(top, 0, 0);

            TableLayoutPanel cols = Ui.Table(3, 1);
            Ui.Cols(cols, -33.4f, -33.3f, -33.3f);
            cols.Padding = new Padding(6);
            cols.BackColor = Themed(Ui.Bg, Color.FromArgb(24, 26, 30));
            _colNew = MakeColumn(cols, 0, L.T("kds_new"), Ui.Orange, out _cNew);
            _colPrep = MakeColumn(cols, 1, L.T("kds_prep"), Ui.Blue, out _cPrep);
            _colDone = MakeColumn(cols, 2, L.T("kds_done"), Ui.Green, out _cDone);
            main.Controls.Add(cols, 0, 1);
            Controls.Add(main);

            // Up and Down step through _cards in NEW, PREP, DONE order; SelectCard clamps at both
            // ends.
            _km.Silent(Keys.Down, delegate { SelectCard(SelectedCard + 1); });
            _km.Silent(Keys.Up, delegate { SelectCard(SelectedCard - 1); });
            _km.Note(Keys.Up, "↑ ↓", L.T("sc_kds_select"));
            // Left and Right are swapped in right-to-left languages so the arrow follows the
            // visual column order.
            _km.Silent(Keys.Right, delegate { MoveColumn(L.IsRtl ? -1 : 1); });
            _km.Silent(Keys.Left, delegate { MoveColumn(L.IsRtl ? 1 : -1); });
            _km.Note(Keys.Left, "← →", L.T(""));
            // Digits 1–9 on both the top row and the numpad select cards 0–8. The copy into idx is
            // needed because a for-loop variable is shared, so every delegate would otherwise see
            // the final value 9.
            for (int i = 0; i < 9; i++) { int idx = i; _km.Silent((Keys)((int)Keys.D1 + i), delegate { SelectCard(idx); }); _km.Silent((Keys)((int)Keys.NumPad1 + i), delegate { SelectCard(idx); }); }
            _km.Note(Keys.D1, "1…9", L.T(""));
            _km.Add(Keys.Return, L.T("sc_kds_advance"), delegate { AdvanceSelected(); });
            _km.Note(Keys.Escape, "Esc", L.T("sc_close"));
            _km.Note(Keys.F1, "F1", L.T("sc_help"));
        }

        /// <summary>
        /// Linear search for _selKey among the current cards; -1 when that order is no longer shown
        /// or nothing is selected.
        /// </summary>
        int SelectedCard
        {
            get
            {
                for (int i = 0; i < _cards.Count; i++)
                    if (KeyOf((KitchenOrder)_cards[i].Tag) == _selKey) return i;
                return -1;
            }
        }

        /// <summary>
        /// Clamps out-of-range indexes: with 5 cards, index 8 becomes 4 and -1 becomes 0. It then
        /// scrolls the card's column so the card is visible.
        /// </summary>
        void SelectCard(int i)
        {
            if (_cards.Count == 0) return;
            if (i < 0) i = 0;
            if (i >= _cards.Count) i = _cards.Count - 1;
            _selKey = KeyOf((KitchenOrder)_cards[i].Tag);
            ApplySelection();
            FlowLayoutPanel flow = _cards[i].Parent as FlowLayoutPanel;
            if (flow != null) flow.ScrollControlIntoView(_cards[i]);
        }

        void ApplySelection()
        {
            // If the selected order has vanished, selection falls back to the first card (the top
            // NEW card when NEW has any), or to null on an empty board.
            if (SelectedCard < 0) _selKey = _cards.Count > 0 ? KeyOf((KitchenOrder)_cards[0].Tag) : null;
            foreach (Panel p in _cards)
            {
                Color want = KeyOf((KitchenOrder)p.Tag) == _selKey
                    ? Themed(Ui.Selection, Color.FromArgb(255, 249, 196)) : Themed(Ui.Panel, Color.White);
                // Only changed cards are recoloured. Invalidate makes the Paint handler redraw the
                // selection border as well.
                if (p.BackColor != want) { p.BackColor = want; p.Invalidate(); }
            }
        }

        /// <summary>
        /// Moves to the first card of the neighbouring column. If that column is empty, it tries
        /// one further. Example: with NEW selected, d=1 and PREP empty, it lands on the first DONE
        /// card.
        /// </summary>
        void MoveColumn(int d)
        {
            int cur = SelectedCard;
            // With nothing selected, any horizontal key simply selects the first card.
            if (cur < 0) { SelectCard(0); return; }
            string[] cols = { "NEW", "PREP", "DONE" };
            int col = Array.IndexOf(cols, ((KitchenOrder)_cards[cur].Tag).Status);
            for (int step = 1; step <= 2; step++)
            {
                int ni = col + d * step;
                if (ni < 0 || ni > 2) break;
                for (int i = 0; i < _cards.Count; i++)
                    if (((KitchenOrder)_cards[i].Tag).Status == cols[ni]) { SelectCard(i); return; }
            }
        }

        /// <summary>
        /// Runs the selected card's main button, so Enter goes through the same handler as a mouse
        /// click.
        /// </summary>
        void AdvanceSelected()
        {
            int s = SelectedCard;
            if (s >= 0 && s < _cardBtns.Count) _cardBtns[s].PerformClick();
        }

        /// <summary>
        /// Auto-sizing top-bar button with a 110×48 minimum, so short labels still give a large
        /// touch target.
        /// </summary>
        Button TopBtn(string text, Color back, EventHandler click)
        {
            Button b = Ui.Btn(text, 12, back, Color.White, click);
            b.AutoSize = true; b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.Padding = new Padding(12, 6, 12, 6);
            b.MinimumSize = new Size(110, 48);
            b.Margin = new Padding(4, 0, 4, 0);
            b.Dock = DockStyle.Fill;
            return b;
        }

        /// <summary>
        /// Builds one column: a coloured header with the title and a live count label (passed back
        /// via count), over a scrolling panel that stacks cards top-down without wrapping.
        /// </summary>
        FlowLayoutPanel MakeColumn(TableLayoutPanel parent, int col, string title, Color color, out Label count)
        {
            TableLayoutPanel box = Ui.Table(1, 2);
            Ui.Rows(box, 46f, -100f);
            box.Margin = new Padding(4);
            TableLayoutPanel head = Ui.Table(2, 1);
            Ui.Cols(head, -100f, 0f);
            head.BackColor = color;
            // Header text uses Ui.On of the header colour when Ui.Fresh is set, otherwise plain
            // white.
            Color headFore = Ui.Fresh ? Ui.On(color) : Color.White;
            Label t = Ui.Lbl(title, 15, true, ContentAlignment.MiddleLeft); t.ForeColor = headFore; t.Margin = new Padding(10, 0, 0, 0);
            head.Controls.Add(t, 0, 0);
            count = Ui.Lbl("0", 15, true, ContentAlignment.MiddleRight); count.ForeColor = headFore; count.AutoSize = true; count.Margin = new Padding(0, 0, 12, 0);
            head.Controls.Add(count, 1, 0);
            box.Controls.Add(head, 0, 0);
            FlowLayoutPanel flow = new FlowLayoutPanel();
            flow.Dock = DockStyle.Fill; flow.FlowDirection = FlowDirection.TopDown; flow.WrapContents = false; flow.AutoScroll = true;
            flow.BackColor = Themed(Ui.Mix(Ui.Bg, Ui.Gray, 0.12f), Color.FromArgb(32, 35, 40)); flow.Padding = new Padding(6);
            box.Controls.Add(flow, 0, 1);
            parent.Controls.Add(box, col, 0);
            return flow;
        }

        /// <summary>
        /// Returns the first colour when Ui.Quiet is set, otherwise the fixed dark "classic"
        /// colour.
        /// </summary>
        static Color Themed(Color quiet, Color classic)
        {
            return Ui.Quiet ? quiet : classic;
        }

        /// <summary>
        /// Uses the network source only when the mode is "network" and an IP is set; a network mode
        /// with a blank IP falls back to the local source. The default port is 8077.
        /// </summary>
        IKitchenSource MakeSource()
        {
            string mode = Store.Settings.Get("kitchen_connect", "local");
            string ip = Store.Settings.Get("kitchen_server_ip", "").Trim();
            if (mode == "network" && ip.Length > 0)
                return new NetworkKitchenSource(ip, Store.Settings.GetInt("kitchen_port", 8077));
            return new LocalKitchenSource();
        }

        /// <summary>
        /// Only a saved dialog swaps the source. _seen is cleared, so the new source's NEW orders
        /// count as unseen; because _first is already false, they beep on the next load.
        /// </summary>
        void Configure()
        {
            if (KitchenConfigForm.Configure(this))
            {
                _source = MakeSource();
                _seen.Clear();
                Refresh2();
            }
        }

        // Fetch off the UI thread when the source is the network one — a slow or dead
        // server must not freeze the board.
        bool _loading;
        /// <summary>
        /// The clock is updated on every call, even when a network load is still pending and the
        /// call returns early.
        /// </summary>
        void Refresh2()
        {
            _clock.Text = DateTime.Now.ToString("HH:mm:ss", Fmt.Inv);
            IKitchenSource src = _source;
            if (src is NetworkKitchenSource)
            {
                if (_loading) return;                       // let the last call finish first
                _loading = true;
                // The result is applied only if _source is still the same object, so a late reply
                // from a server that was just reconfigured away cannot overwrite the board.
                Ui.Background(this,
                    delegate { return src.Load(); },
                    delegate(List<KitchenOrder> got, Exception ex) { _loading = false; if (src == _source) { Show2(src, got, ex); } });
                return;
            }
            // The local source loads synchronously; any exception is handed to Show2 instead of
            // escaping the timer tick.
            List<KitchenOrder> orders = null; Exception err = null;
            try { orders = src.Load(); } catch (Exception ex) { err = ex; }
            Show2(src, orders, err);
        }

        /// <summary>
        /// On error it shows the message in red and returns, leaving the previous cards on screen.
        /// </summary>
        void Show2(IKitchenSource src, List<KitchenOrder> orders, Exception err)
        {
            if (err != null) { _status.Text = err.Message; _status.ForeColor = Ui.Red; return; }
            _status.Text = L.T("kds_connected", src.Describe());
            _status.ForeColor = Ui.Green;
            // Minutes after which a DONE order is removed; 0 or less turns auto-hide off.
            int hideMin = Store.Settings.GetInt("kitchen_autohide_min", 10);
            bool fresh = false;
            List<KitchenOrder> shown = new List<KitchenOrder>();
            foreach (KitchenOrder o in orders)
            {
                // Example: with hideMin 10 and StatusTime 12 minutes ago, the order is removed and
                // not drawn. A removal that fails is ignored; the order is still old on the next
                // poll, so removal is tried again then.
                if (o.Status == "DONE" && hideMin > 0 && (DateTime.Now - o.StatusTime).TotalMinutes >= hideMin)
                {
                    // collected orders clean themselves up
                    KitchenOrder gone = o;
                    // For the network source the removal runs on the thread pool so the board does
                    // not wait on the server.
                    if (src is NetworkKitchenSource) System.Threading.ThreadPool.QueueUserWorkItem(delegate { try { src.Remove(gone); } catch { } });
                    else { try { src.Remove(o); } catch { } }
                    continue;
                }
                shown.Add(o);
                // Only an order's first sighting counts, and it counts as fresh only if it is NEW
                // then. An order first seen already in PREP never beeps.
                if (!_seen.ContainsKey(KeyOf(o)))
                {
                    _seen[KeyOf(o)] = true;
                    if (o.Status == "NEW") fresh = true;
                }
            }
            if (fresh && !_first) { try { System.Media.SystemSounds.Exclamation.Play(); } catch { } }
            _first = false;
            // Card width is a third of the client width minus 34, at least 200. Example: 1200 px
            // gives 366, and 500 px gives 200.
            int cardW = Math.Max(200, ClientSize.Width / 3 - 34);
            // Layout is suspended across all three rebuilds so the board redraws once. The lists
            // are cleared first because Card appends to them.
            SuspendLayout();
            _cards.Clear();
            _cardBtns.Clear();
            Rebuild(_colNew, shown, "NEW", _cNew, cardW);
            Rebuild(_colPrep, shown, "PREP", _cPrep, cardW);
            Rebuild(_colDone, shown, "DONE", _cDone, cardW);
            ApplySelection();
            ResumeLayout();
        }

        protected override void OnShown(EventArgs e) { base.OnShown(e); Refresh2(); }

        int _lastW;
        /// <summary>
        /// The 20 px threshold ignores small size jitter. The _colNew check skips refreshing until
        /// BuildUi has created the columns.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // cards are sized from the column width: resize, repaint — but only on real
            // changes, a poll-timer rebuild must not flicker the board
            if (Math.Abs(ClientSize.Width - _lastW) > 20) { _lastW = ClientSize.Width; if (_colNew != null) Refresh2(); }
        }

        /// <summary>
        /// Disposes the old cards and adds cards only for orders with the given status, in load
        /// order; the count label shows how many were added.
        /// </summary>
        void Rebuild(FlowLayoutPanel flow, List<KitchenOrder> orders, string status, Label count, int cardW)
        {
            flow.SuspendLayout();
            Ui.DisposeChildren(flow);
            int n = 0;
            foreach (KitchenOrder o in orders)
            {
                if (o.Status != status) continue;
                flow.Controls.Add(Card(o, cardW));
                n++;
            }
            count.Text = n.ToString(Fmt.Inv);
            flow.ResumeLayout();
        }

        /// <summary>
        /// Min and max width are both cardW, so only the height grows with the content. The order
        /// is stored in Tag for the key and status lookups.
        /// </summary>
        Control Card(KitchenOrder o, int cardW)
        {
            Panel card = new Panel();
            card.AutoSize = true;
            card.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            card.MinimumSize = new Size(cardW, 0); card.MaximumSize = new Size(cardW, 0);
            card.BackColor = Themed(Ui.Panel, Color.White);
            card.Margin = new Padding(0, 0, 0, 8);
            card.Padding = new Padding(8);
            TableLayoutPanel box = Ui.Table(1, 5);
            box.Dock = DockStyle.Top; box.AutoSize = true;
            Ui.Rows(box, 0, 0, 0, 0, 0);
            box.Width = cardW - 16;
            // Minutes since the order time, floored at 0 so a future time shows as 0 instead of a
            // negative age.
            int age = (int)Math.Max(0, (DateTime.Now - o.Time).TotalMinutes);

            TableLayoutPanel head = Ui.Table(2, 1);
            Ui.Cols(head, -100f, 0f);
            head.AutoSize = true;
            Label ord = Ui.Lbl(L.T("kds_order") + " " + o.OrderNo.ToString(Fmt.Inv) + (Fmt.IsBlank(o.Table) ? "" : "  ·  " + o.Table),
                18, true, ContentAlignment.MiddleLeft);
            ord.AutoSize = true;
            head.Controls.Add(ord, 0, 0);
            Label time = Ui.Lbl(L.T("min_ago", age), 12, false, ContentAlignment.MiddleRight); time.AutoSize = true;
            // Ages of 10 minutes or more show in red. A paused order replaces this text with the
            // paused label in orange.
            time.ForeColor = age >= 10 ? Ui.Red : Ui.Gray;
            head.Controls.Add(time, 1, 0);
            box.Controls.Add(head, 0, 0);
            if (o.Paused) { time.Text = L.T("kds_paused"); time.ForeColor = Ui.Orange; }

            // The meta row appears only when there is a cashier or guests. The separator is added
            // only when both are present.
            if (!Fmt.IsBlank(o.Cashier) || o.Guests > 0)
            {
                Label meta = Ui.Lbl((Fmt.IsBlank(o.Cashier) ? "" : L.T("cashier") + ": " + o.Cashier)
                    + (o.Guests > 0 ? (Fmt.IsBlank(o.Cashier) ? "" : "  ·  ") + L.T("wo_guests_n", o.Guests) : ""),
                    10, false, ContentAlignment.MiddleLeft);
                meta.AutoSize = true; meta.ForeColor = Ui.Gray;
                box.Controls.Add(meta, 0, 1);
            }

            FlowLayoutPanel lines = new FlowLayoutPanel();
            lines.FlowDirection = FlowDirection.TopDown; lines.WrapContents = false;
            lines.AutoSize = true; lines.Margin = new Padding(0, 4, 0, 4);
            lines.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            foreach (string[] ln in o.Lines)
            {
                // Each line holds a quantity and a name in its first two elements. A third element
                // of "0" marks it inactive (struck out and grey); a missing third element counts
                // as active.
                bool active = ln.Length < 3 || ln[2] != "0";
                Label item = new Label();
                // UseMnemonic is off so an '&' in an item name is shown rather than taken as an
                // access key.
                item.AutoSize = true; item.UseMnemonic = false;
                item.Text = ln[0] + " × " + ln[1];
                item.Margin = new Padding(0, 1, 0, 1);
                item.MaximumSize = new Size(cardW - 24, 0);
                FontStyle style = active ? FontStyle.Bold : FontStyle.Strikeout;
                // If the font cannot be created in the requested style, Ui.F is used instead,
                // without the strikeout.
                try { item.Font = new Font(Ui.FontFamily, 15f, style, GraphicsUnit.Point); }
                catch { item.Font = Ui.F(15, active); }
                item.ForeColor = active ? Ui.Text : Themed(Ui.Gray, Color.FromArgb(150, 150, 150));
                lines.Controls.Add(item);
            }
            box.Controls.Add(lines, 0, 2);
            if (!Fmt.IsBlank(o.Note))
            {
                Label note = Ui.Lbl(L.T("wo_note_on_ticket", o.Note), 13, true, ContentAlignment.MiddleLeft);
                note.AutoSize = true; note.UseMnemonic = false;
                note.MaximumSize = new Size(cardW - 24, 0);
                note.ForeColor = Ui.Red;
                note.Margin = new Padding(0, 2, 0, 2);
                box.Controls.Add(note, 0, 3);
            }

            // NEW moves to PREP and PREP moves to DONE; any other status removes the order from
            // the source (pick-up).
            string next; Color nextColor; string nextStatus; bool remove;
            if (o.Status == "NEW") { next = L.T("kds_start"); nextColor = Ui.Blue; nextStatus = "PREP"; remove = false; }
            else if (o.Status == "PREP") { next = L.T("kds_ready"); nextColor = Ui.Green; nextStatus = "DONE"; remove = false; }
            else { next = L.T("kds_pickup"); nextColor = Ui.Gray; nextStatus = null; remove = true; }
            // The order, action and target status are copied into locals so the click handler acts
            // on this card's values.
            KitchenOrder ord2 = o;
            bool rem = remove;
            string nx = nextStatus;
            Button nbtn = Ui.Btn(next, 14, nextColor, Color.White, delegate
            {
                try
                {
                    if (rem) _source.Remove(ord2);
                    else _source.SetStatus(ord2, nx);
                }
                catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
                Refresh2();
            });
            nbtn.Dock = DockStyle.Fill;
            nbtn.Height = 48;
            nbtn.Margin = new Padding(0, 4, 0, 0);
            // The advance button is disabled while the order is paused.
            nbtn.Enabled = !o.Paused;
            if (o.Status == "DONE")
            {
                box.Controls.Add(nbtn, 0, 4); // collected: only "pick up"
            }
            else
            {
                TableLayoutPanel row = Ui.Table(2, 1);
                row.Dock = DockStyle.Top;
                row.Height = 52;
                row.Margin = new Padding(0);
                Ui.Cols(row, -100f, 120f);
                // Pause toggles: it sends the opposite of the current paused state, as read when
                // the card was built.
                bool pausing = !o.Paused;
                Button pauseBtn = Ui.Btn(L.T(o.Paused ? "kds_resume" : "kds_pause"), 12,
                    Ui.Orange, Ui.On(Ui.Orange), delegate
                {
                    try { _source.SetPaused(ord2, pausing); }
                    catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
                    Refresh2();
                });
                pauseBtn.Dock = DockStyle.Fill;
                pauseBtn.Margin = new Padding(4, 4, 0, 0);
                row.Controls.Add(nbtn, 0, 0);
                row.Controls.Add(pauseBtn, 1, 0);
                box.Controls.Add(row, 0, 4);
            }

            // Tag and both lists are set together, keeping the index match that SelectedCard and
            // AdvanceSelected rely on.
            card.Tag = o;
            _cards.Add(card);
            _cardBtns.Add(nbtn);
            card.Controls.Add(box);
            // Draws a 5 px status-coloured stripe on the left and, for the selected order, a 3 px
            // blue border. _selKey is read at paint time, so an invalidate is enough to update the
            // border.
            card.Paint += delegate(object s, PaintEventArgs e)
            {
                using (SolidBrush b = new SolidBrush(o.Status == "NEW" ? Ui.Orange
                    : o.Status == "PREP" ? Ui.Blue : Ui.Green))
                    e.Graphics.FillRectangle(b, 0, 0, 5, card.Height);
                if (KeyOf(o) == _selKey)
                {
                    using (Pen p = new Pen(Ui.Blue, 3)) e.Graphics.DrawRectangle(p, 1, 1, card.Width - 3, card.Height - 3);
                }
            };
            return card;
        }

        /// <summary>
        /// F1 and Escape are handled before the key map; any key the map does not handle goes to
        /// the base handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F1) { Shortcuts.Show(this, L.T("kds_title"), _km.Help); return true; }
            if (keyData == Keys.Escape) { Close(); return true; }
            if (_km.Handle(keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    public class KitchenConfigForm : Form
    {
        readonly ComboBox _mode;
        readonly TextBox _ip, _port;

        /// <summary>
        /// Shows the dialog modally and disposes it. It returns true only when Save has set OK;
        /// Cancel and closing the window return false.
        /// </summary>
        public static bool Configure(IWin32Window owner)
        {
            using (KitchenConfigForm f = new KitchenConfigForm()) return f.ShowDialog(owner) == DialogResult.OK;
        }

        KitchenConfigForm()
        {
            Ui.Setup(this, false);
            Text = L.T("kds_connect_cfg");
            BackColor = Ui.Panel;
            ClientSize = new Size(560, 340);
            Padding = new Padding(16);
            TableLayoutPanel grid = Ui.Table(2, 5);
            Ui.Cols(grid, 150f, -100f);
            Ui.Rows(grid, 56f, 56f, 56f, 40f, -100f);
            grid.Controls.Add(Ui.Lbl(L.T("kds_mode"), 13, false, ContentAlignment.MiddleLeft), 0, 0);
            _mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.F(13, false), Dock = DockStyle.Fill, Margin = new Padding(4, 9, 4, 9) };
            _mode.Items.Add(L.T("kds_mode_local"));
            _mode.Items.Add(L.T("kds_mode_network"));
            // Index 1 is network, any other stored mode shows as local; Save maps the index back
            // the same way.
            _mode.SelectedIndex = Store.Settings.Get("kitchen_connect", "local") == "network" ? 1 : 0;
            grid.Controls.Add(_mode, 1, 0);
            grid.Controls.Add(Ui.Lbl(L.T("kds_server_ip"), 13, false, ContentAlignment.MiddleLeft), 0, 1);
            _ip = new TextBox { Font = Ui.F(15, false), Dock = DockStyle.Fill, RightToLeft = RightToLeft.No, Text = Store.Settings.Get("kitchen_server_ip", ""), Margin = new Padding(4, 9, 4, 9) };
            MainForm.SetCue(_ip, "192.168.1.10");
            grid.Controls.Add(_ip, 1, 1);
            grid.Controls.Add(Ui.Lbl(L.T("kds_port"), 13, false, ContentAlignment.MiddleLeft), 0, 2);
            _port = new TextBox { Font = Ui.F(15, false), Dock = DockStyle.Fill, RightToLeft = RightToLeft.No, Text = Store.Settings.GetInt("kitchen_port", 8077).ToString(Fmt.Inv), Margin = new Padding(4, 9, 4, 9) };
            grid.Controls.Add(_port, 1, 2);
            Label note = Ui.Lbl(L.T("kds_mode_network"), 10, false, ContentAlignment.MiddleLeft);
            note.ForeColor = Ui.Gray;
            grid.Controls.Add(note, 1, 3);
            TableLayoutPanel btns = Ui.Table(2, 1);
            Ui.Cols(btns, -50f, -50f);
            Button ok = Ui.Btn(L.T("save"), 14, Ui.Green, Color.White, delegate { Save(); });
            ok.Dock = DockStyle.Fill;
            Button cancel = Ui.Btn(L.T("cancel"), 14, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.Cancel; });
            cancel.Dock = DockStyle.Fill;
            btns.Controls.Add(ok, 0, 0);
            btns.Controls.Add(cancel, 1, 0);
            grid.Controls.Add(btns, 0, 4);
            grid.SetColumnSpan(btns, 2);
            Controls.Add(grid);
            CancelButton = cancel;
        }

        /// <summary>
        /// Mode and trimmed IP are always written. The port is written only if it parses to
        /// 1–65535; "abc" or "70000" leaves the stored port unchanged.
        /// </summary>
        void Save()
        {
            Store.Settings.Set("kitchen_connect", _mode.SelectedIndex == 1 ? "network" : "local");
            Store.Settings.Set("kitchen_server_ip", _ip.Text.Trim());
            int port;
            if (Int32.TryParse(_port.Text.Trim(), out port) && port > 0 && port < 65536)
                Store.Settings.Set("kitchen_port", port);
            // A failed settings save is only logged; the dialog still closes with OK, so the
            // caller rebuilds its source.
            try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
            DialogResult = DialogResult.OK;
        }
    }
}
