/*
 * Keeps a masked code box in step with the user's typing. KeyDown records whether Back or Delete
 * was pressed, and each TextChanged passes the old shown text, the old raw text, the new box text,
 * the caret and that key to CodeMask.Step. The box is then rewritten with the result. The _busy
 * flag stops the code's own writes to the box from going through the mask again. The placeholder
 * is a native cue banner on single-line boxes, and a docked grey label on multiline boxes that
 * shows only while the box is empty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // Attaches a code mask to a text box: every edit is run through
    // CodeMask.Step, the box shows the formatted text, and the raw typing is
    // kept beside it. An empty box shows the format's placeholder.
    public sealed class CodeInput
    {
        readonly TextBox _box;
        readonly CodeFormat _format;
        readonly Func<string, bool> _isFree;
        /// <summary>
        /// Holds the deletion key for exactly one step. OnChanged clears it after use so that later
        /// plain typing is not treated as a delete.
        /// </summary>
        EditKey _key;
        /// <summary>
        /// While true, OnChanged returns at once. SetPlain, Clear and OnChanged set it around their
        /// own writes to the box.
        /// </summary>
        bool _busy;
        Label _hint;
        string _shown = "";
        string _raw = "";

        public static CodeInput Attach(TextBox box, CodeFormat format)
        {
            return Attach(box, format, null);
        }

        public static CodeInput Attach(TextBox box, CodeFormat format, Func<string, bool> isFree)
        {
            return new CodeInput(box, format, isFree);
        }

        CodeInput(TextBox box, CodeFormat format, Func<string, bool> isFree)
        {
            _box = box;
            _format = format;
            _isFree = isFree;
            _box.CharacterCasing = CharacterCasing.Normal;
            // Any text already in the box is taken as both shown and raw text, without running the
            // mask.
            _shown = _box.Text;
            _raw = _box.Text;
            // KeyDown fires before the TextChanged it causes, so Step sees the key that made the
            // edit.
            _box.KeyDown += (s, e) =>
            {
                _key = e.KeyCode == Keys.Back ? EditKey.Backspace
                    : e.KeyCode == Keys.Delete ? EditKey.Delete
                    : EditKey.None;
            };
            _box.TextChanged += (a, b) => OnChanged();
            ShowPlaceholder();
        }

        public string Raw { get { return _raw; } }

        public CodeFormat Format { get { return _format; } }

        // Free-form input passes through as typed; anything else is the
        // canonical form of the shown text.
        public string Value
        {
            get
            {
                // The raw typing is returned only when an isFree test exists and accepts it.
                // Otherwise the value is the canonical form of what the box shows.
                if (_isFree == null || !_isFree(_raw))
                    return CodeMask.Canonical(_box.Text, _format);
                return _raw;
            }
        }

        // Puts text in the box as it is, without running the mask.
        public void SetPlain(string text)
        {
            _busy = true;
            try
            {
                _box.Text = text ?? "";
                _shown = _box.Text;
                _raw = _box.Text;
            }
            finally { _busy = false; }
            ShowPlaceholder();
        }

        // Puts text in the box through the mask, like typing.
        public void Set(string text)
        {
            // _busy is false here, so the TextChanged event runs OnChanged and the text is masked
            // as if it had been typed.
            _box.Text = text ?? "";
        }

        public void Clear()
        {
            _busy = true;
            try
            {
                _box.Clear();
                // Clearing the undo buffer keeps Undo from bringing back the text that was just
                // cleared.
                _box.ClearUndo();
                _shown = "";
                _raw = "";
            }
            finally { _busy = false; }
            ShowPlaceholder();
        }

        void OnChanged()
        {
            if (_busy) return;
            CodeMask.State st = CodeMask.Step(_shown, _raw, _box.Text, _box.SelectionStart, _key, _format, _isFree);
            _key = EditKey.None;
            _shown = st.Shown;
            _raw = st.Raw;
            // The box is rewritten only when the mask changed the text. The caret is clamped to
            // the range 0 to the text length, so a Caret value past the end lands at the end.
            if (st.Shown != _box.Text)
            {
                _busy = true;
                try
                {
                    _box.Text = st.Shown;
                    _box.SelectionStart = Math.Max(0, Math.Min(st.Shown.Length, st.Caret));
                    _box.SelectionLength = 0;
                }
                finally { _busy = false; }
            }
            else if (_box.SelectionStart != st.Caret && st.Caret <= _box.TextLength)
            {
                _box.SelectionStart = st.Caret;
                _box.SelectionLength = 0;
            }
            ShowPlaceholder();
        }

        void ShowPlaceholder()
        {
            string text = _format.Placeholder;
            // For a single-line box, _hint is never added to the form. It only records that the
            // cue banner has been set, so SetCue runs once.
            if (!_box.Multiline)
            {
                // A single-line box has a native cue banner; set it once.
                if (_hint == null)
                {
                    _hint = new Label();
                    MainForm.SetCue(_box, text);
                }
                return;
            }
            // The label is built once and docked inside the multiline box. Clicking it gives focus
            // to the box underneath.
            if (_hint == null)
            {
                _hint = new Label();
                _hint.AutoSize = false;
                _hint.Dock = DockStyle.Top;
                _hint.Height = Math.Max(20, _box.Font.Height + 4);
                _hint.Text = text;
                _hint.TextAlign = ContentAlignment.MiddleCenter;
                _hint.ForeColor = Color.FromArgb(160, 160, 160);
                _hint.BackColor = _box.BackColor;
                _hint.Font = _box.Font;
                _hint.UseMnemonic = false;
                _hint.RightToLeft = RightToLeft.No;
                _hint.Click += (a, b) => _box.Focus();
                _box.Controls.Add(_hint);
                // The label follows later font changes so that its text and height keep matching
                // the box.
                _box.FontChanged += (a, b) =>
                {
                    if (_hint != null)
                    {
                        _hint.Font = _box.Font;
                        _hint.Height = Math.Max(20, _box.Font.Height + 4);
                    }
                };
            }
            _hint.Visible = _box.TextLength == 0;
        }
    }
}
