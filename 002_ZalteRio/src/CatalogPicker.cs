using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio {
  public static class CatalogPicker {
    /// <summary>Shows the picker; returns how many products were added (0 when none or on failure).</summary>
    public static int Run(IWin32Window owner, EventHandler importCsv) {
      // Nothing is fetched or shown unless the access gate lets it through.
      if (!CatalogAccess.Gate(owner)) return 0;
      List<CatalogItem> items = Catalog.Ensure(owner, importCsv);
      if (items == null) return 0;
      // An empty catalog is a success with nothing to offer, so only CSV import or a note is
      // shown.
      if (items.Count == 0) {
        if (importCsv == null) BigMsg.Info(owner, L.T("catalog_later", L.T("catalog_empty_reason")));
        else if (BigMsg.Confirm(owner, L.T("catalog_empty"))) importCsv(null, EventArgs.Empty);
        return 0;
      }
      using (CatalogPickForm f = new CatalogPickForm(items)) {
        f.ShowDialog(owner);
        return f.Added;
      }
    }
    /// <summary>Appends the catalog button to a page's side column; picking products then runs done so the caller refreshes its own list.</summary>
    public static void SideButton(TableLayoutPanel side, int row, EventHandler done, EventHandler importCsv) {
      if (side.RowCount <= row) { side.RowCount = row + 1; side.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); }
      EventHandler after = done;
      EventHandler import = importCsv;
      Button b = Ui.Btn(L.T("catalog_btn"), 12, Ui.Green, Color.White, delegate(object s, EventArgs e) {
        // done runs only when at least one product was added.
        if (Run(((Control)s).FindForm(), import) > 0 && after != null) after(s, e);
      });
      b.Dock = DockStyle.Fill;
      side.Controls.Add(b, 0, row);
    }

    // Asks once, at a POS with no products yet (catalog_offered gates it).
    public static void OfferOnFirstRun(IWin32Window owner) {
      try {
        if (Store.Products.Count > 0 || Store.Settings.GetBool("catalog_offered", false)) return;
        // The flag is saved before asking, so the offer is made once even if the user declines or
        // the app stops.
        Store.Settings.Set("catalog_offered", true);
        Store.Settings.Save();
        CatalogInfo stock = CatalogInfo.None;
        try {
          if (Catalog.Shipped) stock = CatalogInfo.Parse(CatalogInfo.ReadJson(CatalogFiles.ShippedInfoPath(Store.AppDir, Catalog.Country)));
          // The shipped info is used first; a count of 0 or below falls back to the info saved in
          // the data folder.
          if (stock.Products <= 0) stock = CatalogInfo.Parse(CatalogInfo.ReadJson(Catalog.InfoPath));
        } catch (Exception e) { Store.Log(e); }
        if (!BigMsg.Confirm(owner, CatalogInfo.OfferText(stock))) return;
        Run(owner, null);
      } catch (Exception e) { Store.Log(e); }
    }
  }
}
