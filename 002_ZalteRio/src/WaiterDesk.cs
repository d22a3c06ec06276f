/*
 * Holds the rules for taking table orders and the floor screen that uses them. WaiterDesk builds
 * table spots from the held orders, filters carte tiles, prices waiter lines as sale lines, and
 * sends a round: it saves the round on a held order first, then may write and print a kitchen
 * ticket. WaiterTablesForm draws a button per spot and keeps the picked label. After each action
 * it rebuilds through Fill, which ends in ShowPicked. It opens the order form to add a round, or
 * hands a held order back through Pick for payment.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
	/// <summary>
	/// The rules of the order-takers desk: takes only active carte items, and puts its order on the shared hold board
	/// or on a floor table - a round that is added later goes out on a ticket of its own.
	/// </summary>
	public static class WaiterDesk
	{
		/// <summary>Lines an order may have.</summary>
		public const int MaxLines = 80;
		public const int MaxQty = 100;
		/// <summary>
		/// Send caps the guest count here; asking for 800 guests stores 500.
		/// </summary>
		public const int MaxGuests = 500;
		public const int MaxNote = 500;
		public const int MaxTiles = 200;

		/// <summary>
		/// False when nobody is signed in, so a form opened without a session gets the full layout
		/// with the pay button.
		/// </summary>
		public static bool WaiterOnly { get { return Session.Current != null && !Perms.CanTakePayment(Session.Current); } }

		public static List<WaiterSpot> Spots()
		{
			// The setting is clamped to 1..60: 0 gives 1, 75 gives 60, and a missing setting gives
			// 12.
			int n = Math.Max(1, Math.Min(60, Store.Settings.GetInt("table_count", 12)));
			return TableBoard.Build(Store.LoadHeld(), n, Store.HeldInCart);
		}

		public static List<HeldOrder> TakeawayOrders() { return TableBoard.Takeaway(Store.LoadHeld(), Store.HeldInCart); }

		public static WaiterSpot Spot(string table)
		{
			// Both sides go through TableText.Key, so labels the key treats as equal match the
			// same spot.
			string key = TableText.Key(table);
			foreach (WaiterSpot s in Spots())
				if (TableText.Key(s.Label) == key) return s;
			// No match yields a bare spot carrying only the label, so Send can still open a fresh
			// order for it.
			return new WaiterSpot { Label = table };
		}

		/// <summary>Why this table can't take a round right now - it is on the Till cart, or part-paid out there.</summary>
		public static string LockReason(WaiterSpot s)
		{
			// The cart check comes first, so a table that is both on the cart and part-paid
			// reports the cart reason.
			if (s.InCart) return L.T("wo_in_cart");
			if (s.InParts) return L.T("tb_parts_locked");
			return null;
		}

		/// <summary>Carte tiles. Variants show only in a search, and not when their parent matches it too.</summary>
		public static List<Product> Products(string category, string query)
		{
			// A null query counts as empty; a lowered, trimmed query lets the matching below
			// ignore case and surrounding spaces.
			string q = (query ?? "").Trim().ToLowerInvariant();
			bool variants = Store.Feature("feat_variants");
			bool recipes = Store.Feature("feat_recipes");
			VariantIndex index = new VariantIndex(Store.Products);
			List<Product> result = new List<Product>();
			foreach (Product p in Store.Products)
			{
				if (!p.Active || Recipes.HiddenFromTill(p, recipes)) continue;
				if (category != null && p.Category != category) continue;
				if (p.IsVariant)
				{
					// Variant tiles need the feature on and a non-empty query, so browsing a
					// category never shows them.
					if (!variants || q.Length == 0) continue;
					Product parent = index.FindById(p.Parent);
					// When the active parent already matches, only the parent tile stays, so one
					// product does not appear twice.
					if (parent != null && parent.Active && AltNames.Matches(parent, q)) continue;
				}
				// A product also passes when its lowered category contains the query, so searching
				// a category name lists its items.
				if (q.Length == 0 || AltNames.Matches(p, q) ||
					p.Category.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0)
					result.Add(p);
			}
			return result;
		}

		public static List<string> Categories()
		{
			List<string> cats = new List<string>();
			// Built from the unfiltered browse list, so only categories of visible non-variant
			// items appear, in first-seen order with no duplicates.
			foreach (Product p in Products(null, ""))
				if (!Fmt.IsBlank(p.Category) && !cats.Contains(p.Category)) cats.Add(p.Category);
			return cats;
		}

		/// <summary>One line, priced and costed like the till would price it.</summary>
		public static SaleLine ToLine(WaiterLine w)
		{
			Product p = w.P;
			// Price adds the line's option delta to the sell price. Cost uses the recipe cost for
			// the chosen options, unless recipes are off, the item has no recipe, or it is
			// prepared ahead with a positive stored cost. Unit stays blank unless decimal
			// quantities are on.
			return new SaleLine
			{
				ProductId = p.Id, Name = p.Name, Category = p.Category, Price = p.SellPrice + w.Delta,
				Cook = p.Cook, Qty = w.Qty, Modifiers = w.ModifiersText,
				Cost = Store.Feature("feat_recipes") && Recipes.HasRecipe(p) && !(p.PreparedAhead && p.Cost > 0)
				       ? Recipes.LineCost(Store.Products, p, w.Options)
				       : p.Cost,
				Unit = Store.Feature("feat_decimal_qty") ? p.Unit : ""
			};
		}

		/// <summary>
		/// Builds an unsaved order for display only: it has no number or time and is not stored.
		/// </summary>
		public static HeldOrder Preview(string table, IList<WaiterLine> items)
		{
			HeldOrder h = new HeldOrder { Table = table };
			foreach (WaiterLine w in items) h.Lines.Add(ToLine(w));
			return h;
		}

		/// <summary>Puts the round on the table order (or holds a new one) and sends it to the kitchen. Throws the lock reason, or a print error if the kitchen ticket did not print.</summary>
		public static HeldOrder Send(string table, int guests, IList<WaiterLine> items, string note)
		{
			// The lock is checked before anything is saved, so a refused round leaves the order
			// untouched.
			WaiterSpot s = Spot(table);
			string lock_ = LockReason(s);
			if (lock_ != null) throw new InvalidOperationException(lock_);
			note = Tsv.Clean(note);
			HeldOrder o = s.Held;
			bool fresh = o == null;
			// The existing lines are copied before the new ones are added, so KitchenRound can
			// tell this round's lines from earlier ones.
			List<SaleLine> old = fresh ? null : BillSplit.Snapshot(o.Lines);
			if (fresh)
			{
				// Only a new order takes a receipt number.
				o = new HeldOrder { No = Store.NextReceiptNo(), Time = DateTime.Now, Table = table, Cashier = Session.Name };
			}
			foreach (WaiterLine w in items) o.Lines.Add(ToLine(w));
			// The guest count is set once; later rounds keep the first value.
			if (o.Guests == 0 && guests > 0) o.Guests = Math.Min(guests, MaxGuests);
			// Notes add up across rounds, joined by " / ".
			if (note.Length > 0) o.KitchenNote = Fmt.IsBlank(o.KitchenNote) ? note : o.KitchenNote + " / " + note;
			// The order is saved and logged before the kitchen step, so a print failure still
			// leaves the round on the order.
			Store.SaveHeld(o);
			Store.Log("waiter: " + table + " #" + o.No.ToString(Fmt.Inv) + " " + items.Count.ToString(Fmt.Inv) + " item(s), " + o.Guests.ToString(Fmt.Inv) + " guest(s), by " + Session.Name);
			if (!Store.KitchenEnabled) return o;

			Sale ticket;
			// A new order sends the whole order as its ticket. A later round gets a ticket built
			// from the old copy, and a null result means there is nothing new to send.
			if (fresh)
			{
				ticket = o.ToSale();
				ticket.Cashier = Session.Name;
			}
			else
			{
				ticket = BillSplit.KitchenRound(o, old, Session.Name);
				if (ticket == null) return o;
				ticket.Guests = o.Guests;
				// The ticket carries only this round's note, not the accumulated one.
				ticket.KitchenNote = note;
			}
			Store.WriteKitchenOrder(ticket, !fresh);
			if (Store.Settings.GetBool("kitchen_print", false))
			{
				try { Receipt.PrintKitchenTicket(ticket); }
				catch (Exception ex) { Store.Log(ex); throw new WaiterPrintException(L.T("print_error", ex.Message)); }
			}
			return o;
		}
	}

	/// <summary>
	/// Lets callers tell a print failure apart from a locked table, which Send throws as
	/// InvalidOperationException.
	/// </summary>
	public class WaiterPrintException : Exception { public WaiterPrintException(string m) : base(m) { } }

	/// <summary>The floor: tables free or busy. Picking a table shows its order; a round is added on the order form.</summary>
	public class WaiterTablesForm : Form
	{
		private readonly FlowLayoutPanel _grid;
		private readonly Label _head, _state, _items, _banner;
		private readonly Button _add, _pay, _held;
		private string _picked;
		/// <summary>
		/// The held order handed back to the caller; it stays null when the form is closed without
		/// choosing one.
		/// </summary>
		private HeldOrder _resume;
		private bool _payOff;

		/// <summary>
		/// Returns the order to resume, or null, plus whether the held list asked for pay-off.
		/// </summary>
		public static HeldOrder Pick(IWin32Window owner, bool cartEmpty, out bool payOff)
		{
			using (WaiterTablesForm f = new WaiterTablesForm())
			{
				f._cartEmpty = cartEmpty;
				f.ShowDialog(owner);
				payOff = f._payOff;
				return f._resume;
			}
		}

		/// <summary>
		/// Read only by PayOpen, so Pick can set it after the constructor has already run Fill.
		/// </summary>
		private bool _cartEmpty = true;

		internal WaiterTablesForm()
		{
			Ui.Setup(this, true);
			Text = L.T("tables");
			bool full = !WaiterDesk.WaiterOnly;

			TableLayoutPanel root = Ui.Table(1, 2);
			Ui.Rows(root, 66, -100);

			TableLayoutPanel bar = Ui.Table(2, 1);
			Ui.Cols(bar, -100, 150);
			bar.BackColor = Ui.Panel; bar.Padding = new Padding(12, 6, 12, 6);
			bar.Controls.Add(Ui.Lbl(L.T("tables"), 18, true, ContentAlignment.MiddleLeft), 0, 0);
			Button close = Ui.Btn(L.T("close"), 14, Ui.Gray, Ui.On(Ui.Gray), delegate { Close(); });
			close.Dock = DockStyle.Fill;
			bar.Controls.Add(close, 1, 0);
			CancelButton = close;
			root.Controls.Add(bar, 0, 0);

			TableLayoutPanel body = Ui.Table(2, 1);
			Ui.Cols(body, -100, 380);
			_grid = new FlowLayoutPanel();
			_grid.Dock = DockStyle.Fill;
			_grid.AutoScroll = true;
			_grid.Padding = new Padding(10);
			_grid.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
			body.Controls.Add(_grid, 0, 0);

			TableLayoutPanel side = Ui.Table(1, 7);
			// The pay row gets height 0 for waiter-only users, hiding that button's space.
			Ui.Rows(side, 52, 56, -100, 34, 76, full ? 64 : 0, 72);
			side.BackColor = Ui.Panel; side.Padding = new Padding(12);
			_head = Ui.Lbl(L.T("wo_pick_table"), 18, true, ContentAlignment.MiddleCenter);
			side.Controls.Add(_head, 0, 0);
			_state = Ui.Lbl("", 13, false, ContentAlignment.MiddleCenter);
			_state.ForeColor = Ui.Gray;
			side.Controls.Add(_state, 0, 1);
			Panel itemsPanel = new Panel(); itemsPanel.Dock = DockStyle.Fill; itemsPanel.AutoScroll = true;
			_items = Ui.Lbl("", 13, false, L.IsRtl ? ContentAlignment.TopRight : ContentAlignment.TopLeft);
			_items.Dock = DockStyle.Top; _items.AutoSize = true; _items.UseMnemonic = false;
			// The width limit makes the auto-sized label wrap inside the 380-wide side column.
			_items.MaximumSize = new Size(340, 0);
			itemsPanel.Controls.Add(_items);
			side.Controls.Add(itemsPanel, 0, 2);
			_banner = Ui.Lbl("", 12, true, ContentAlignment.MiddleCenter);
			_banner.ForeColor = Ui.GreenText; _banner.UseMnemonic = false;
			side.Controls.Add(_banner, 0, 3);
			_add = Ui.Btn(L.T("wo_add_order"), 18, Ui.Green, Ui.On(Ui.Green), delegate { AddOrder(); });
			_add.Dock = DockStyle.Fill; _add.Enabled = false;
			_add.Margin = new Padding(3, 3, 3, 4);
			side.Controls.Add(_add, 0, 4);
			_pay = Ui.Btn(L.T("wo_pay_open"), 14, Ui.Blue, Ui.On(Ui.Blue), delegate { PayOpen(); });
			_pay.Dock = DockStyle.Fill; _pay.Enabled = false; _pay.Visible = full; _pay.UseMnemonic = false;
			_pay.Margin = new Padding(3, 3, 3, 4);
			side.Controls.Add(_pay, 0, 5);
			_held = Ui.Btn(L.T("wo_held_btn"), 12, Ui.Dark, Ui.On(Ui.Dark), delegate { OpenHeld(HeldOfPicked()); });
			_held.Dock = DockStyle.Fill; _held.UseMnemonic = false;
			_held.Margin = new Padding(3, 3, 3, 0);
			side.Controls.Add(_held, 0, 6);
			body.Controls.Add(side, 1, 0);

			root.Controls.Add(body, 0, 1);
			Controls.Add(root);
			Fill();
		}

		private void Fill()
		{
			_grid.SuspendLayout();
			// The old tile buttons are disposed before the rebuild, so refreshing does not pile up
			// controls.
			Ui.DisposeChildren(_grid);
			string picked = _picked == null ? null : TableText.Key(_picked);
			foreach (WaiterSpot s in WaiterDesk.Spots())
			{
				// Each tile's click handler captures its own spot through this local.
				WaiterSpot spot = s;
				string text = s.Label;
				if (s.Busy)
				{
					text += "\n" + (s.Held.Guests > 0 ? L.T("wo_guests_n", s.Held.Guests) + "\n" : "") + Fmt.Money(s.Total);
				}
				else text += "\n" + L.T("wo_free");
				// The picked table is blue, a busy one orange, and a free one light gray with
				// normal text.
				Color c = TableText.Key(s.Label) == picked ? Ui.Blue : (s.Busy ? Ui.Orange : Ui.LightGray);
				Button b = Ui.Btn(text, 14, c, c == Ui.LightGray ? Ui.Text : Ui.On(c), delegate { Pick(spot.Label); });
				b.Size = new Size(140, 112);
				b.Margin = new Padding(6);
				b.UseMnemonic = false;
				_grid.Controls.Add(b);
			}
			List<HeldOrder> take = WaiterDesk.TakeawayOrders();
			Button ta = Ui.Btn(L.T("takeaway") + "\n" + (take.Count > 0 ? L.T("wo_orders_n", take.Count) : L.T("held_empty")),
				14, Ui.Gray, Ui.On(Ui.Gray), delegate { OpenHeld(take.Count > 0 ? take[0].No : 0); });
			ta.Size = new Size(140, 112);
			ta.Margin = new Padding(6);
			ta.UseMnemonic = false;
			_grid.Controls.Add(ta);
			_grid.ResumeLayout();
			ShowPicked();
		}

		/// <summary>
		/// Clears the sent banner, then redraws so the new pick is highlighted.
		/// </summary>
		private void Pick(string label) { _picked = label; _banner.Text = ""; Fill(); }

		private int HeldOfPicked()
		{
			if (_picked == null) return 0;
			WaiterSpot s = WaiterDesk.Spot(_picked);
			// Returns 0 when no table is picked or the picked table is free.
			return !s.Busy ? 0 : s.Held.No;
		}

		private void ShowPicked()
		{
			if (_picked == null) { _add.Enabled = false; _pay.Enabled = false; return; }
			WaiterSpot s = WaiterDesk.Spot(_picked);
			_head.Text = s.Label;
			string lock_ = WaiterDesk.LockReason(s);
			// Pay is enabled for any busy table, even a locked one; PayOpen explains the lock.
			_add.Enabled = lock_ == null;
			_pay.Enabled = s.Busy;
			if (s.Busy)
			{
				List<string> meta = new List<string>();
				if (s.Held.Guests > 0) meta.Add(L.T("wo_guests_n", s.Held.Guests));
				// Minutes since the order was held, truncated toward zero.
				meta.Add(L.T("held_since", (int)(DateTime.Now - s.Held.Time).TotalMinutes));
				meta.Add(Fmt.MoneyCur(s.Total));
				// A lock reason replaces the summary and shows in red.
				_state.Text = lock_ ?? string.Join("  ·  ", meta.ToArray());
				_state.ForeColor = lock_ != null ? Ui.Red : Ui.Gray;
				List<string> rows = new List<string>();
				foreach (SaleLine l in s.Held.Lines)
					rows.Add(Fmt.Qty(l.Qty, l.Unit) + " × " + l.DisplayFor(L.IsRtl));
				if (!Fmt.IsBlank(s.Held.KitchenNote)) rows.Add(L.T("wo_note_on_ticket", s.Held.KitchenNote));
				_items.Text = string.Join("\n", rows.ToArray());
			}
			else
			{
				_state.Text = L.T("wo_free");
				_state.ForeColor = Ui.Gray;
				_items.Text = "";
			}
		}

		private void AddOrder()
		{
			if (_picked == null) return;
			WaiterSpot s = WaiterDesk.Spot(_picked);
			string lock_ = WaiterDesk.LockReason(s);
			// The lock is checked again because the table may have changed since the panel was
			// drawn; Fill shows the current state.
			if (lock_ != null) { BigMsg.Info(this, lock_); Fill(); return; }
			using (WaiterOrderForm f = new WaiterOrderForm(s))
			{
				f.ShowDialog(this);
				if (f.Sent) _banner.Text = L.T("wo_sent_ok", s.Label);
			}
			Fill();
		}

		private void PayOpen()
		{
			if (_picked == null) return;
			// Checks run in order. A part-paid table, or one with more than one order, goes to the
			// held list instead. Only a single free-standing order is returned directly for
			// payment.
			if (WaiterDesk.WaiterOnly) { BigMsg.Info(this, L.T("pay_no_right")); return; }
			WaiterSpot s = WaiterDesk.Spot(_picked);
			if (!s.Busy) return;
			if (!_cartEmpty) { BigMsg.Info(this, L.T("cart_not_empty")); return; }
			if (s.InCart) { BigMsg.Info(this, L.T("wo_in_cart")); return; }
			if (s.InParts) { BigMsg.Info(this, L.T("tb_parts_locked")); OpenHeld(s.Held.No); return; }
			if (s.Orders > 1) { OpenHeld(s.Held.No); return; }
			_resume = s.Held; _payOff = false;
			Close();
		}

		private void OpenHeld(int no)
		{
			bool payOff;
			// A null result means nothing was chosen, so the floor is redrawn and the form stays
			// open.
			HeldOrder o = TablesForm.Pick(this, no, out payOff);
			if (o != null) { _resume = o; _payOff = payOff; Close(); return; }
			Fill();
		}
	}
}
