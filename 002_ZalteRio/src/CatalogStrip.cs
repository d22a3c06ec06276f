/*
 * Five columns hold the thumbnail, the two text lines and the apply, share and settings buttons.
 * Clear, ShowStatus, ShowNotSharing and ShowFound each set Mode, Item, the thumbnail, the text and
 * the colours. Each then calls Show, which collapses the column of every unused part to zero
 * width. The buttons are made once and forward clicks to whatever handler the current mode stored.
 * The strip owns the thumbnail image and disposes it when it is replaced or the strip is disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // A strip showing the picture and name of a catalogue product, a status line, or the
    // offer to share a catalogue, with the buttons that go with each.
    public class CatalogStrip : TableLayoutPanel
    {
        public const int StripHeight = 66;
        /// <summary>
        /// Here the key is only written on the apply button as a hint; nothing in the strip listens
        /// for it.
        /// </summary>
        public const Keys ApplyKey = Keys.F2;

        // What the strip is showing, for tests.
        public const int Hidden = 0, Status = 1, NotSharing = 2, Found = 3;

        /// <summary>
        /// These indices follow the order of the widths given in the constructor.
        /// </summary>
        private const int ThumbCol = 0, ApplyCol = 2, ShareCol = 3, SettingsCol = 4;
        private readonly PictureBox _thumb;
        private readonly Label _title;
        private readonly Label _sub;
        private readonly Button _apply;
        private readonly Button _share;
        private readonly Button _settings;
        private EventHandler _onApply, _onShare, _onSettings;
        private Image _img;
        private bool _applyOn;
        public int Mode;
        public CatalogItem Item;

        public CatalogStrip()
        {
            ColumnCount = 5;
            RowCount = 1;
            ColumnStyles.Clear();
            // A negative width means a percentage: -100 gives the text column the rest of the
            // room, and the others are pixels. The thumbnail column is StripHeight wide, the same
            // as the strip.
            foreach (float w in new float[] { StripHeight, -100, 130, 150, 150 })
                ColumnStyles.Add(w < 0 ? new ColumnStyle(SizeType.Percent, -w) : new ColumnStyle(SizeType.Absolute, w));
            Ui.Rows(this, -100);
            Dock = DockStyle.Fill;
            Margin = new Padding(0, 2, 0, 4);
            Padding = new Padding(4);
            BackColor = Ui.Bg;

            _thumb = new PictureBox();
            _thumb.SizeMode = PictureBoxSizeMode.Zoom;
            _thumb.BackColor = Color.White;
            _thumb.Dock = DockStyle.Fill;
            _thumb.Margin = new Padding(0, 0, 6, 0);
            Controls.Add(_thumb, ThumbCol, 0);

            TableLayoutPanel right = Ui.Table(1, 2);
            Ui.Rows(right, -55, -45);
            _title = Ui.Lbl("", 12, true, ContentAlignment.MiddleLeft);
            _title.AutoEllipsis = true;
            _sub = Ui.Lbl("", 10, false, ContentAlignment.TopLeft);
            _sub.ForeColor = Ui.Gray;
            _sub.AutoEllipsis = true;
            right.Controls.Add(_title, 0, 0);
            right.Controls.Add(_sub, 0, 1);
            Controls.Add(right, 1, 0);

            // The handler is read at click time, so a later ShowFound can swap in a new action
            // without rewiring the button.
            _apply = StripBtn(L.T("cat_apply"), Ui.Green, delegate (object s, EventArgs e) { if (_onApply != null) _onApply(s, e); });
            // The shortcut is written on the name: a cashier who sees it once stops looking.
            Shortcuts.Hint(_apply, Shortcuts.Name(ApplyKey));
            Controls.Add(_apply, ApplyCol, 0);

            _share = StripBtn(L.T("cat_share_on"), Ui.Green, delegate (object s, EventArgs e) { if (_onShare != null) _onShare(s, e); });
            Controls.Add(_share, ShareCol, 0);

            _settings = StripBtn(L.T("cat_open_backup"), Ui.Blue, delegate (object s, EventArgs e) { if (_onSettings != null) _onSettings(s, e); });
            Controls.Add(_settings, SettingsCol, 0);

            // Starts hidden, with every side column at zero width.
            Clear();
        }

        private static Button StripBtn(string text, Color color, EventHandler click)
        {
            Button b = Ui.Btn(text, 11, color, Color.White, click);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(4, 2, 0, 2);
            return b;
        }

        public string TitleText { get { return _title.Text; } }
        public string SubText { get { return _sub.Text; } }
        public bool HasThumbnail { get { return _thumb.Image != null; } }
        /// <summary>
        /// Kept in a field because Control.Visible reads false while a parent is hidden, even when
        /// the button was asked to show.
        /// </summary>
        public bool ApplyShown { get { return _applyOn; } }

        public void Clear()
        {
            // Clear leaves the title colour, the font and the back colour as they were; each Show
            // method sets its own.
            Mode = Hidden; Item = null; SetThumb(null);
            _title.Text = ""; _sub.Text = "";
            Show(false, false, false, false);
        }

        public void ShowStatus(string text, Color color)
        {
            Mode = Status; Item = null; SetThumb(null);
            _title.Text = text;
            _title.ForeColor = color;
            _title.Font = Ui.F(11, false);
            _title.AutoEllipsis = true;
            _sub.Text = "";
            Show(false, false, false, false);
            BackColor = Ui.Bg;
        }

        public void ShowNotSharing(EventHandler share, EventHandler settings)
        {
            Mode = NotSharing; Item = null; SetThumb(null);
            _title.Text = L.T("cat_share_why");
            _title.ForeColor = Ui.Text;
            _title.Font = Ui.F(10, false);
            _title.AutoEllipsis = false;
            _sub.Text = "";
            _onShare = share;
            _onSettings = settings;
            // Only the two offer buttons show; the thumbnail and apply columns collapse.
            Show(false, false, true, true);
            BackColor = Color.FromArgb(255, 243, 224);
        }

        public void ShowFound(CatalogItem it, string subText, bool withApply, EventHandler apply)
        {
            Mode = Found; Item = it;
            // The item must not be null, since its name is read at once.
            _title.Text = it.Name;
            _title.ForeColor = Ui.Text;
            _title.Font = Ui.F(12, true);
            _title.AutoEllipsis = true;
            _sub.Text = subText;
            _onApply = apply;
            // The thumbnail column opens even before a picture arrives; SetPicture fills it later.
            Show(true, withApply, false, false);
            BackColor = Color.FromArgb(232, 245, 233);
        }

        /// <summary>
        /// Changes only the second line and keeps the mode and the item.
        /// </summary>
        public void SetSub(string text) { _sub.Text = text; }

        public void SetPicture(byte[] jpeg) { SetThumb(CatalogNet.FromBytes(jpeg)); }

        private void SetThumb(Image img)
        {
            // The new image is put in the box before the old one is disposed, so the box never
            // holds a disposed image. Errors on dispose are ignored.
            Image old = _img; _img = img; _thumb.Image = img;
            if (old != null) try { old.Dispose(); } catch { }
        }

        private void Show(bool thumb, bool apply, bool share, bool settings)
        {
            // A width of zero collapses the column, and hiding the control keeps it from taking
            // focus or clicks.
            ColumnStyles[ThumbCol].Width = thumb ? StripHeight : 0;
            _thumb.Visible = thumb;
            ColumnStyles[ApplyCol].Width = apply ? 130 : 0;
            _apply.Visible = apply; _applyOn = apply;
            ColumnStyles[ShareCol].Width = share ? 150 : 0;
            _share.Visible = share;
            ColumnStyles[SettingsCol].Width = settings ? 150 : 0;
            _settings.Visible = settings;
        }

        protected override void Dispose(bool disposing)
        {
            // Frees the thumbnail the strip owns; the PictureBox only points to it.
            if (disposing) SetThumb(null);
            base.Dispose(disposing);
        }
    }
}
