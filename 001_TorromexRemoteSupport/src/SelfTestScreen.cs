/*
 * Builds a deterministic 1366x768 test screen from fixed seeds. It consists of a base page with
 * bars and a side list, and a 960-pixel-wide, 6000-pixel-tall document of zebra rows and random
 * glyph words, seen through a 600-pixel viewport with a scrollbar. Fill composes a frame for a
 * scroll offset, and Window paints an opened window over a frame. Link wraps an image in a
 * SessLink whose captures each cost 8 ms of fake time.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using Torromex.Screen;

namespace Torromex.RemoteSupport
{
    // Synthetic shop screen: base page, scrolling list, opened window
    internal static partial class SelfTest
    {
        private static class Shop
        {
            public const int W = 1366, H = 768;

            // scrolling list: a 6000 px tall document shown through a 960x600 viewport
            public const int ListX = 203, ListY = 100, ListW = 960, ListH = 600;
            /// <summary>
            /// 6000 / 24 gives exactly 250 rows.
            /// </summary>
            public const int RowH = 24, DocH = 6000;   // 250 rows
            public const int StepPx = 72;              // exactly 3 rows
            /// <summary>
            /// 480 is 20 rows of 24 pixels.
            /// </summary>
            public const int Off0 = 480;

            /// <summary>
            /// Glyphs must stay declared above Doc and Base, because static initializers run in
            /// text order and both of those use Glyphs.
            /// </summary>
            public static readonly int[][] Glyphs = MakeGlyphs(new Random(99));

            // 48 pseudo-random 7x11 glyphs: 2-3 strokes, some neighbouring pixels set to a half-tone edge
            static int[][] MakeGlyphs(Random rnd)
            {
                // Cells hold 0 for empty, 1 for ink and 2 for half-tone.
                var gs = new int[48][];
                for (int i = 0; i < gs.Length; i++)
                {
                    var g = new int[7 * 11];
                    // Each glyph gets 2 or 3 strokes. Each stroke starts from a random cell and
                    // moves in one of eight directions, with a zero step turned into straight
                    // down, for 4 to 10 pixels or until it leaves the cell.
                    for (int s = 2 + rnd.Next(2), t = 0; t < s; t++)
                    {
                        int x = rnd.Next(7), y = rnd.Next(11);
                        int dx = rnd.Next(3) - 1, dy = rnd.Next(3) - 1, len = 4 + rnd.Next(7);
                        if (dx == 0 && dy == 0) dy = 1;
                        for (int p = 0; p < len && x >= 0 && x < 7 && y >= 0 && y < 11; p++) { g[y * 7 + x] = 1; x += dx; y += dy; }
                    }
                    for (int j = 0; j < g.Length; j++)
                        if (g[j] == 0 && ((j % 7 > 0 && g[j - 1] == 1) || (j % 7 < 6 && g[j + 1] == 1) || (j / 7 > 0 && g[j - 7] == 1) || (j / 7 < 10 && g[j + 7] == 1)) && rnd.Next(2) == 0) g[j] = 2;
                    gs[i] = g;
                }
                return gs;
            }
            // half-tone pixels blend ink and background 50/50 per channel
            public static void Glyph(int[] d, int stride, int x, int y, int k, int ink, int bg)
            {
                var g = Glyphs[k % Glyphs.Length];
                // Each channel is the floored average of ink and background. Ink 0x1F2937 on white
                // gives 0x8F949B.
                int mix = ((((ink >> 16) & 0xFF) + ((bg >> 16) & 0xFF)) / 2 << 16) | ((((ink >> 8) & 0xFF) + ((bg >> 8) & 0xFF)) / 2 << 8) | (((ink & 0xFF) + (bg & 0xFF)) / 2);
                for (int r = 0; r < 11; r++)
                    for (int c = 0; c < 7; c++)
                    {
                        int v = g[r * 7 + c];
                        // Empty cells leave the destination pixel as it was, so bg only feeds the
                        // mix colour.
                        if (v != 0) d[(y + r) * stride + x + c] = v == 1 ? ink : mix;
                    }
            }
            /// <summary>
            /// Places glyphs at an 8-pixel pitch, so a 7-pixel glyph is followed by a 1-pixel gap.
            /// </summary>
            static void Word(int[] d, int stride, int x, int y, Random rnd, int n, int ink, int bg)
            { for (int i = 0; i < n; i++) Glyph(d, stride, x + i * 8, y, rnd.Next(Glyphs.Length), ink, bg); }

            // tall strip: zebra rows, pseudo-random glyph blocks, deterministic.
            public static readonly int[] Doc = MakeDoc(7);
            static int[] MakeDoc(int seed)
            {
                // Every pixel comes from one seeded sequence, so any change to the number or order
                // of rnd calls changes every later row.
                var rnd = new Random(seed);
                var d = new int[ListW * DocH];
                int[] col = { 14, 250, 520, 700, 840 };
                for (int r = 0; r * RowH + RowH <= DocH; r++)
                {
                    const int zebra = 0xFFFFFF, zebra2 = 0xF3F6FA, ruler = 0xE2E8F0;
                    var bg = (r & 1) == 0 ? zebra : zebra2;
                    for (int y = r * RowH; y < r * RowH + RowH; y++)
                        for (int x = 0; x < ListW; x++) d[y * ListW + x] = (y == r * RowH + RowH - 1 ? ruler : bg);
                    foreach (int bx in col)
                    {
                        int x = bx;
                        // Each column start gets 1 to 3 runs of 2 to 8 glyphs, with 6 pixels
                        // between runs. A run that would come within 4 pixels of the right edge
                        // ends that column, so at x = 840 an 8-glyph run needs 64 pixels and ends
                        // at 904.
                        for (int runs = 1 + rnd.Next(3), j = 0; j < runs; j++)
                        {
                            int n = 2 + rnd.Next(7);
                            if (x + n * 8 >= ListW - 4) break;
                            Word(d, ListW, x, r * RowH + 6, rnd, n, 0x1F2937, bg);
                            x += n * 8 + 6;
                        }
                    }
                }
                return d;
            }

            // base frame: page background, top bar, side list of ten tiles, bottom bar
            public static readonly int[] Base = MakeBase();
            static int[] MakeBase()
            {
                // Uses a separate seed from Doc, so changing the document does not change the base
                // page.
                var rnd = new Random(5);
                var d = new int[W * H];
                for (int i = 0; i < d.Length; i++) d[i] = 0xEEF2F7;
                for (int y = 0; y < 64; y++) for (int x = 0; x < W; x++) d[y * W + x] = 0x0F766E;
                Word(d, W, 1100, 26, rnd, 14, 0xFFFFFF, 0x0F766E);
                for (int i = 0; i < 10; i++) // side list
                {
                    // The tiles start at y = 100 + 56i, are 44 pixels tall and span x 16 to 179.
                    // Tile 2 is filled with the accent colour and uses white text.
                    int y0 = ListY + i * 56;
                    var fill = i == 2 ? 0x0F766E : 0xFFFFFF;
                    int n = 5 + rnd.Next(8);
                    for (int y = y0; y < y0 + 44; y++) for (int x = 16; x < 180; x++) d[y * W + x] = fill; // tile
                    Word(d, W, 40, y0 + 16, rnd, n, i == 2 ? 0xFFFFFF : 0x334155, i == 2 ? 0x0F766E : 0xFFFFFF);
                }
                // The bottom bar covers y 716 to 755 across the list's columns.
                for (int y = 716; y < 756; y++) for (int x = ListX; x < ListX + ListW; x++) d[y * W + x] = 0xFFFFFF; // bottom bar
                Word(d, W, 223, 730, rnd, 12, 0x0F172A, 0xFFFFFF);
                Word(d, W, 903, 730, rnd, 9, 0xB91C1C, 0xFFFFFF);
                return d;
            }

            // frame: base + visible strip at document position off + scrollbar
            public static void Fill(int[] img, int off)
            {
                // img must hold W*H pixels. The 600 copied rows begin at document row off, so off
                // must stay between 0 and 5400.
                Array.Copy(Base, img, img.Length);
                for (int row = 0; row < ListH; row++) Array.Copy(Doc, (off + row) * ListW, img, (ListY + row) * W + ListX, ListW);
                // scrollbar track and thumb at the current scroll position
                for (int y = ListY; y < 700; y++) for (int x = 1163; x < 1177; x++) img[y * W + x] = 0xD7DEE8;
                // The thumb is 60 pixels tall and starts at 100 + off × 540 / 5400. That is 100
                // for off = 0, 148 for 480 and 640 for 5400, where the thumb ends at the bottom of
                // the track at 700.
                int sy = ListY + (int)((long)off * 540 / (DocH - ListH));
                for (int y = sy; y < sy + 60; y++) for (int x = 1165; x < 1175; x++) img[y * W + x] = 0x64748B;
            }
            public static int[] Screen(int off) { var img = new int[W * H]; Fill(img, off); return img; }

            // opened window over the list: title bar, border, white body showing part of the document
            public static void Window(int[] img)
            {
                // The window is 800x500 with its corner at (283, 134). Its top 28 rows form the
                // dark title bar, and a 1-pixel border runs along the left, right and bottom.
                for (int y = 134; y < 634; y++)
                    for (int x = 283; x < 1083; x++)
                        img[y * W + x] = y < 162 ? 0x1E293B : (x == 283 || x == 1082 || y == 633 ? 0x94A3B8 : 0xFFFFFF);
                // Copies 432 document rows starting at row 3000. Each row skips the document's
                // first 8 columns and is 780 pixels wide, placed from (293, 178), so the copy ends
                // at y = 609, inside the body.
                for (int r = 0; r < 432; r++) Array.Copy(Doc, (3000 + r) * ListW + 8, img, (178 + r) * W + 283 + 10, 780);
            }

            /// <summary>
            /// Ties the screen to the link's own clock, so every capture advances session time by 8
            /// ms.
            /// </summary>
            public static SessLink Link(int[] img, double kbps, int rtt)
            { var l = new SessLink(W, H, img, kbps, rtt); l.Screen.Clock = l.Clock; l.Screen.CostMs = 8; return l; }
        }
    }
}
