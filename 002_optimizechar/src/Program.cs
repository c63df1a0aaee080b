/*
 * Crops every PNG in the working directory by treating each image as a 4x4 grid of equal cells and
 * trimming them all with one shared rectangle, then saves the result as a PNG of the same name in
 * a "shortchars" folder. Main creates that folder and passes each file to the string overload.
 * That overload loads the image and hands it to the Bitmap overload, which measures the opaque
 * extent of all sixteen cells and redraws each trimmed cell into a smaller sheet. Throughout, a
 * negative value means that no pixel has been found yet.
 */
using System;
using System.Drawing;
using System.IO;
using PeterO;

namespace optimizechar {
    internal class Program {
        /// <summary>
        /// Minimum that treats a negative argument as unset: it returns the other argument, or -1
        /// when both are negative, so UMin(-1, 5) is 5.
        /// </summary>
        private static int UMin(int x, int y) {
            if (x < 0 && y < 0) {
                return -1;
            } else if (x < 0) {
                return y;
            } else if (y < 0) {
                return x;
            } else {
                return Math.Min(x, y);
            }
        }

        /// <summary>
        /// Maximum with the same unset rule as UMin.
        /// </summary>
        private static int UMax(int x, int y) {
            if (x < 0 && y < 0) {
                return -1;
            } else if (x < 0) {
                return y;
            } else if (y < 0) {
                return x;
            } else {
                return Math.Max(x, y);
            }
        }

        public static Bitmap ShortenCharacter(Bitmap bitmap) {
            int xwidth = bitmap.Width / 4;
            int yheight = bitmap.Height / 4;
            // Topmost non-transparent row, then leftmost and rightmost non-transparent column, in
            // cell-local coordinates and merged over all sixteen cells.
            int[] finalDims = new[] { -1, -1, -1 };
            for (var index = 0; index < 16; ++index) {
                var xstart = (index % 4) * xwidth;
                var ystart = (index / 4) * yheight;
                // Rows are scanned top to bottom, so miny is set once, at the first row of this
                // cell that has any non-transparent pixel.
                int miny = -1;
                int minx = -1;
                int maxx = -1;
                for (var y = 0; y < yheight; ++y) {
                    int localMinx = -1;
                    int localMaxx = -1;
                    for (var x = 0; x < xwidth; ++x) {
                        Color color = bitmap.GetPixel(x + xstart, y + ystart);
                        if (color.A != 0) {
                            localMinx = UMin(localMinx, x);
                            localMaxx = UMax(localMaxx, x);
                            if (miny < 0) {
                                miny = y;
                            }
                        }
                    }
                    minx = UMin(minx, localMinx);
                    maxx = UMax(maxx, localMaxx);
                }
                finalDims[0] = UMin(finalDims[0], miny);
                finalDims[1] = UMin(finalDims[1], minx);
                finalDims[2] = UMax(finalDims[2], maxx);
            }
            // A value still at -1 means no cell has a non-transparent pixel, so a blank 128x128
            // bitmap is returned instead of a crop.
            if (finalDims[0] < 0 || finalDims[1] < 0 || finalDims[2] < 0) {
                return new Bitmap(128, 128);
            }
            DebugAssert.IsTrue(finalDims[2] >= finalDims[1]);
            DebugAssert.CheckRange(finalDims[2], 0, xwidth - 1, "finalDims[2]");
            DebugAssert.CheckRange(finalDims[1], 0, xwidth - 1, "finalDims[1]");
            int leftMargin = finalDims[1];
            int rightMargin = xwidth - 1 - finalDims[2];
            // The larger side margin is cut down to the size of the smaller one, so the trimmed
            // cell keeps equal margins. For example, with xwidth 32, minx 4 and maxx 25, the
            // margins are 4 and 6, finalDims[2] becomes 27, and the new width is 24.
            if (leftMargin < rightMargin) {
                finalDims[2] = xwidth - 1 - leftMargin;
            } else if (rightMargin < leftMargin) {
                finalDims[1] = rightMargin;
            }
            DebugAssert.IsTrue(finalDims[2] >= finalDims[1]);
            DebugAssert.CheckRange(finalDims[2], 0, xwidth - 1, "finalDims[2]");
            DebugAssert.CheckRange(finalDims[1], 0, xwidth - 1, "finalDims[1]");
            // Only the top is trimmed vertically, so the rows below the content are kept.
            int newheight = yheight - finalDims[0];
            int newwidth = finalDims[2] - finalDims[1] + 1;
            int ys = finalDims[0];
            int xs = finalDims[1];
            var ret = new Bitmap(newwidth * 4, newheight * 4);
            using (Graphics g = Graphics.FromImage(ret)) {
                for (var index = 0; index < 16; ++index) {
                    var xstart = ((index % 4) * xwidth) + xs;
                    var ystart = ((index / 4) * yheight) + ys;
                    var xstart2 = (index % 4) * newwidth;
                    var ystart2 = (index / 4) * newheight;
                    // Copies the same cell-local rectangle from each source cell into the matching
                    // slot of the smaller 4x4 sheet.
                    g.DrawImage(bitmap, xstart2, ystart2, new Rectangle(xstart, ystart, newwidth, newheight), GraphicsUnit.Pixel);
                }
            }
            return ret;
        }

        public static void ShortenCharacter(string bitmapFile) {
            using (Bitmap bitmap = (Bitmap)Image.FromFile(bitmapFile)) {
                using (Bitmap newBitmap = ShortenCharacter(bitmap)) {
                    // Relies on Main having created the shortchars folder.
                    string outputFile = InvariantText.Format("shortchars{0}{1}", Path.DirectorySeparatorChar, Path.GetFileName(bitmapFile));
                    newBitmap.Save(outputFile, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }
        public static void Main(string[] args) {
            Directory.CreateDirectory("shortchars");
            foreach (var bitmapFile in Directory.GetFiles(".", "*.png")) {
                ShortenCharacter(bitmapFile);
            }
        }
    }
}
