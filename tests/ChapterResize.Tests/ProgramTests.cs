/*
 * xUnit tests that run the ChapterResize program through its assembly entry point on pictures and
 * settings XML made in a fresh temp folder, then check the output files, the log, the printed text
 * and single pixels. The constructor creates the shots folder and default mask and frame pictures.
 * Each test draws its own inputs with Picture and writes settings.xml with Settings. Start then
 * invokes the program with the console captured, and Pixels reads results back for comparison. Two
 * tests call Parameters.Save and Parameters.Load directly instead, and Dispose removes the whole
 * folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace ChapterResize.Tests
{
    /// <summary>
    /// Starts the program through its entry point on pictures and settings made in a temp folder,
    /// which also takes the log (4th argument).
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A random folder name keeps each test instance's files apart from the others and from
        /// earlier runs.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private string Shots { get { return Path.Combine(dir, "shots"); } }
        private string Output { get { return Path.Combine(dir, "out"); } }
        /// <summary>
        /// The log file is read again on every access, so it reflects the latest Start; reading
        /// throws if no log was written there.
        /// </summary>
        private string Log { get { return File.ReadAllText(Path.Combine(dir, "chapters.log")); } }

        public ProgramTests()
        {
            Directory.CreateDirectory(Shots);
            // Transparent defaults give Settings valid mask and frame paths; a test can redraw
            // them under the same name.
            Picture("mask.png", 80, 40, Color.Transparent);
            Picture("frame.png", 80, 40, Color.Transparent);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The name is relative to the temp folder, so "shots/1.png" lands in Shots; the whole
        /// picture is cleared to fill before the optional draw callback runs.
        /// </summary>
        private void Picture(string name, int width, int height, Color fill, Action<Graphics> draw = null)
        {
            using (Bitmap bmp = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(fill);
                    if (draw != null)
                        draw(g);
                }
                bmp.Save(Path.Combine(dir, name), ImageFormat.Png);
            }
        }

        private string Settings(string tags)
        {
            string file = Path.Combine(dir, "settings.xml");
            // The given tags come first and mask and border paths are always appended; each call
            // overwrites the same settings.xml.
            File.WriteAllText(file, "<Parameters>" + tags + "<MaskImage>" + Path.Combine(dir, "mask.png") + "</MaskImage><BorderImage>" + Path.Combine(dir, "frame.png") + "</BorderImage></Parameters>");
            return file;
        }

        private string Start(params string[] args)
        {
            StringWriter console = new StringWriter();
            TextWriter old = Console.Out;
            // Console output is redirected so the method can return what the program printed.
            Console.SetOut(console);
            try
            {
                // The argument array is wrapped in an object array so that the entry point
                // receives it as its single string[] parameter.
                typeof(Parameters).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // The console is restored even when the invoked program throws.
                Console.SetOut(old);
            }
            return console.ToString();
        }

        private static Color[,] Pixels(string file)
        {
            using (Bitmap bmp = new Bitmap(file))
            {
                // The array is indexed [x, y], so GetLength(0) is the width and GetLength(1) the
                // height.
                Color[,] pixels = new Color[bmp.Width, bmp.Height];
                for (int x = 0; x < bmp.Width; x++)
                    for (int y = 0; y < bmp.Height; y++)
                        pixels[x, y] = bmp.GetPixel(x, y);
                return pixels;
            }
        }

        [Fact]
        public void ChapterPicturesAreCutMaskedFramedAndNumbered()
        {
            // Green between red BlackLine rows; 2.png is wider, red outside its centre strip.
            Picture("shots/1.png", 80, 60, Color.Red, g => g.FillRectangle(Brushes.Lime, 0, 10, 80, 40));
            // The lime strip is centred (55 + 90 + 55 = 200), so red in the 80-wide result would
            // show the wide picture was not cut from its centre.
            Picture("shots/2.png", 200, 60, Color.Red, g => g.FillRectangle(Brushes.Lime, 55, 10, 90, 40));
            Picture("shots/5.png", 80, 60, Color.Red, g => g.FillRectangle(Brushes.Lime, 0, 10, 80, 40));
            // intro.png has the same pixels as 5.png, so any difference between their outputs can
            // come only from their names.
            File.Copy(Path.Combine(Shots, "5.png"), Path.Combine(Shots, "intro.png"));
            // The black mask square covers x 70 to 75 and y 30 to 35; the test expects pixel (72,
            // 32) in every output to end up fully transparent.
            Picture("mask.png", 80, 40, Color.Transparent, g => g.FillRectangle(Brushes.Black, 70, 30, 6, 6));
            // The blue frame square covers x 2 to 7 and y 30 to 35; the test expects pixel (4, 32)
            // to show it.
            Picture("frame.png", 80, 40, Color.Transparent, g => g.FillRectangle(Brushes.Blue, 2, 30, 6, 6));

            // Arguments are the shots folder, the settings file, the output folder and the folder
            // that receives chapters.log.
            Start(Shots, Settings("<BlackLine>10</BlackLine><ImageSize>80;40</ImageSize><NumberStart>5</NumberStart><NumberPosition>30;20</NumberPosition><BorderRadius>2</BorderRadius><NumberFont FontFamily=\"DejaVu Sans\" Size=\"8\" Style=\"Bold\" />"), Output, dir);

            Assert.Contains("well done", Log);
            Assert.Equal(new[] { "scene_1.png", "scene_2.png", "scene_5.png", "scene_intro.png" }, Directory.GetFiles(Output).Select(Path.GetFileName).OrderBy(f => f));
            foreach (string file in Directory.GetFiles(Output))
            {
                Color[,] pixels = Pixels(file);
                Assert.Equal(80, pixels.GetLength(0));
                Assert.Equal(40, pixels.GetLength(1));
                // With BlackLine 10, the top and bottom 10 red rows of each 60-high shot must be
                // gone: 60 - 2 * 10 = 40, the expected height.
                Assert.DoesNotContain(pixels.Cast<Color>(), c => c.A == 255 && c.R > 128 && c.G < 128 && c.B < 128);
                // Pixel (60, 5) is away from the number, mask, frame and rounded corners, so it
                // must keep the source lime.
                Assert.Equal(Color.Lime.ToArgb(), pixels[60, 5].ToArgb());
                Assert.Equal(0, pixels[72, 32].A);
                Assert.Equal(Color.Blue.ToArgb(), pixels[4, 32].ToArgb());
            }
            // A name that is no number takes NumberStart: intro.png is numbered as 5.png.
            Color[,] five = Pixels(Path.Combine(Output, "scene_5.png"));
            // Pixel-for-pixel equality shows intro.png was numbered 5, the NumberStart value.
            Assert.Equal(five.Cast<Color>().Select(c => c.ToArgb()), Pixels(Path.Combine(Output, "scene_intro.png")).Cast<Color>().Select(c => c.ToArgb()));
            // 1.png gets a different number, so its picture must differ from 5.png's.
            Assert.NotEqual(five.Cast<Color>().Select(c => c.ToArgb()), Pixels(Path.Combine(Output, "scene_1.png")).Cast<Color>().Select(c => c.ToArgb()));
        }

        [Fact]
        public void EachSnapshotIsReleasedOnceItIsDrawn()
        {
            // Twelve 1920 x 1080 snapshots take about 100 MB once decoded.
            Picture("shots/1.png", 1920, 1080, Color.Lime);
            for (int n = 2; n <= 12; n++)
                File.Copy(Path.Combine(Shots, "1.png"), Path.Combine(Shots, n + ".png"));
            // Working set is sampled before the run; each decoded 1920 x 1080 shot takes 1920 *
            // 1080 * 4 = 8,294,400 bytes, about 99.5 MB for twelve.
            Process self = Process.GetCurrentProcess();
            long before = self.WorkingSet64;

            Start(Shots, Settings("<BlackLine>0</BlackLine><UseNumber>false</UseNumber><ImageSize>80;40</ImageSize>"), Output, dir);

            // Refresh is needed because Process caches WorkingSet64 from its first read.
            self.Refresh();
            Assert.Contains("well done", Log);
            // The growth must stay under 50 MB, well below what holding all twelve snapshots would
            // cost.
            Assert.InRange(self.WorkingSet64 - before, long.MinValue, 50000000);
        }

        [Fact]
        public void GridSheetsFillRowByRowAndKeepThePartialLastSheet()
        {
            Color[] colors = { Color.Red, Color.Lime, Color.Blue, Color.Yellow, Color.Cyan };
            for (int n = 0; n < colors.Length; n++)
                Picture("shots/" + (n + 1) + ".png", 40, 20, colors[n]);

            // A 2 x 2 grid of 50 x 30 cells gives 100 x 60 sheets; five pictures fill one sheet
            // and put one on a second.
            Start(Shots, Settings("<BlackLine>0</BlackLine><UseNumber>false</UseNumber><ImageSize>40;20</ImageSize><Group Use=\"true\" Width=\"2\" Height=\"2\" PlaceholderSize=\"50;30\" />"), Output, dir);

            Assert.Equal(new[] { "group1.png", "group2.png" }, Directory.GetFiles(Output).Select(Path.GetFileName).OrderBy(f => f));
            Color[,] first = Pixels(Path.Combine(Output, "group1.png"));
            Color[,] last = Pixels(Path.Combine(Output, "group2.png"));
            Assert.Equal(new[] { 100, 60 }, new[] { first.GetLength(0), first.GetLength(1) });
            // The sample points lie in the cells top-left, top-right, bottom-left and
            // bottom-right, so the colour order proves row-by-row filling.
            Assert.Equal(new[] { Color.Red, Color.Lime, Color.Blue, Color.Yellow, Color.Cyan }.Select(c => c.ToArgb()), new[] { first[10, 10], first[60, 10], first[10, 40], first[60, 40], last[10, 10] }.Select(c => c.ToArgb()));
            // The unused second cell of the partial last sheet must stay transparent.
            Assert.Equal(0, last[60, 10].A);
        }

        [Fact]
        public void ErrorsArePrintedLoggedAndStopTheRun()
        {
            // Without a third and fourth argument, the test expects the log in the user's Personal
            // folder.
            string homeLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "chapters.log");
            // Only two arguments are passed, which must print exactly this message.
            Assert.Equal("not all parameters specified!", Start(Shots, Settings("")).Trim());
            Assert.Equal("not all parameters specified!\n", File.ReadAllText(homeLog));

            // A non-numeric BlackLine must print an error whose first line is logged, with no
            // "well done" and no output folder created.
            string printed = Start(Shots, Settings("<BlackLine>many</BlackLine>"), Output, dir);
            Assert.Contains(printed.Split('\n')[0], Log);
            Assert.DoesNotContain("well done", Log);
            Assert.False(Directory.Exists(Output));

            // A non-picture file in the shots folder must likewise end the run with a logged
            // error.
            File.WriteAllText(Path.Combine(Shots, "notes.txt"), "no picture");
            printed = Start(Shots, Settings(""), Output, dir);
            Assert.Contains(printed.Split('\n')[0], Log);
            Assert.DoesNotContain("well done", Log);
        }

        [Fact]
        public void SavedSettingsLoadBackFromTheWorkingFolder()
        {
            string old = Environment.CurrentDirectory;
            // Save and Load get a bare file name, so the working folder decides where the file
            // goes; it is process-wide, hence the restore in finally.
            Environment.CurrentDirectory = dir;
            try
            {
                Parameters pars = new Parameters();
                pars.NumberColor = Color.Red;
                pars.BlackLine = 150;
                pars.NumberStart = 7;
                // The font round trip checks family, fractional size and a combined style.
                pars.NumberFont = new Font("DejaVu Sans", 12.5f, FontStyle.Bold | FontStyle.Italic);
                pars.Group.Use = true;
                pars.Group.Width = 3;
                pars.Group.Height = 4;
                pars.Group.PlaceholderSize = new Size(60, 70);
                pars.Save("par.xml");
                Assert.True(File.Exists(Path.Combine(dir, "par.xml")));

                Parameters loaded = Parameters.Load("par.xml");
                Assert.Equal(Color.Red.ToArgb(), loaded.NumberColor.ToArgb());
                Assert.Equal(150, loaded.BlackLine);
                Assert.Equal(7, loaded.NumberStart);
                Assert.Equal("DejaVu Sans", loaded.NumberFont.FontFamily.Name);
                Assert.Equal(12.5f, loaded.NumberFont.Size);
                Assert.Equal(FontStyle.Bold | FontStyle.Italic, loaded.NumberFont.Style);
                Assert.True(loaded.Group.Use);
                Assert.Equal(3, loaded.Group.Width);
                Assert.Equal(4, loaded.Group.Height);
                Assert.Equal(new Size(60, 70), loaded.Group.PlaceholderSize);
            }
            finally
            {
                Environment.CurrentDirectory = old;
            }
        }

        [Fact]
        public void ImageSizeAlsoSetsBitmapSizeUnlessBitmapSizeIsGiven()
        {
            // Without its own tag, BitmapSize takes the ImageSize value.
            Assert.Equal(new Size(60, 30), Parameters.Load(Settings("<ImageSize>60;30</ImageSize>")).BitmapSize);
            // An explicit BitmapSize wins even though it comes before ImageSize in the XML.
            Assert.Equal(new Size(20, 10), Parameters.Load(Settings("<BitmapSize>20;10</BitmapSize><ImageSize>60;30</ImageSize>")).BitmapSize);
        }
    }
}
