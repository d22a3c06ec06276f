/*
 * Tests the till's serial devices by resetting the shop with TestShop.Fresh, pointing a port
 * setting at a device object's Path, and then either opening MainForm and tapping buttons or
 * calling SerialScale and WeighDesk directly. All and Btn locate controls, Tap clicks a product
 * button while a timer answers or cancels any modal window it opens, and Cart and Status read
 * MainForm's private fields through reflection. Settings are set before Till() opens the window,
 * and each test disposes its device after the window is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalteRio;
using Xunit;

/// <summary>Serial devices: the scale, the pole display and the cash drawer on
/// pseudo-terminal pairs with a stand-in device on the far end (stubs/serial), driven from the till.</summary>
public class SerialTests
{
    static IEnumerable<Control> All(Control root)
    {
        // Depth-first walk that yields each child before its descendants, so buttons inside nested
        // panels are found; the root itself is not yielded.
        foreach (Control c in root.Controls) { yield return c; foreach (Control d in All(c)) yield return d; }
    }

    /// <summary>
    /// Matches on the localized label and skips hidden buttons; First throws if no button matches,
    /// which fails the test.
    /// </summary>
    static Button Btn(Control root, string key) { return All(root).OfType<Button>().First(b => b.Text == L.T(key) && b.Visible); }

    /// <summary>A product on the shelf; one with a unit is sold by weight.</summary>
    static Product Shelf(string name, decimal price, string unit = "")
    {
        // ByWeight follows from the unit: "kg" gives true and the default "" gives false; cost is
        // half the price, so 120 becomes 60.
        var p = new Product { Id = Store.NewProductId(), Name = name, Category = "Deli", Price = price, Cost = price / 2, Stock = 50m, Par = 1m, Unit = unit, ByWeight = unit.Length > 0 };
        Store.AddInCategory(p);
        Store.SaveProducts();
        return p;
    }

    static void Shop()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("users_nudge_shown", true);
    }

    static MainForm Till()
    {
        var main = TestUi.Track(new MainForm());
        main.Show();
        Application.DoEvents();
        return main;
    }

    /// <summary>Taps the product as the cashier does; a window it opens is answered by
    /// <paramref name="answer"/>, or, with none given (or a second one), closed and the test fails.</summary>
    static void Tap(MainForm main, Product p, Action<Form> answer = null)
    {
        var stray = new List<string>();
        var seen = new HashSet<Form>();
        // The click's modal window runs its own message loop, so this 60 ms timer still ticks on
        // the UI thread while PerformClick is blocked.
        var t = new Timer { Interval = 60 };
        t.Tick += (s, e) =>
        {
            // seen.Add in the filter handles each form once across ticks, and ToList takes a
            // snapshot before any form is closed.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && seen.Add(f)).ToList())
            {
                // The answer is cleared after its first use, so a second window counts as stray;
                // BeginInvoke runs it after the tick handler returns.
                if (answer != null) { Action<Form> a = answer; answer = null; f.BeginInvoke(new Action(() => a(f))); continue; }
                // Records the window type and the status text so the failed assertion shows what
                // the till reported.
                stray.Add(f.GetType().Name + ": " + Status(main));
                // Setting DialogResult closes the modal window, so the blocked click can return.
                f.DialogResult = DialogResult.Cancel;
            }
        };
        t.Start();
        // Product buttons are found by reference equality of Tag with the Product, and the finally
        // block stops the timer even if the click throws.
        try { All(main).OfType<Button>().First(b => b.Tag == p).PerformClick(); } finally { t.Stop(); t.Dispose(); }
        Assert.Empty(stray);
    }

    static List<SaleLine> Cart(MainForm main)
    {
        // Reflection on the private _lines field; renaming it or changing its type in MainForm
        // breaks these tests.
        return (List<SaleLine>)typeof(MainForm).GetField("_lines", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(main);
    }

    static string Status(MainForm main)
    {
        var field = typeof(MainForm).GetField("_status", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        return ((Control)field.GetValue(main)).Text;
    }

    [Fact]
    public void TappingAWeighedItemTakesItsWeightFromTheScale()
    {
        Shop();
        Product cheese = Shelf("White cheese", 120m, "kg");
        using (var scale = new WeighingScale("cas", 0.75m))
        {
            Store.Settings.Set("feat_decimal_qty", true);
            Store.Settings.Set("scale_enabled", true);
            Store.Settings.Set("scale_port", scale.Path);
            using (MainForm main = Till())
            {
                Tap(main, cheese);
                Assert.Equal(L.T("scale_read_ok", "White cheese", Fmt.Qty(0.75m, "kg")), Status(main));
                // Exactly one request went to the scale for one tap.
                Assert.Equal(new[] { "W" }, scale.Requests);
                Assert.Equal(0.75m, Cart(main).Single().Qty);
            }
        }
    }

    [Fact]
    public void TheWeighDeskTakesTheScaleWeightLessTheContainer()
    {
        Shop();
        Product olives = Shelf("Olives", 0.2m, "g");
        using (var scale = new WeighingScale("digi", 0.75m))
        {
            Store.Settings.Set("feat_decimal_qty", true);
            Store.Settings.Set("feat_weight", true);
            Store.Settings.Set("scale_enabled", true);
            Store.Settings.Set("scale_port", scale.Path);
            Store.Settings.Set("wgt_containers", "[{\"id\":\"jar\",\"name\":\"Jar\",\"tare\":\"100\"}]");
            using (MainForm main = Till())
            {
                string read = null;
                Tap(main, olives, f =>
                {
                    // Captured before the container is changed, so it is the raw scale reading.
                    read = All(f).OfType<TextBox>().First().Text;   // read off the scale as the window opened
                    All(f).OfType<ComboBox>().Single().SelectedIndex = 1;
                    Btn(f, "wgt_d_ok").PerformClick();
                });
                Assert.Equal(Fmt.Qty(0.75m) + " kg", read);
                SaleLine line = Cart(main).Single();
                // 0.75 kg is 750 g, and subtracting the Jar's tare of 100 leaves 650 g; the
                // modifier text records both the reading and the container.
                Assert.Equal(new object[] { 650m, "g", "0.75 kg, − Jar" }, new object[] { line.Qty, line.Unit, line.Modifiers });
            }
        }
    }

    [Fact]
    public void ABlendFormulaSavedWhileTheFileIsBusyLeavesTheSavedOnesAlone()
    {
        Shop();
        string oud = Shelf("Oud", 2m, "ml").Id;
        Func<string, BlendFormula> formula = name =>
        {
            var f = new BlendFormula { Name = name, Size = 100m };
            f.Parts.Add(new BlendPart { Pid = oud, Percent = 100m });
            return f;
        };
        Assert.Equal("", WeighDesk.Save(formula("House")));
        // FileShare.None holds the formulas file exclusively, so the second Save must throw
        // IOException; the next assertion checks that House survived.
        using (new FileStream(WeighDesk.FormulasPath, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => WeighDesk.Save(formula("Rose")));
        Assert.Equal(new[] { "House" }, WeighDesk.Formulas().Select(f => f.Name));
    }

    [Fact]
    public void EachScaleProtocolIsReadUnderTheSettingThatNamesIt()
    {
        TestShop.Fresh();
        // The device's message format, and the protocol setting the program offers for it.
        var pairs = new[] { new[] { "cas", "cas" }, new[] { "sics", "toledo" }, new[] { "toledo", "toledo" }, new[] { "digi", "digi" }, new[] { "generic", "generic" } };
        foreach (string[] pair in pairs)
            using (var scale = new WeighingScale(pair[0], -1.25m))
            {
                // A negative weight checks that the sign survives parsing in every format.
                ScaleReading r = SerialScale.Read(scale.Path, 9600, pair[1], true, "kg");
                Assert.True(r.Ok, pair[0] + ": " + r.Message + " " + r.RawText);
                Assert.Equal(-1.25m, r.Kg);
            }
    }

    [Fact]
    public void AMovingWeightIsRefusedUnlessTheSettingTakesIt()
    {
        TestShop.Fresh();
        using (var scale = new WeighingScale("toledo", 0.4m) { Stable = false })
        {
            Store.Settings.Set("scale_port", scale.Path);
            // With scale_stable_only at its default, a reading whose Stable flag is false is
            // refused.
            ScaleReading r = SerialScale.Read();
            Assert.Equal(new object[] { false, "unstable", L.T("scale_err_unstable") }, new object[] { r.Ok, r.Reason, r.Message });
            Store.Settings.Set("scale_stable_only", false);
            r = SerialScale.Read();
            Assert.Equal(new object[] { true, 0.4m, false }, new object[] { r.Ok, r.Kg, r.Stable });
        }
    }

    /// <summary>The till with a customer pole of this type on a stand-in panel.</summary>
    static void OnPole(string type, Action<MainForm, PoleDisplayPanel> run)
    {
        using (var pole = new PoleDisplayPanel())
        {
            Store.Settings.Set("feat_cust_display", true);
            Store.Settings.Set("cust_display_type", type);
            Store.Settings.Set("cust_pole_port", pole.Path);
            try
            {
                // The finally block calls PoleDisplay.Shutdown even when run throws, and does so
                // before the panel object is disposed.
                using (MainForm main = Till()) run(main, pole);
            }
            finally { PoleDisplay.Shutdown(); }
        }
    }

    [Fact]
    public void ThePoleDisplayShowsTheLineTappedAndTheTotal()
    {
        Shop();
        Product tea = Shelf("Mint tea", 12.5m);
        OnPole("pole", (main, pole) =>
        {
            Tap(main, tea);
            Tap(main, tea);
            string line = "Mint tea", qty = "2x" + Fmt.Money(12.5m), total = Fmt.Money(25m);
            // Right-aligns the quantity in a 20-column row; for example, if Fmt.Money gives
            // "12.50", "Mint tea" (8) plus "2x12.50" (7) leaves 5 spaces.
            string item = line + new string(' ', 20 - line.Length - qty.Length) + qty;
            // "TOTAL" takes 5 columns, so padding to 15 fills the same 20-column row.
            string sum = "TOTAL" + new string(' ', 15 - total.Length) + total;
            // Waits for this exact byte sequence and shows everything the panel received if it
            // never arrives.
            Assert.True(pole.WaitFor("\x1bl\x01\x01" + item + "\x1bl\x01\x02" + sum + "\v"), pole.Text);
            Assert.StartsWith("\x1b@\x1f\x01\f", pole.Text);
        });
    }

    [Fact]
    public void AnLedPoleDropsTheDecimalsOfATotalLongerThanItsEightCharacters()
    {
        Shop();
        Product set = Shelf("Dining set", 123456.78m);
        OnPole("led", (main, pole) =>
        {
            Tap(main, set);
            // Only the six integer digits 123456 are expected after the command prefix, with no
            // decimals.
            Assert.True(pole.WaitFor("\x1bs\x02\x1bQA123456\r"), pole.Text);
        });
    }

    [Fact]
    public void OpenDrawerPulsesTheSerialDrawer()
    {
        Shop();
        using (var drawer = new DrawerPort())
        {
            Store.Settings.Set("drawer_mode", "serial");
            Store.Settings.Set("drawer_port", drawer.Path);
            using (MainForm main = Till())
            {
                Btn(main, "open_drawer").PerformClick();
                // Waits for ten bytes, using the status text as the failure message.
                Assert.True(drawer.WaitFor(10), Status(main));
                // Two five-byte commands that differ only in their third byte, 0 in the first and
                // 1 in the second.
                Assert.Equal(new byte[] { 0x1B, 0x70, 0, 25, 250, 0x1B, 0x70, 1, 25, 250 }, drawer.Bytes);
            }
        }
    }
}
