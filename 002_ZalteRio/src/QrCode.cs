/*
 * Turns a string into a matrix of dark and light modules and paints such a matrix. Encode picks
 * the version and level from the capacity helpers, then Build packs a byte-mode bit stream into
 * codewords and hands them to AddEccAndInterleave, which adds Reed–Solomon bytes per block through
 * RsDivisor, RsRemainder and GfMultiply. The private Matrix reserves the function patterns first,
 * then fills the free modules with the interleaved codewords, and only then tries masks. That
 * order matters because the data fill and the mask both skip every module marked as function. Draw
 * and ToBitmap only read the finished bool[,].
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace ZalteRio
{
    /// <summary>QR codes (ISO/IEC 18004): a text encoded as UTF-8 bytes in the smallest version
    /// that holds it at error-correction level M (raised to Q or H when that still fits), with the
    /// mask that scores the lowest penalty. The matrix is [row, column], true = dark, without the
    /// quiet zone.</summary>
    public static class QrCode
    {
        // Error-correction levels in the order of the tables below: L, M, Q, H.
        private const int EclL = 0, EclM = 1, EclQ = 2, EclH = 3;
        /// <summary>
        /// The two-bit level field written into the format information, indexed by EclL..EclH; the
        /// field values do not follow the L, M, Q, H order.
        /// </summary>
        private static readonly int[] FormatBitsOf = { 1, 0, 3, 2 };

        /// <summary>
        /// Reed–Solomon bytes per block, indexed [level][version]. Index 0 holds -1 because
        /// versions start at 1.
        /// </summary>
        private static readonly int[][] EccPerBlock =
        {
            new[] { -1, 7, 10, 15, 20, 26, 18, 20, 24, 30, 18, 20, 24, 26, 30, 22, 24, 28, 30, 28, 28, 28, 28, 30, 30, 26, 28, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30 },
            new[] { -1, 10, 16, 26, 18, 24, 16, 18, 22, 22, 26, 30, 22, 22, 24, 24, 28, 28, 26, 26, 26, 26, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28 },
            new[] { -1, 13, 22, 18, 26, 18, 24, 18, 22, 20, 24, 28, 26, 24, 20, 30, 24, 28, 28, 26, 30, 28, 30, 30, 30, 30, 28, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30 },
            new[] { -1, 17, 28, 22, 16, 22, 28, 26, 26, 24, 28, 24, 28, 22, 24, 24, 30, 28, 28, 26, 28, 30, 24, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30 }
        };

        /// <summary>
        /// Number of error-correction blocks, indexed [level][version] like EccPerBlock. Index 0 is
        /// unused.
        /// </summary>
        private static readonly int[][] EccBlocks =
        {
            new[] { -1, 1, 1, 1, 1, 1, 2, 2, 2, 2, 4, 4, 4, 4, 4, 6, 6, 6, 6, 7, 8, 8, 9, 9, 10, 12, 12, 12, 13, 14, 15, 16, 17, 18, 19, 19, 20, 21, 22, 24, 25 },
            new[] { -1, 1, 1, 1, 2, 2, 4, 4, 4, 5, 5, 5, 8, 9, 9, 10, 10, 11, 13, 14, 16, 17, 17, 18, 20, 21, 23, 25, 26, 28, 29, 31, 33, 35, 37, 38, 40, 43, 45, 47, 49 },
            new[] { -1, 1, 1, 2, 2, 4, 4, 6, 6, 8, 8, 8, 10, 12, 16, 12, 17, 16, 18, 21, 20, 23, 23, 25, 27, 29, 34, 34, 35, 38, 40, 43, 45, 48, 51, 53, 56, 59, 62, 65, 68 },
            new[] { -1, 1, 1, 2, 4, 4, 4, 5, 6, 8, 8, 11, 11, 16, 16, 18, 16, 19, 21, 25, 25, 25, 34, 30, 32, 35, 37, 40, 42, 45, 48, 51, 54, 57, 60, 63, 66, 70, 74, 77, 81 }
        };

        /// <summary>The code for a text. Throws ArgumentException when it is too long for any version.</summary>
        public static bool[,] Encode(string text)
        {
            // A null text encodes like an empty one. Empty input fits version 1 with 12 bits and
            // is raised all the way to level H.
            byte[] data = Encoding.UTF8.GetBytes(text ?? "");
            int version = 0;
            // Smallest version at level M. Example with 20 bytes: version 1 needs 4+8+160 = 172
            // bits but holds (208/8 − 10)·8 = 128. Version 2 holds (359/8 − 16)·8 = 224, so it is
            // chosen.
            for (int v = 1; v <= 40; v++)
                if (DataBitsNeeded(data.Length, v) <= DataCodewords(v, EclM) * 8) { version = v; break; }
            if (version == 0)
            {
                // Level L is tried only when no version holds the text at M. The level is then
                // never raised, because Q and H hold less than M.
                for (int v = 1; v <= 40; v++)
                    if (DataBitsNeeded(data.Length, v) <= DataCodewords(v, EclL) * 8) { version = v; break; }
                if (version == 0) throw new ArgumentException("text too long for a QR code (" + data.Length + " bytes)");
                return Build(data, version, EclL);
            }
            int ecl = EclM;
            // Q is tried before H, and each check only raises ecl. In the 20-byte example at
            // version 2, Q holds 22 codewords (176 bits ≥ 172) but H holds 16 (128 bits), so the
            // code ends at Q.
            foreach (int better in new[] { EclQ, EclH })
                if (DataBitsNeeded(data.Length, version) <= DataCodewords(version, better) * 8) ecl = better;
            return Build(data, version, ecl);
        }

        /// <summary>Draws the code filling the square at (x, y) of this side, in the graphics' own
        /// units (millimetres on a receipt); the paper around it is the quiet zone.</summary>
        public static void Draw(Graphics g, bool[,] m, float x, float y, float size)
        {
            // Null input, an empty matrix or a non-positive size draws nothing. The matrix is
            // assumed square, because only its first dimension is read.
            if (g == null || m == null) return;
            int n = m.GetLength(0);
            if (n == 0 || size <= 0) return;
            // Module side in the caller's units. For example, a 25-module code in a 20-unit square
            // gives 0.8 units a module.
            float cell = size / n;
            using (SolidBrush black = new SolidBrush(Color.Black))
            {
                for (int r = 0; r < n; r++)
                {
                    int c = 0;
                    while (c < n)
                    {
                        if (!m[r, c]) { c++; continue; }
                        int start = c;
                        while (c < n && m[r, c]) c++;
                        // A run of dark modules is one rectangle, a hair taller so rows meet without gaps.
                        g.FillRectangle(black, x + start * cell, y + r * cell, (c - start) * cell, cell * 1.02f);
                    }
                }
            }
        }

        /// <summary>A picture of the code at this many pixels a module, with the four-module white
        /// quiet zone around it.</summary>
        public static Bitmap ToBitmap(bool[,] m, int modulePx)
        {
            // A null matrix still yields a bitmap: an all-white square of just the quiet zone, 8
            // modules wide.
            int n = m == null ? 0 : m.GetLength(0);
            int px = Math.Max(1, modulePx), quiet = 4;
            // Side = (modules + 8) × px. For example, version 1 at 4 px gives (21+8)·4 = 116
            // pixels. The caller owns the returned bitmap and must dispose it.
            Bitmap bmp = new Bitmap((n + quiet * 2) * px, (n + quiet * 2) * px);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                for (int r = 0; r < n; r++)
                    for (int c = 0; c < n; c++)
                        if (m[r, c]) g.FillRectangle(Brushes.Black, (c + quiet) * px, (r + quiet) * px, px, px);
            }
            return bmp;
        }

        // ------------------------------------------------------------ capacity

        private static int CountBits(int version)
        {
            // Width of the byte-count field: 8 bits up to version 9, 16 bits from version 10.
            return version <= 9 ? 8 : 16;
        }

        private static int DataBitsNeeded(int bytes, int version)
        {
            // A length that does not fit in the count field makes the version impossible. For
            // example, 300 bytes gets int.MaxValue for versions 1–9 and so can only be placed at
            // version 10 or above.
            if (bytes >= (1 << CountBits(version))) return int.MaxValue;
            return 4 + CountBits(version) + bytes * 8;
        }

        private static int RawDataModules(int ver)
        {
            // Modules left for codewords after every function pattern. Version 1 gives 208.
            // Version 7 gives 1744 − 140 for its three-by-three alignment grid and − 36 for the
            // two version blocks, so 1568 modules, or 196 codewords.
            int result = (16 * ver + 128) * ver + 64;
            if (ver >= 2)
            {
                int numAlign = ver / 7 + 2;
                result -= (25 * numAlign - 10) * numAlign - 55;
                if (ver >= 7) result -= 36;
            }
            return result;
        }

        private static int DataCodewords(int ver, int ecl)
        {
            // Codewords left for data once the ECC bytes of every block are taken. The integer
            // division by 8 drops the remainder modules.
            return RawDataModules(ver) / 8 - EccPerBlock[ecl][ver] * EccBlocks[ecl][ver];
        }

        // ------------------------------------------------------------ building

        private static bool[,] Build(byte[] data, int version, int ecl)
        {
            // The data bits: byte mode, the count, the bytes, the terminator, then padding.
            List<bool> bits = new List<bool>();
            Append(bits, 0x4, 4);
            Append(bits, data.Length, CountBits(version));
            foreach (byte b in data) Append(bits, b, 8);
            // Encode has already ensured the data bits fit within this capacity, so every count
            // below is non-negative.
            int capacity = DataCodewords(version, ecl) * 8;
            // Terminator of up to four zero bits. It is shortened, possibly to nothing, when
            // capacity is nearly reached.
            Append(bits, 0, Math.Min(4, capacity - bits.Count));
            // Zero bits up to the next byte boundary. A count already on a boundary adds none,
            // because of the outer % 8.
            Append(bits, 0, (8 - bits.Count % 8) % 8);
            // Fill bytes alternate between their two values: XOR with both values swaps pad from
            // one to the other each round.
            for (int pad = 0xEC; bits.Count < capacity; pad ^= 0xEC ^ 0x11) Append(bits, pad, 8);
            // Packs the bits MSB first. Bit i lands in byte i/8 at position 7 − i%8.
            byte[] codewords = new byte[bits.Count / 8];
            for (int i = 0; i < bits.Count; i++)
                if (bits[i]) codewords[i >> 3] |= (byte)(1 << (7 - (i & 7)));

            // Function patterns must be drawn before the codewords, because DrawCodewords writes
            // only into modules not marked as function.
            Matrix q = new Matrix(version);
            q.DrawFunctionPatterns(ecl);
            q.DrawCodewords(AddEccAndInterleave(codewords, version, ecl));

            // Each mask is scored on the full matrix, including its own format bits, because those
            // bits take part in the penalty. On a tie the lower mask number wins, because the
            // comparison is strict.
            int best = 0, bestScore = int.MaxValue;
            for (int mask = 0; mask < 8; mask++)
            {
                q.ApplyMask(mask);
                q.DrawFormatBits(ecl, mask);
                int score = q.Penalty();
                if (score < bestScore) { best = mask; bestScore = score; }
                // ApplyMask is an XOR over the same modules, so applying it a second time restores
                // the unmasked data before the next trial.
                q.ApplyMask(mask);
            }
            // The format bits are rewritten after the final mask, because the last trial left mask
            // 7's bits in place.
            q.ApplyMask(best);
            q.DrawFormatBits(ecl, best);
            return q.Modules;
        }

        private static void Append(List<bool> bits, int value, int len)
        {
            // Writes the low len bits of value, most significant first. A len of 0 adds nothing.
            for (int i = len - 1; i >= 0; i--) bits.Add(((value >> i) & 1) != 0);
        }

        private static byte[] AddEccAndInterleave(byte[] data, int ver, int ecl)
        {
            int numBlocks = EccBlocks[ecl][ver];
            int blockEccLen = EccPerBlock[ecl][ver];
            int rawCodewords = RawDataModules(ver) / 8;
            // Some blocks take one data byte fewer when the codewords do not split evenly. For
            // version 5 at Q: 134 codewords over 4 blocks leaves a remainder of 2, so 2 short
            // blocks of 33 bytes (15 data + 18 ECC) are followed by 2 long blocks with 16 data
            // bytes.
            int numShortBlocks = numBlocks - rawCodewords % numBlocks;
            int shortBlockLen = rawCodewords / numBlocks;

            byte[][] blocks = new byte[numBlocks][];
            byte[] divisor = RsDivisor(blockEccLen);
            for (int i = 0, k = 0; i < numBlocks; i++)
            {
                // The data array must hold exactly DataCodewords bytes. Short blocks come first,
                // so k walks data in that order.
                int datLen = shortBlockLen - blockEccLen + (i < numShortBlocks ? 0 : 1);
                byte[] dat = new byte[datLen];
                Array.Copy(data, k, dat, 0, datLen);
                k += datLen;
                byte[] ecc = RsRemainder(dat, divisor);
                byte[] block = new byte[shortBlockLen + 1];
                // Short blocks carry one unused byte before their ECC so all blocks line up.
                Array.Copy(dat, 0, block, 0, datLen);
                Array.Copy(ecc, 0, block, block.Length - blockEccLen, blockEccLen);
                blocks[i] = block;
            }

            byte[] result = new byte[rawCodewords];
            int at = 0;
            // Reads column by column across the blocks. At column shortBlockLen − blockEccLen, the
            // short blocks hold only the unused byte, so they are skipped there and the output is
            // exactly rawCodewords long.
            for (int i = 0; i < blocks[0].Length; i++)
                for (int j = 0; j < blocks.Length; j++)
                    if (i != shortBlockLen - blockEccLen || j >= numShortBlocks)
                        result[at++] = blocks[j][i];
            return result;
        }

        private static byte[] RsDivisor(int degree)
        {
            byte[] result = new byte[degree];
            // Starts from the constant polynomial 1. Coefficients are stored highest degree first
            // with the leading 1 left out, so degree must be at least 1.
            result[degree - 1] = 1;
            int root = 1;
            for (int i = 0; i < degree; i++)
            {
                for (int j = 0; j < result.Length; j++)
                {
                    result[j] = (byte)GfMultiply(result[j], root);
                    if (j + 1 < result.Length) result[j] ^= result[j + 1];
                }
                // Each round multiplies the polynomial by (x − root). The root runs through the
                // successive powers of 2 in GF(256).
                root = GfMultiply(root, 0x02);
            }
            return result;
        }

        private static byte[] RsRemainder(byte[] data, byte[] divisor)
        {
            byte[] result = new byte[divisor.Length];
            foreach (byte b in data)
            {
                // Polynomial long division as a shift register: the byte leaving the front, XORed
                // with the incoming data byte, scales the divisor. When every data byte has gone
                // through, what is left is the remainder that forms the ECC bytes.
                int factor = b ^ result[0];
                Array.Copy(result, 1, result, 0, result.Length - 1);
                result[result.Length - 1] = 0;
                for (int i = 0; i < result.Length; i++) result[i] ^= (byte)GfMultiply(divisor[i], factor);
            }
            return result;
        }

        private static int GfMultiply(int x, int y)
        {
            int z = 0;
            for (int i = 7; i >= 0; i--)
            {
                // Shift-and-add multiplication in GF(256), reading y from its top bit. A carry
                // into bit 8 is reduced by the field polynomial, which keeps z below 256. Both
                // inputs must be in 0..255.
                z = (z << 1) ^ ((z >> 7) * 0x11D);
                z ^= ((y >> i) & 1) * x;
            }
            return z & 0xFF;
        }

        // ------------------------------------------------------------ the grid

        private sealed class Matrix
        {
            /// <summary>
            /// Indexed [row, column], whereas Set below takes (x, y) = (column, row).
            /// </summary>
            public readonly bool[,] Modules;
            /// <summary>
            /// Marks modules owned by patterns or format and version information. Codeword
            /// placement and masking never touch them.
            /// </summary>
            private readonly bool[,] _function;
            private readonly int _size, _version;

            public Matrix(int version)
            {
                _version = version;
                // 4 modules a version beyond 17: version 1 is 21 wide, version 40 is 177.
                _size = version * 4 + 17;
                Modules = new bool[_size, _size];
                _function = new bool[_size, _size];
            }

            /// <summary>
            /// Every write through Set also reserves the module as a function module, so format
            /// bits drawn later stay outside the data area.
            /// </summary>
            private void Set(int x, int y, bool dark)
            {
                Modules[y, x] = dark;
                _function[y, x] = true;
            }

            public void DrawFunctionPatterns(int ecl)
            {
                // The timing lines run the full row 6 and column 6 first. Finders and alignments
                // drawn afterwards overwrite the parts that cross them.
                for (int i = 0; i < _size; i++)
                {
                    Set(6, i, i % 2 == 0);
                    Set(i, 6, i % 2 == 0);
                }
                Finder(3, 3);
                Finder(_size - 4, 3);
                Finder(3, _size - 4);
                int[] align = AlignmentPositions();
                int num = align.Length;
                // Alignment centres form a grid. The three corners that would sit on a finder
                // pattern are skipped.
                for (int i = 0; i < num; i++)
                    for (int j = 0; j < num; j++)
                        if (!(i == 0 && j == 0 || i == 0 && j == num - 1 || i == num - 1 && j == 0))
                            Alignment(align[i], align[j]);
                // Reserve the format areas now; their real bits come with the mask.
                DrawFormatBits(ecl, 0);
                DrawVersion();
            }

            private void Finder(int x, int y)
            {
                for (int dy = -4; dy <= 4; dy++)
                    for (int dx = -4; dx <= 4; dx++)
                    {
                        // Rings by Chebyshev distance: light at 2 and at 4, the outer ring being
                        // the separator. Parts of the separator beyond the grid are clipped.
                        int dist = Math.Max(Math.Abs(dx), Math.Abs(dy));
                        int xx = x + dx, yy = y + dy;
                        if (0 <= xx && xx < _size && 0 <= yy && yy < _size) Set(xx, yy, dist != 2 && dist != 4);
                    }
            }

            private void Alignment(int x, int y)
            {
                // A 5×5 pattern with a dark centre, a light ring at distance 1 and a dark ring at
                // distance 2.
                for (int dy = -2; dy <= 2; dy++)
                    for (int dx = -2; dx <= 2; dx++)
                        Set(x + dx, y + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
            }

            private int[] AlignmentPositions()
            {
                if (_version == 1) return new int[0];
                int num = _version / 7 + 2;
                // Spacing between the inner centres, rounded to an even number. Version 2 gives
                // step 12 and positions {6, 18}. Version 7 gives (56+9+5)/8·2 = 16, so {6, 22,
                // 38}, counted back from size − 7.
                int step = (_version * 8 + num * 3 + 5) / (num * 4 - 4) * 2;
                int[] result = new int[num];
                result[0] = 6;
                for (int i = result.Length - 1, pos = _size - 7; i >= 1; i--, pos -= step) result[i] = pos;
                return result;
            }

            public void DrawFormatBits(int ecl, int mask)
            {
                // Five data bits: the two-bit level field, then the three-bit mask number.
                int data = FormatBitsOf[ecl] << 3 | mask;
                int rem = data;
                // BCH remainder by polynomial long division. Each step shifts and subtracts the
                // generator whenever bit 10 would be set.
                for (int i = 0; i < 10; i++) rem = (rem << 1) ^ ((rem >> 9) * 0x537);
                // The 15-bit word is XORed with a fixed pattern.
                int bits = (data << 10 | rem) ^ 0x5412;

                // The first copy goes down column 8 through rows 0–5, 7 and 8, then along row 8
                // through columns 7 and 5–0. Row 6 and column 6 are skipped because they belong to
                // the timing lines.
                for (int i = 0; i <= 5; i++) Set(8, i, Bit(bits, i));
                Set(8, 7, Bit(bits, 6));
                Set(8, 8, Bit(bits, 7));
                Set(7, 8, Bit(bits, 8));
                for (int i = 9; i < 15; i++) Set(14 - i, 8, Bit(bits, i));

                // The second copy has bits 0–7 along row 8 leftward from the right edge, and bits
                // 8–14 down column 8 in the bottom seven rows.
                for (int i = 0; i < 8; i++) Set(_size - 1 - i, 8, Bit(bits, i));
                for (int i = 8; i < 15; i++) Set(8, _size - 15 + i, Bit(bits, i));
                // The single module that is always dark beside the lower-left finder.
                Set(8, _size - 8, true);
            }

            private void DrawVersion()
            {
                if (_version < 7) return;
                int rem = _version;
                // A 6-bit version number plus a 12-bit BCH remainder, computed like the format
                // bits, gives 18 bits.
                for (int i = 0; i < 12; i++) rem = (rem << 1) ^ ((rem >> 11) * 0x1F25);
                int bits = _version << 12 | rem;
                for (int i = 0; i < 18; i++)
                {
                    bool bit = Bit(bits, i);
                    // Bit i goes to row i/3, column size − 11 + i%3, in the top-right block. The
                    // mirrored call places the same bit in the bottom-left block.
                    int a = _size - 11 + i % 3, b = i / 3;
                    Set(a, b, bit);
                    Set(b, a, bit);
                }
            }

            public void DrawCodewords(byte[] data)
            {
                int i = 0;
                // Fills two-column strips from the right edge, right column before left within
                // each row.
                for (int right = _size - 1; right >= 1; right -= 2)
                {
                    // Column 6 holds the vertical timing line. The strip shifts left by one so the
                    // rest pair up as 5–4, 3–2 and 1–0.
                    if (right == 6) right = 5;
                    for (int vert = 0; vert < _size; vert++)
                        for (int j = 0; j < 2; j++)
                        {
                            int x = right - j;
                            // The direction alternates per strip. With size 21, right = 20 runs
                            // upward, 18 downward, and after the shift 5 downward, 3 upward and 1
                            // downward.
                            bool upward = ((right + 1) & 2) == 0;
                            int y = upward ? _size - 1 - vert : vert;
                            // Free modules left over after the last codeword stay light, apart
                            // from what the mask later inverts.
                            if (!_function[y, x] && i < data.Length * 8)
                            {
                                Modules[y, x] = Bit(data[i >> 3], 7 - (i & 7));
                                i++;
                            }
                        }
                }
            }

            public void ApplyMask(int mask)
            {
                // Inverts free modules where the pattern holds, with x as the column and y as the
                // row. Because it is an XOR, a second call with the same mask undoes the first.
                for (int y = 0; y < _size; y++)
                    for (int x = 0; x < _size; x++)
                    {
                        bool invert;
                        switch (mask)
                        {
                            case 0: invert = (x + y) % 2 == 0; break;
                            case 1: invert = y % 2 == 0; break;
                            case 2: invert = x % 3 == 0; break;
                            case 3: invert = (x + y) % 3 == 0; break;
                            case 4: invert = (x / 3 + y / 2) % 2 == 0; break;
                            case 5: invert = x * y % 2 + x * y % 3 == 0; break;
                            case 6: invert = (x * y % 2 + x * y % 3) % 2 == 0; break;
                            // Any mask value outside 0..6 falls here and gets pattern 7.
                            default: invert = ((x + y) % 2 + x * y % 3) % 2 == 0; break;
                        }
                        if (invert && !_function[y, x]) Modules[y, x] = !Modules[y, x];
                    }
            }

            /// <summary>The standard's penalty: long runs, 2×2 blocks, finder-like patterns and an
            /// uneven share of dark modules.</summary>
            public int Penalty()
            {
                int result = 0;
                // Pass 0 scans rows, pass 1 scans columns. Each pass scores both same-colour runs
                // and finder-like sequences.
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int a = 0; a < _size; a++)
                    {
                        int run = 1;
                        for (int b = 1; b < _size; b++)
                        {
                            if (At(pass, a, b) == At(pass, a, b - 1))
                            {
                                run++;
                                // A run reaching 5 scores 3, and each module beyond that adds 1. A
                                // run of 7 therefore scores 5.
                                if (run == 5) result += 3;
                                else if (run > 5) result++;
                            }
                            else run = 1;
                        }
                        for (int b = 0; b + 6 < _size; b++)
                        {
                            if (At(pass, a, b) && !At(pass, a, b + 1) && At(pass, a, b + 2) && At(pass, a, b + 3)
                                && At(pass, a, b + 4) && !At(pass, a, b + 5) && At(pass, a, b + 6))
                            {
                                // The dark-light-dark-dark-dark-light-dark sequence scores 40 when
                                // four light modules stand on either side.
                                if (Light(pass, a, b - 4, b - 1) || Light(pass, a, b + 7, b + 10)) result += 40;
                            }
                        }
                    }
                }
                int dark = 0;
                for (int y = 0; y < _size; y++)
                    for (int x = 0; x < _size; x++)
                    {
                        if (Modules[y, x]) dark++;
                        if (x + 1 < _size && y + 1 < _size)
                        {
                            bool c = Modules[y, x];
                            // Every 2×2 square of one colour scores 3. Overlapping squares are
                            // each counted.
                            if (c == Modules[y, x + 1] && c == Modules[y + 1, x] && c == Modules[y + 1, x + 1]) result += 3;
                        }
                    }
                int total = _size * _size;
                // k = ceil(|dark share − 50%| / 5%) − 1. For 21×21: 265 dark gives |5300 − 4410| =
                // 890, (890+440)/441 = 3, so k = 2 and the score is 20. An odd total can never
                // split exactly in half, so k is never negative.
                int k = (Math.Abs(dark * 20 - total * 10) + total - 1) / total - 1;
                return result + k * 10;
            }

            // Pass 0 reads rows, pass 1 columns.
            private bool At(int pass, int a, int b)
            {
                return pass == 0 ? Modules[a, b] : Modules[b, a];
            }

            // No dark module from b1 to b2 (outside the grid counts as light).
            private bool Light(int pass, int a, int b1, int b2)
            {
                // Cells outside the grid count as light, so a pattern at an edge can still score.
                for (int b = b1; b <= b2; b++)
                    if (b >= 0 && b < _size && At(pass, a, b)) return false;
                return true;
            }
        }

        private static bool Bit(int x, int i)
        {
            return ((x >> i) & 1) != 0;
        }
    }
}
