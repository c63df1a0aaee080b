/*
 * Checks optimizechar's trimming of character sheets. Main runs in a scratch working folder that
 * holds two PNG sheets and a text file, and it must write a trimmed copy of each PNG, and nothing
 * else, under shortchars. ShortenCharacter is also called directly, to check that both side
 * margins shrink by the same amount. DrawSheet makes sheets whose cell margins are known, so each
 * expected size can be worked out by hand.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace optimizechar.Tests {
    public class ProgramTests {
        // A 4x4 sheet of 32x32 cells, each opaque in columns left..right and rows top..31.
        private static Bitmap DrawSheet(int left, int right, int top) {
            var sheet = new Bitmap(128, 128);
            for (var y = 0; y < 128; ++y) {
                for (var x = 0; x < 128; ++x) {
                    if (x % 32 >= left && x % 32 <= right && y % 32 >= top) {
                        sheet.SetPixel(x, y, Color.Red);
                    }
                }
            }
            return sheet;
        }

        [Fact]
        public void MainTrimsEachSheetIntoShortchars() {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string previous = Environment.CurrentDirectory;
            try {
                // Main reads and writes relative to the current directory; the finally block
                // restores the directory and deletes the folder even when an assertion fails.
                Environment.CurrentDirectory = folder;
                using (Bitmap sheet = DrawSheet(5, 24, 10)) {
                    sheet.Save("figure.png");
                }
                // A fully transparent sheet has nothing to trim and keeps its 128x128 size.
                using (var empty = new Bitmap(128, 128)) {
                    empty.Save("empty.png");
                }
                File.WriteAllText("notes.txt", "left alone");
                Program.Main(new string[0]);
                using (var trimmed = (Bitmap)Image.FromFile(Path.Combine("shortchars", "figure.png"))) {
                    // Top trimmed to row 10; both sides by the smaller margin, 5: columns 5..26.
                    Assert.Equal(new Size(88, 88), trimmed.Size);
                    // Each cell shrinks to 22x22, and four cells make 88; trimmed (0,0) is
                    // original column 5, row 10, the corner of the block.
                    Assert.Equal(255, trimmed.GetPixel(0, 0).A);
                    // At x 21 the original column is 26, past the block's right edge at 24, so the
                    // pixel is transparent; x 22 starts the next cell at its column 5, row 10.
                    Assert.Equal(0, trimmed.GetPixel(21, 21).A);
                    Assert.Equal(255, trimmed.GetPixel(22, 22).A);
                }
                using (var blank = (Bitmap)Image.FromFile(Path.Combine("shortchars", "empty.png"))) {
                    Assert.Equal(new Size(128, 128), blank.Size);
                }
                // notes.txt gets no output, so only the two PNG files appear.
                Assert.Equal(2, Directory.GetFiles("shortchars").Length);
            } finally {
                Environment.CurrentDirectory = previous;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SmallerRightMarginTrimsTheLeftSideAsMuch() {
            // Columns 7..26: margins 7 and 5, so columns 5..26 stay.
            using (Bitmap sheet = DrawSheet(7, 26, 10))
            using (Bitmap trimmed = Program.ShortenCharacter(sheet)) {
                Assert.Equal(new Size(88, 88), trimmed.Size);
                // Trimmed x maps to original column x+5: x 1 is column 6, left of the block, and x
                // 2 and x 21 are columns 7 and 26, the block's two edges.
                Assert.Equal(0, trimmed.GetPixel(1, 0).A);
                Assert.Equal(255, trimmed.GetPixel(2, 0).A);
                Assert.Equal(255, trimmed.GetPixel(21, 0).A);
            }
        }
    }
}
