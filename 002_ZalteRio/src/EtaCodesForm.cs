/*
 * A dialog that lists the active sellable products (variants, and products with no variants) with
 * their ETA item codes, showing those still missing a code in red. Fill rebuilds the list from
 * Store.Products when the form opens, whenever the "show all" box changes, and after every fill or
 * edit. The barcode and service-code buttons act on Eta.MissingCodes, which uses the same product
 * filter, and then refresh the list. A double-click or the edit button prompts for one product's
 * code, saves it and refreshes.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace ZalteRio {
  /* ===== ETA item codes =====
   * Lists the products that still have no ETA item code and lets them be filled in, from the
   * barcode, from the shop's service code, or by hand. */
  public class EtaCodesForm : Form {
    readonly ListView _lv;
    readonly Label _status;
    readonly CheckBox _all;

    public static void Run(IWin32Window owner) {
      // The form is shown modally, and the using block disposes of it once ShowDialog returns.
      using (EtaCodesForm f = new EtaCodesForm()) f.ShowDialog(owner);
    }

    EtaCodesForm() {
      Ui.Setup(this, false);
      Text = L.T("eta_codes_title");
      BackColor = Ui.Panel;
      ClientSize = new Size(900, 600);
      Padding = new Padding(16);
      TableLayoutPanel root = Ui.Table(2, 3);
      Ui.Cols(root, new float[] { -100f, 240f });
      Ui.Rows(root, new float[] { 70f, -100f, 36f });
      Label intro = Ui.Lbl(L.T("eta_codes_intro"), 11f, false, ContentAlignment.MiddleLeft);
      intro.ForeColor = Ui.Gray;
      root.Controls.Add(intro, 0, 0);
      root.SetColumnSpan(intro, 2);

      _lv = Ui.BigList(12f, 34);
      _lv.Columns.Add(L.T("name"), 270);
      _lv.Columns.Add(L.T("barcode"), 130);
      _lv.Columns.Add(L.T("eta_code"), 200);
      _lv.DoubleClick += delegate { EditSelected(); };
      root.Controls.Add(_lv, 0, 1);

      TableLayoutPanel side = Ui.Table(1, 6);
      Ui.Rows(side, new float[] { 62f, 62f, 40f, 62f, -100f, 62f });
      side.Margin = new Padding(8, 0, 0, 0);
      side.Controls.Add(Side(L.T("eta_use_barcodes"), Ui.Green, delegate { UseBarcodes(); }), 0, 0);
      side.Controls.Add(Side(L.T("eta_code_edit"), Ui.Blue, delegate { EditSelected(); }), 0, 1);
      _all = new CheckBox();
      _all.Text = L.T("eta_codes_show_all");
      _all.Font = Ui.F(10.5f, false);
      _all.Dock = DockStyle.Fill;
      _all.UseMnemonic = false;
      _all.CheckedChanged += delegate { Fill(); };
      side.Controls.Add(_all, 0, 2);
      side.Controls.Add(Side(L.T("eta_code_egs"), Ui.Orange, delegate { UseEgs(); }), 0, 3);
      side.Controls.Add(Side(L.T("close"), Ui.Dark, delegate { Close(); }), 0, 5);
      root.Controls.Add(side, 1, 1);

      _status = Ui.Lbl("", 11f, true, ContentAlignment.MiddleLeft);
      root.Controls.Add(_status, 0, 2);
      root.SetColumnSpan(_status, 2);
      Controls.Add(root);
      // Fill is called last, because it reads the list, the check box and the status label, which
      // must all exist by then.
      Fill();
    }

    static Button Side(string text, Color color, EventHandler click) {
      Button b = Ui.Btn(text, 11.5f, color, Color.White, click);
      b.Dock = DockStyle.Fill;
      return b;
    }

    /* Products without a code are shown in red; with "show all" the rest are listed too. */
    void Fill() {
      _lv.BeginUpdate();
      _lv.Items.Clear();
      int missing = 0;
      VariantIndex vi = new VariantIndex(Store.Products);
      foreach (Product p in Store.Products) {
        // This is the same test Eta.MissingCodes applies: inactive products are skipped, and so
        // are parents whose variants are the actual sales lines.
        if (!p.Active || !(p.IsVariant || !vi.HasVariants(p))) continue;
        bool has = !Fmt.IsBlank(p.EtaCode);
        // The count is taken before the show-all filter, so the status line reports every product
        // that lacks a code.
        if (!has) missing++;
        if (has && !_all.Checked) continue;
        ListViewItem it = new ListViewItem(p.Name);
        it.SubItems.Add(p.Barcode);
        it.SubItems.Add(has ? p.EtaCode + "  (" + Eta.CodeType(p.EtaCode) + ")" : "");
        if (!has) it.ForeColor = Ui.Red;
        // The Tag holds the Product itself, so Selected and EditSelected change the object in
        // Store.Products directly.
        it.Tag = p;
        _lv.Items.Add(it);
      }
      _lv.EndUpdate();
      _status.ForeColor = missing > 0 ? Ui.Red : Ui.GreenText;
      _status.Text = missing > 0 ? L.T("eta_codes_status", missing) : L.T("eta_codes_complete");
    }

    Product Selected { get { return _lv.SelectedItems.Count > 0 ? (Product)_lv.SelectedItems[0].Tag : null; } }

    void UseBarcodes() {
      int n = Eta.FillFromBarcodes(Eta.MissingCodes());
      BigMsg.Info(this, L.T("eta_codes_done", n));
      Fill();
    }

    void UseEgs() {
      if (!BigMsg.Confirm(this, L.T("eta_code_egs_confirm"))) return;
      int n = 0;
      // Every product without a code gets Eta.ItemCode's value, whatever its barcode; the save is
      // skipped when n stays zero.
      foreach (Product p in Eta.MissingCodes()) { p.EtaCode = Eta.ItemCode(p); n++; }
      if (n > 0) Store.SaveProducts();
      BigMsg.Info(this, L.T("eta_codes_done", n));
      Fill();
    }

    void EditSelected() {
      Product p = Selected;
      if (p == null) return;
      // The current code is offered first. Failing that, the barcode is offered only when it is an
      // unrestricted GS1 code, the same rule FillFromBarcodes uses; otherwise the field is empty.
      string suggested = Fmt.IsBlank(p.EtaCode)
        ? (Eta.CodeType(p.Barcode) == "GS1" && !BarcodeGen.IsRestricted(p.Barcode) ? p.Barcode : "")
        : p.EtaCode;
      string code = TextPrompt.Ask(this, L.T("eta_code") + " — " + p.Name, suggested);
      // Null means the prompt was cancelled. Any text that is entered, including an empty string,
      // is trimmed and stored.
      if (code == null) return;
      p.EtaCode = code.Trim();
      // A failed save is logged and reported, but the new code stays in memory and the list still
      // refreshes.
      try { Store.SaveProducts(); }
      catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
      Fill();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
      if (keyData == Keys.Escape) { Close(); return true; }
      return base.ProcessCmdKey(ref msg, keyData);
    }
  }
}
