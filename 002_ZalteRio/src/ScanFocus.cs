using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
namespace ZalteRio {
  // Helpers that decide whether a keystroke should flow into the scanner
  // search box or stay with the control that has focus:
  //  - focus inside an editable field -> the keystroke goes to that field;
  //  - a dropdown, popup menu or combo list open -> keys belong to it.
  internal static class ScanFocus {
    internal static bool Harness = false;

    [DllImport("user32.dll")] static extern IntPtr GetFocus();
    delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool EnumThreadWindows(uint threadId, EnumProc proc, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hWnd, StringBuilder name, int max);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();

    // True when the control, or a parent below its form, is an enabled and
    // writable text box, a combo box, an up-down box or a date picker.
    public static bool IsEditable(Control c) {
      for (Control p = c; p != null; p = p.Parent) {
        if (p is Form) return false;  // reached top level without an editable inside
        TextBoxBase f = p as TextBoxBase;
        // The nearest text box decides: a read-only or disabled one returns false even if an outer
        // parent is a combo or up-down box.
        if (f != null) return !f.ReadOnly && f.Enabled;
        if (p is ComboBox || p is UpDownBase || p is DateTimePicker) return true;
      }
      return false;
    }

    // Search characters: keys that can belong to a code or name.
    public static bool IsSearchChar(char c) {
      // Control characters below space, such as backspace or enter, never count even if later
      // checks would accept them.
      if (c < ' ') return false;
      return char.IsLetterOrDigit(c) || c == '-' || c == '.';
    }

    // A printable key with no ctrl/alt modifier types text. Named specials
    // (arrows, F-keys) and ctrl/alt chords do not.
    public static bool TypesText(Keys keyData) {
      // Shift alone still types text, so only Control and Alt are masked out.
      if ((keyData & (Keys.Control | Keys.Alt)) != 0) return false;
      // Masking with KeyCode drops the modifier bits so the range tests compare the bare key.
      Keys k = keyData & Keys.KeyCode;
      if (k >= Keys.A && k <= Keys.Z) return true;
      if (k >= Keys.D0 && k <= Keys.D9) return true;
      if (k >= Keys.NumPad0 && k <= Keys.NumPad9) return true;
      switch (k) {
        case Keys.Decimal: case Keys.OemSemicolon: case Keys.Oemplus: case Keys.Oemcomma:
        case Keys.OemMinus: case Keys.OemPeriod: case Keys.OemQuestion: case Keys.Oemtilde:
        case Keys.OemOpenBrackets: case Keys.OemPipe: case Keys.OemCloseBrackets:
        case Keys.OemQuotes: case Keys.Oem8: case Keys.OemBackslash:
          return true;
      }
      return false;
    }

    // Native focus on this UI thread.
    public static Control Focused() {
      IntPtr h = GetFocus();
      // FromChildHandle maps a native child handle, such as the edit inside a combo box, to its
      // owning control; a handle outside this process's controls yields null.
      return h == IntPtr.Zero ? null : Control.FromChildHandle(h);
    }

    // A visible dropdown on this UI thread: a ToolStripDropDown control, a
    // native popup menu (#32768) or a combo box list (ComboLBox).
    public static bool MenuOpen() {
      bool open = false;
      // Stopping at the first match returns false from the callback, so EnumThreadWindows reports
      // false; its result is ignored and the captured flag carries the answer.
      EnumThreadWindows(GetCurrentThreadId(), delegate (IntPtr h, IntPtr l) {
        if (!IsWindowVisible(h)) return true;
        // Checked before the class name because ToolStrip dropdowns are managed controls whose
        // window class does not identify them as menus.
        if (Control.FromHandle(h) is ToolStripDropDown) { open = true; return false; }
        var sb = new StringBuilder(32); GetClassName(h, sb, sb.Capacity);
        string cls = sb.ToString();
        if (cls == "#32768" || cls == "ComboLBox") { open = true; return false; }
        return true;
      }, IntPtr.Zero);
      return open;
    }
  }
}
