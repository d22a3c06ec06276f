/*
 * Supplies device pictures and the controls built on them. Get maps a device key to an art file,
 * falling back to the generic picture, scales it to a square bitmap and caches the result per file
 * and size. Box, Beside and Tile wrap those cached images in controls, and Mark switches a tile
 * between its plain and chosen look. GridHeight predicts how tall a wrapping tile grid gets at a
 * width, and RowFit uses it, or measured label text, to resize absolute table rows after layout
 * has settled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using SolsaTec.Devices;

namespace ZalteRio
{
    public static class DevicePictures
    {
        // One catalogue for every device list. Rendering is the safety layer:
        // an unknown picture is the neutral generic picture.
        private static readonly Dictionary<string, Image> _cache = new Dictionary<string, Image>(StringComparer.Ordinal);

        // A tile: the image on top over its caption. One size everywhere.
        public const int TileWidth = 132, TileHeight = 136, TilePicture = 84;

        /// <summary>
        /// The lock covers the decode too, so each file and size pair renders only once. When the
        /// key and the generic fallback both have no file, or size is not positive, null is
        /// returned and nothing is cached.
        /// </summary>
        public static Image Get(string key, int size)
        {
            string file = DeviceArt.FileFor(key);
            if (file.Length == 0) file = DeviceArt.FileFor("generic-unknown");
            if (file.Length == 0 || size <= 0) return null;
            string cacheKey = file + "@" + size;
            lock (_cache)
            {
                Image cached;
                if (_cache.TryGetValue(cacheKey, out cached)) return cached;
                Image rendered = null;
                try
                {
                    using (Stream stream = DeviceArt.Open(file))
                    {
                        // A null stream leaves rendered null, and that null is cached below.
                        if (stream != null)
                        using (Image source = Image.FromStream(stream))
                        {
                            // Always stretched to size by size, whatever the source aspect ratio.
                            var out_ = new Bitmap(size, size, PixelFormat.Format32bppArgb);
                            using (Graphics graphics = Graphics.FromImage(out_))
                            {
                                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                graphics.CompositingQuality = CompositingQuality.HighQuality;
                                graphics.SmoothingMode = SmoothingMode.HighQuality;
                                graphics.DrawImage(source, new Rectangle(0, 0, size, size));
                            }
                            rendered = out_;
                        }
                    }
                }
                catch (Exception e) { Store.Log(e); rendered = null; }
                _cache[cacheKey] = rendered; // a missing file is cached too, so one bad name is not re-read forever
                return rendered;
            }
        }
        public static PictureBox Box(string key, int size)
        {
            // CenterImage does no scaling, since Get already returned the picture at the requested
            // size.
            return new PictureBox
            {
                Name = "DevicePicture", Image = Get(key, size), SizeMode = PictureBoxSizeMode.CenterImage,
                Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.Transparent,
                AccessibleRole = AccessibleRole.Graphic, Tag = key
            };
        }
        // Picture on one side, the caption cell on the other.
        public static TableLayoutPanel Beside(string key, int size, Control text, out PictureBox pic)
        {
            var t = Ui.Table(2, 1);
            // The picture column is the picture plus 16, enough for the 12 px right margin set on
            // the picture.
            Ui.Cols(t, size + 16, -100);
            pic = Box(key, size);
            pic.Margin = new Padding(0, 0, 12, 0);
            t.Controls.Add(pic, 0, 0);
            text.Dock = DockStyle.Fill;
            t.Controls.Add(text, 1, 0);
            return t;
        }
        /// <summary>
        /// The caption may hold line breaks; the accessible name joins them with spaces, and
        /// UseMnemonic false shows an ampersand as typed.
        /// </summary>
        public static Button Tile(string key, string caption, EventHandler click)
        {
            var tile = new Button
            {
                Name = "DeviceTile", Size = new Size(TileWidth, TileHeight),
                Margin = new Padding(4), Image = Get(key, TilePicture),
                ImageAlign = ContentAlignment.TopCenter, TextAlign = ContentAlignment.BottomCenter,
                TextImageRelation = TextImageRelation.ImageAboveText,
                Text = caption, AutoEllipsis = true, UseMnemonic = false,
                Font = Ui.F(9f), ForeColor = Ui.Text,
                BackColor = Color.White, FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false, Cursor = Cursors.Hand,
                Padding = new Padding(2, 4, 2, 2), Tag = key,
                AccessibleName = caption.Replace("\n", " ")
            };
            tile.FlatAppearance.BorderColor = Ui.LightGray;
            tile.FlatAppearance.BorderSize = 1;
            tile.FlatAppearance.MouseOverBackColor = Color.FromArgb(241, 248, 255);
            if (click != null) tile.Click += click;
            return tile;
        }
        public static readonly Color Chosen = Color.FromArgb(227, 242, 253);
        /// <summary>
        /// Sets every property Tile styles here both ways, so the same tile can be toggled any
        /// number of times.
        /// </summary>
        public static void Mark(Button tile, bool chosen)
        {
            tile.BackColor = chosen ? Chosen : Color.White;
            tile.FlatAppearance.BorderColor = chosen ? Ui.Blue : Ui.LightGray;
            tile.FlatAppearance.BorderSize = chosen ? 2 : 1;
            tile.Font = Ui.F(9f, chosen);
        }
        // The height a wrapped grid needs at this width.
        public static int GridHeight(FlowLayoutPanel grid, int width)
        {
            int n = grid.Controls.Count;
            // An empty grid still gets 8 px rather than collapsing.
            if (n == 0) return 8;
            // Each tile takes its size plus its 4 px margin on both sides.
            int wide = TileWidth + 8, down = TileHeight + 8;
            // Width 600 with no padding: 600 / 140 gives 4 per row, and 10 tiles round up to 3
            // rows, so 3 × 144 + 4 = 436. Math.Max keeps a narrow grid at one column instead of
            // dividing by zero.
            int perRow = Math.Max(1, (width - grid.Padding.Horizontal) / wide);
            return (n + perRow - 1) / perRow * down + grid.Padding.Vertical + 4;
        }
        // A grid's natural height depends on its width, which the screen only knows after it is
        // out. RowFit holds the rule once: recompute a row after every layout pass, and only
        // lay out again when the growth moves it, so the re-run ends.
        public sealed class RowFit
        {
            private readonly TableLayoutPanel _t;
            /// <summary>
            /// True while a Fit is queued, so one layout burst queues only one.
            /// </summary>
            private bool _pending;
            private readonly List<Item> _items = new List<Item>();
            /// <summary>
            /// One fitter per table, so each table gets a single Layout handler however many cells
            /// register.
            /// </summary>
            private static readonly Dictionary<TableLayoutPanel, RowFit> _all = new Dictionary<TableLayoutPanel, RowFit>();
            /// <summary>
            /// Need returns the height a cell wants, or 0 while it cannot be measured; Floor is the
            /// least height its row gets.
            /// </summary>
            private sealed class Item { public Control Cell; public Func<int> Need; public int Floor; }
            private RowFit(TableLayoutPanel t)
            {
                _t = t;
                // After the pass, never during it.
                t.Layout += delegate
                {
                    // BeginInvoke needs a window handle, so layouts before the handle exists are
                    // skipped.
                    if (_pending || !t.IsHandleCreated || t.IsDisposed) return;
                    _pending = true;
                    // _pending is cleared before Fit runs, so the layout Fit itself triggers can
                    // queue the next check.
                    try { t.BeginInvoke((MethodInvoker)delegate { _pending = false; if (!t.IsDisposed) Fit(); }); }
                    catch { _pending = false; }
                };
                // Removing the table on Disposed drops it and its fitter from the registry.
                t.Disposed += (s, e) => _all.Remove(t); // a rebuilt screen must not leave a fitter holding the old table
            }
            private static RowFit For(TableLayoutPanel t)
            {
                RowFit f;
                if (!_all.TryGetValue(t, out f)) { f = new RowFit(t); _all[t] = f; }
                return f;
            }
            /// <summary>
            /// Height of the label text wrapped at its inner width, plus margins, padding and 8 px
            /// of slack; 0 while the label is under 20 px wide or blank.
            /// </summary>
            public static void Text(TableLayoutPanel t, Control cell, Label text, int floor)
            {
                For(t).Add(cell, delegate
                {
                    int width = text.ClientSize.Width - text.Padding.Horizontal;
                    if (width < 20 || Fmt.IsBlank(text.Text)) return 0;
                    return TextRenderer.MeasureText(text.Text, text.Font, new Size(width, int.MaxValue),
                               TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height
                           + text.Margin.Vertical + text.Padding.Vertical + cell.Margin.Vertical + 8;
                }, floor);
            }
            /// <summary>
            /// Reports 0 until the grid is at least 20 px wide.
            /// </summary>
            public static void Grid(TableLayoutPanel t, FlowLayoutPanel grid, int floor)
            {
                For(t).Add(grid, delegate
                {
                    return grid.Width < 20 ? 0 : GridHeight(grid, grid.ClientSize.Width) + grid.Margin.Vertical;
                }, floor);
            }
            private void Add(Control cell, Func<int> need, int floor)
            {
                // Disposed cells from rebuilt screens are pruned on each add, as Fit does on each
                // run.
                _items.RemoveAll(delegate (Item i) { return i.Cell.IsDisposed; });
                _items.Add(new Item { Cell = cell, Need = need, Floor = floor });
            }
            private void Fit()
            {
                bool moved = false;
                _items.RemoveAll(delegate (Item i) { return i.Cell.IsDisposed; });
                foreach (Item i in _items)
                {
                    // Only visible cells placed directly in this table are handled, and only rows
                    // with an Absolute size; other row types are left to the table.
                    if (i.Cell.Parent != _t || !i.Cell.Visible) continue;
                    int r = _t.GetRow(i.Cell);
                    if (r < 0 || r >= _t.RowStyles.Count || _t.RowStyles[r].SizeType != SizeType.Absolute) continue;
                    int need = i.Need();
                    if (need <= 0) continue; // not placed yet: never shrink a row on a width we do not have
                    // Floor 60 with need 45 gives 60, need 90 gives 90; a row can shrink as well
                    // as grow, never below its floor.
                    int target = Math.Max(i.Floor, need);
                    if ((int)_t.RowStyles[r].Height == target) continue; // already at rest: do not resize, do not re-layout
                    _t.RowStyles[r].Height = target;
                    moved = true;
                }
                // PerformLayout raises Layout again and queues another Fit, and that Fit finds
                // every row at its target, so the cycle stops.
                if (moved) _t.PerformLayout();
            }
        }
    }
}
