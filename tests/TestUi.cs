using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ZalteRio;
using Xunit;

/// <summary>The helpers the tests share (use with <c>using static TestUi;</c>): driving the screens as a
/// cashier would — the windows an action opens answered in turn, buttons, fields and the number pad —
/// and the products and clock a test sets up.</summary>
public static class TestUi
{
    // ---- finding what a window shows ----

    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls) { yield return c; foreach (Control d in All(c)) yield return d; }
    }

    public static List<T> All<T>(Control root) where T : Control { return All(root).OfType<T>().ToList(); }

    /// <summary>The window's name and texts, for a failure message.</summary>
    public static string Texts(Form f)
    {
        // A message box draws its text itself (Mono keeps it in the form's msgbox_text).
        var box = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        return f.GetType().Name + ": " + (box != null ? box.GetValue(f) + " | " : "")
            + string.Join(" | ", All(f).OfType<Label>().Select(l => l.Text).Where(x => x.Length > 0));
    }

    /// <summary>The window shows the text of this key (its message included).</summary>
    public static bool HasText(Form f, string key, params object[] args) { return Texts(f).Contains(L.T(key, args)); }

    public static string TextOf(Form f) { return string.Join(" ", All(f).OfType<Label>().Select(l => l.Text)); }

    public static bool Shows(Control root, string text)
    {
        return All(root).Any(c => c.Visible && c.Text == text);
    }

    /// <summary>The form shows this text (a message, or the error line of a dialog).</summary>
    public static void Says(Control root, string text)
    {
        Assert.True(Shows(root, text), "\"" + text + "\" not shown; shown: "
            + string.Join(" | ", All(root).OfType<Label>().Where(l => l.Visible && l.Text.Length > 0).Select(l => l.Text)));
    }

    /// <summary>The control n cells to the right of the label with this text (or the box of type T in it).</summary>
    public static T Beside<T>(Control form, string labelText, int n = 1) where T : Control
    {
        Label label = All(form).OfType<Label>().FirstOrDefault(l => l.Text == labelText && l.Parent is TableLayoutPanel);
        Assert.True(label != null, "no field \"" + labelText + "\" on " + form.Text);
        var t = (TableLayoutPanel)label.Parent;
        TableLayoutPanelCellPosition at = t.GetPositionFromControl(label);
        Control c = t.GetControlFromPosition(at.Column + n, at.Row);
        return c as T ?? All(c).OfType<T>().First();
    }

    /// <summary>The box on the row the label of this text key names (the editors lay out label | field rows).</summary>
    public static T Field<T>(Control form, string key) where T : Control { return Beside<T>(form, L.T(key)); }

    public static void Fill(Control form, string key, string text) { Field<TextBox>(form, key).Text = text; }

    /// <summary>A form's own text boxes (not the one inside a number box).</summary>
    public static List<TextBox> Boxes(Form f)
    {
        return All(f).OfType<TextBox>().Where(t => !(t.Parent is UpDownBase)).ToList();
    }

    // ---- pressing and picking ----

    public static Button Btn(Control root, string key) { return All(root).OfType<Button>().First(b => b.Text == L.T(key) && b.Visible); }

    /// <summary>The first visible button showing this text, or null.</summary>
    public static Button Find(Control root, string text) { return Find(root, b => b.Text == text); }

    public static Button Find(Control root, Func<Button, bool> match)
    {
        return All(root).OfType<Button>().FirstOrDefault(b => b.Visible && match(b));
    }

    /// <summary>Clicks the visible, enabled button showing this text.</summary>
    public static void Click(Control root, string text)
    {
        Button b = All(root).OfType<Button>().FirstOrDefault(x => x.Text == text && x.Visible && x.Enabled);
        Assert.True(b != null, "no button \"" + text + "\" on " + root.Text);
        b.PerformClick();
    }

    /// <summary>A step that clicks the button of this text key.</summary>
    public static Action<Form> Click(string key, params object[] args)
    {
        return f => All(f).OfType<Button>().First(b => b.Text == L.T(key, args)).PerformClick();
    }

    /// <summary>Presses a button once the current timer tick is over, so a window the press opens gets
    /// its own turn; false when the window has no such button.</summary>
    public static bool ClickLater(Form f, string text)
    {
        Button b = All(f).OfType<Button>().FirstOrDefault(x => x.Text == text);
        if (b == null) return false;
        f.BeginInvoke((MethodInvoker)b.PerformClick);
        return true;
    }

    /// <summary>A BigMsg answered yes, or just acknowledged.</summary>
    public static void Yes(Form msg) { Click(msg, L.T("yes")); }
    public static void Ok(Form msg) { Click(msg, L.T("ok")); }

    /// <summary>Types the digits on the number pad and presses OK.</summary>
    public static void OnPad(Form pad, string digits)
    {
        foreach (char c in digits) Click(pad, c.ToString());
        Click(pad, L.T("ok"));
    }

    /// <summary>The number pad as a step: the digits pressed, then OK.</summary>
    public static Action<Form> Pad(string digits) { return f => OnPad(f, digits); }

    /// <summary>Picks the entry of the list showing this text.</summary>
    public static void Choose(ComboBox box, string shown)
    {
        int i = box.Items.Cast<object>().ToList().FindIndex(x => x.ToString() == shown);
        Assert.True(i >= 0, "no \"" + shown + "\" to pick");
        box.SelectedIndex = i;
    }

    /// <summary>Selects the row of a visible list whose record matches.</summary>
    public static void Select(Control scope, Func<object, bool> match)
    {
        foreach (ListView lv in All(scope).OfType<ListView>().Where(x => x.Visible))
            foreach (ListViewItem it in lv.Items)
                if (it.Tag != null && match(it.Tag))
                {
                    lv.SelectedItems.Cast<ListViewItem>().ToList().ForEach(x => x.Selected = false);
                    it.Selected = true;
                    it.Focused = true;
                    return;
                }
        Assert.Fail("no such row on " + scope.Text);
    }

    /// <summary>Answers a file dialog (Mono's) with this path: the file name box, then Save or Open.</summary>
    public static void FileAt(Form dialog, string path)
    {
        Label name = All(dialog).OfType<Label>().First(l => l.Text == "File name:");
        Control box = All(dialog).Where(c => c.GetType() == typeof(ComboBox)).OrderBy(c => Math.Abs(c.Top - name.Top)).First();
        box.Text = path;
        Click(dialog, All(dialog).OfType<Button>().Any(b => b.Text == "Save" && b.Visible) ? "Save" : "Open");
    }

    // ---- windows ----

    static int _level;

    /// <summary>Runs <paramref name="act"/>; each window it opens gets the next step, in order, run from
    /// that window's own loop so the watch goes on (a step may itself call Answer for the windows it opens).
    /// A window no step was written for, one a step leaves open or one stuck long after its step is closed
    /// and fails the test with its text; so does a step that failed or never came.</summary>
    public static void Answer(Action act, params Action<Form>[] steps)
    {
        var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        var answered = new Dictionary<Form, DateTime>();
        var stray = new List<string>();
        int next = 0, mine = ++_level;
        var t = new Timer { Interval = 40 };
        t.Tick += (s, e) =>
        {
            if (_level != mine) return;
            foreach (var kv in answered.ToList())
                if (kv.Key.Visible && DateTime.Now - kv.Value > TimeSpan.FromSeconds(20))
                { answered.Remove(kv.Key); stray.Add("stuck " + Texts(kv.Key)); kv.Key.Close(); }
            Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && !seen.Contains(x));
            if (f == null) return;
            seen.Add(f);
            answered[f] = DateTime.Now;
            // Windows that do their work and close by themselves (downloads) are left to it.
            if (f is CatalogDownloadForm || f is CatalogPicturesForm) return;
            if (next == steps.Length) { stray.Add(Texts(f)); f.Close(); return; }
            Action<Form> step = steps[next++];
            f.BeginInvoke((Action)(() =>
            {
                try { step(f); }
                catch (Exception ex) { stray.Add("step failed on " + Texts(f) + ": " + ex.Message); f.Close(); return; }
                // a step ends its window; one it left open would wait for ever
                if (!f.IsDisposed && f.Visible && f.DialogResult == DialogResult.None) { stray.Add("left open: " + Texts(f)); f.Close(); }
            }));
        };
        t.Start();
        try { act(); } finally { t.Stop(); t.Dispose(); _level = mine - 1; }
        Assert.Empty(stray);
        Assert.Equal(steps.Length, next);
    }

    /// <summary>The answers of the typed Answer below still waiting when a test
    /// ended (it failed); a test class stops them as it starts (StopAnswers).</summary>
    static readonly List<Timer> Live = new List<Timer>();

    public static void StopAnswers()
    {
        foreach (Timer t in Live) t.Stop();
        Live.Clear();
    }

    /// <summary>Answers the dialogs the screens open, in order, without waiting: each step waits until a form
    /// of its type (null: any not of the program's own, a message box) is the topmost one open, then acts on it. Each step has its
    /// own timer (a timer does not tick again while its own handler runs); after 30 s every dialog still open
    /// is closed, so a screen waiting for something else fails the test instead of hanging it.</summary>
    public static void Answer(params (Type type, Action<Form> act)[] steps)
    {
        int done = 0;
        for (int i = 0; i < steps.Length; i++)
        {
            int me = i;
            Timer t = new Timer { Interval = 40 };
            Live.Add(t);
            t.Tick += delegate
            {
                if (done != me) return;
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal);
                if (top == null || (steps[me].type == null ? top.GetType().Assembly == typeof(Store).Assembly : top.GetType() != steps[me].type)) return;
                t.Stop(); done++;
                steps[me].act(top);
            };
            t.Start();
        }
        DateTime until = DateTime.Now.AddSeconds(30);
        Timer dog = new Timer { Interval = 500 };
        Live.Add(dog);
        dog.Tick += delegate
        {
            if (done == steps.Length) { dog.Stop(); return; }
            if (DateTime.Now < until) return;
            dog.Stop(); done = -1;
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).Reverse().ToList()) f.Close();
        };
        dog.Start();
    }

    /// <summary>Runs <paramref name="act"/> and answers each window it opens (a modal one, or the main
    /// window) with the first handler that matches it, from that window's own loop; a modal window none
    /// matches is cancelled and fails the test. Returns the windows answered, in order.</summary>
    public static List<string> Drive(Action act, params KeyValuePair<Func<Form, bool>, Action<Form>>[] handlers)
    {
        var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        var order = new List<string>();
        var stray = new List<string>();
        var t = new Timer { Interval = 60 };
        t.Tick += (s, e) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (seen.Contains(f) || !f.Visible || !(f.Modal || f is MainForm)) continue;
                seen.Add(f);
                var h = handlers.FirstOrDefault(x => x.Key(f));
                if (h.Value == null) { stray.Add(Texts(f)); f.DialogResult = DialogResult.Cancel; continue; }
                order.Add(f.GetType().Name);
                Form target = f;
                f.BeginInvoke(new Action(() => h.Value(target)));
            }
        };
        t.Start();
        try { act(); } finally { t.Stop(); t.Dispose(); }
        Assert.Empty(stray);
        return order;
    }

    public static KeyValuePair<Func<Form, bool>, Action<Form>> On(Func<Form, bool> match, Action<Form> step)
    {
        return new KeyValuePair<Func<Form, bool>, Action<Form>>(match, step);
    }

    /// <summary>Answers the modal windows a screen opens, one step each, in order (a step returns false
    /// while its window is not yet the one it waits for); a window no step expects is cancelled and
    /// fails the test.</summary>
    public sealed class Dialogs : IDisposable
    {
        readonly Timer _t = new Timer { Interval = 100 };
        readonly Queue<Func<Form, bool>> _steps;
        Exception _error;
        int _waited;

        public Dialogs(params Func<Form, bool>[] steps)
        {
            _steps = new Queue<Func<Form, bool>>(steps);
            _t.Tick += delegate
            {
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal);
                if (top == null) return;
                try
                {
                    if (_steps.Count == 0) throw new Exception("unexpected window: " + top.Text);
                    if (_steps.Peek()(top)) { _steps.Dequeue(); _waited = 0; }
                    else if (++_waited > 100) throw new Exception("window not handled: " + top.Text);
                }
                catch (Exception ex) { if (_error == null) _error = ex; top.DialogResult = DialogResult.Cancel; }
            };
            _t.Start();
        }

        public void Dispose()
        {
            _t.Stop(); _t.Dispose();
            if (_error != null) throw new Exception(_error.Message, _error);
            if (_steps.Count > 0) throw new Exception(_steps.Count + " window(s) never opened");
        }
    }

    /// <summary>Fails the test on any message window the code opens (an error shown to the cashier)
    /// instead of waiting on it.</summary>
    public sealed class NoWindows : IDisposable
    {
        readonly Timer _t = new Timer { Interval = 100 };
        string _seen;

        public NoWindows()
        {
            _t.Tick += delegate
            {
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal);
                if (top == null) return;
                _seen = TextOf(top);
                top.DialogResult = DialogResult.Cancel;
            };
            _t.Start();
        }

        public void Dispose()
        {
            _t.Stop(); _t.Dispose();
            if (_seen != null) throw new Exception("window shown: " + _seen);
        }
    }

    /// <summary>Acts on the topmost window while a modal screen runs; message boxes are read and
    /// answered with their default button unless the step handles them.</summary>
    public sealed class ScreenDriver : IDisposable
    {
        readonly Timer _t = new Timer { Interval = 150 };
        public readonly List<string> Said = new List<string>();

        Exception _fault;
        readonly HashSet<Form> _busy = new HashSet<Form>();

        public ScreenDriver(Func<Form, bool> step)
        {
            _t.Tick += delegate
            {
                Form top = null;
                foreach (Form f in Application.OpenForms) if (f.Visible) top = f;
                if (top == null || _busy.Contains(top)) return;
                _busy.Add(top);
                // Posted, not run in the tick: a step that opens a modal screen must not hold the timer.
                top.BeginInvoke((MethodInvoker)delegate
                {
                    try
                    {
                        if (step(top)) return;
                        if (top.GetType() == typeof(Form) && top.AcceptButton != null)
                        {
                            foreach (Label l in All<Label>(top)) Said.Add(l.Text);
                            top.AcceptButton.PerformClick();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed step ends the screen, so the test reports it instead of hanging.
                        if (_fault == null) _fault = ex;
                        top.Close();
                    }
                    finally { _busy.Remove(top); }
                });
            };
            _t.Start();
        }

        public void Dispose()
        {
            _t.Stop();
            _t.Dispose();
            if (_fault != null) throw new InvalidOperationException("driver step failed", _fault);
        }
    }

    /// <summary>A control shown in a window of its own.</summary>
    public static Form Shown(Control c)
    {
        var f = new Form { Width = 1200, Height = 800 };
        c.Dock = DockStyle.Fill;
        f.Controls.Add(c);
        f.Show();
        Application.DoEvents();
        return f;
    }

    /// <summary>The main windows the tests made. The program makes one a process, and its timers end
    /// with the process; here a new start (TestShop.Fresh) ends those of the tests before.</summary>
    static readonly List<MainForm> Mains = new List<MainForm>();

    public static MainForm Track(MainForm main) { Mains.Add(main); return main; }

    public static void EndMains()
    {
        foreach (MainForm m in Mains)
        {
            foreach (var f in typeof(MainForm).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(Timer)))
                ((Timer)f.GetValue(m))?.Stop();
            m.Dispose();
        }
        Mains.Clear();
    }

    /// <summary>The till, given the whole screen as its maximised window would have.</summary>
    public static MainForm Till()
    {
        var till = Track(new MainForm());
        till.Show();
        till.Bounds = Screen.PrimaryScreen.WorkingArea;
        Application.DoEvents();
        return till;
    }

    /// <summary>Waits, answering the window's messages, until the condition holds.</summary>
    public static void Until(Func<bool> done)
    {
        DateTime end = DateTime.Now.AddSeconds(20);
        while (!done() && DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        Assert.True(done());
    }

    // ---- the shop ----

    /// <summary>A fresh shop with the owner signed in, its slips and receipts rendered for a test queue
    /// without a printer (the caller saves the settings).</summary>
    public static void ShopPrintingDry()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("printer", "test-queue");
        Store.Settings.Set("print_mode", "raster");
        Receipt.RasterDryRun = true;
    }

    public static Product Put(string name, string barcode, decimal price, string category = "General")
    {
        var p = new Product { Id = Store.NewProductId(), Name = name, Barcode = barcode, Price = price, Category = category };
        Store.AddInCategory(p);
        Store.SaveProducts();
        return p;
    }

    /// <summary>A food product with its reorder level.</summary>
    public static Product Add(string name, decimal price, decimal par, string barcode = "")
    {
        var p = new Product { Id = Store.NewProductId(), Name = name, Category = "Food", Price = price, Par = par, Barcode = barcode };
        Store.Products.Add(p);
        Store.SaveProducts();
        return p;
    }

    /// <summary>A drink on the shelf with its stock.</summary>
    public static Product Shelf(string name, decimal price, decimal stock)
    {
        var p = new Product { Id = Store.NewProductId(), Name = name, Category = "Drinks", Price = price, Cost = price / 2, Stock = stock, Par = 1m };
        Store.AddInCategory(p);
        Store.SaveProducts();
        return p;
    }

    /// <summary>The program's clock (Host.Clock) held at a moment the test moves.</summary>
    public sealed class FixedClock : IClock
    {
        public DateTimeOffset At;
        public DateTime Now { get { return At.LocalDateTime; } }
        public DateTime Today { get { return At.LocalDateTime.Date; } }
        public DateTimeOffset NowOffset { get { return At; } }
    }

    /// <summary>Runs a program (under Mono when this is Mono and the file is a .exe) to its end, its
    /// output and errors read as they come; one that has not ended within the seconds given is
    /// killed, and the test fails naming it.</summary>
    public static int Exec(string file, string args, int seconds, out string output, out string errors)
    {
        if (Type.GetType("Mono.Runtime") != null && file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            args = "\"" + file + "\" " + args;
            file = "mono";
        }
        var psi = new System.Diagnostics.ProcessStartInfo(file, args)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        using (var p = System.Diagnostics.Process.Start(psi))
        {
            var read = new[] { p.StandardOutput.ReadToEndAsync(), p.StandardError.ReadToEndAsync() };
            if (!p.WaitForExit(seconds * 1000) || !System.Threading.Tasks.Task.WaitAll(read, 10000))
            {
                try { p.Kill(); } catch (InvalidOperationException) { }
                throw new TimeoutException(file + " " + args + " did not end within " + seconds + " s");
            }
            output = read[0].Result;
            errors = read[1].Result;
            return p.ExitCode;
        }
    }

    /// <summary>A new empty folder under the temp folder.</summary>
    public static string TempDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "zr-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static string NewFile(string ext)
    {
        return Path.Combine(Path.GetTempPath(), "zr-" + Guid.NewGuid().ToString("N") + ext);
    }
}
