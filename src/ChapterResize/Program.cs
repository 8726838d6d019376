/*
 * Turns every file in a source folder into a fixed-size PNG tile. Each tile is built in steps: the
 * letterbox bars are cropped off, the picture is stretched into a configured rectangle on black,
 * and a mask image cuts transparent holes. A border image is then laid on top and the scene number
 * is drawn with a halo. Settings come from an XML file read through Parameters, whose ReadXml and
 * WriteXml define the file format. Main sets the static folder, output path and config before Run
 * uses them, logs each step to chapters.log, and Run either saves each tile as its own file or
 * packs tiles row by row into grid sheets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using STparser.Utils;
using System.Drawing.Drawing2D;

namespace ChapterResize
{
    /// <summary>
    /// Holds every rendering setting with its default. XmlSerializer calls WriteXml and ReadXml, so
    /// the element names written there are the file format, and any element missing on load leaves
    /// its default in place.
    /// </summary>
    public class Parameters : IXmlSerializable
    {
        #region chapter let's dance
        /// <summary>
        /// Grid layout for group sheets: Width tiles per row, Height rows, each cell
        /// PlaceholderSize pixels. Use switches Run from one file per tile to sheets.
        /// </summary>
        public class ChapterGroup
        {
            private Boolean use = false;
            public Boolean Use
            {
                get { return use; }
                set { use = value; }
            }
            private int height = 2;
            public int Height
            {
                get { return height; }
                set { height = value; }
            }
            private int width = 5;
            public int Width
            {
                get { return width; }
                set { width = value; }
            }
            private Size placeholderSize = new Size(400, 300);
            public Size PlaceholderSize
            {
                get { return placeholderSize; }
                set { placeholderSize = value; }
            }
        }
        #endregion

        /// <summary>
        /// ImageSize is the size of every output tile; BitmapSize is the rectangle the cropped
        /// source is stretched into, placed at BitmapPosition.
        /// </summary>
        private Size imageSize = new Size(292, 149);
        public Size ImageSize { get { return imageSize; } set { imageSize = value; } }
        private Size bitmapSize = new Size(292, 149);
        public Size BitmapSize { get { return bitmapSize; } set { bitmapSize = value; } }

        /// <summary>
        /// Rows cut from both the top and the bottom of each source image before its aspect is
        /// matched, see cutBlack.
        /// </summary>
        private int blackLine = 100;
        public int BlackLine { get { return blackLine; } set { blackLine = value; } }

        /// <summary>
        /// Stored under the element name BorderRadius; it also sets how many offset copies the halo
        /// draws, see GraphicsEx.
        /// </summary>
        private int haloRadius = 6;
        public int HaloRadius { get { return haloRadius; } set { haloRadius = value; } }

        /// <summary>
        /// Scene number used when a file name is not a plain integer.
        /// </summary>
        private int numberStart = 1;
        public int NumberStart { get { return numberStart; } set { numberStart = value; } }

        private bool useNumber = true;
        public bool UseNumber { get { return useNumber; } set { useNumber = value; } }
        private Font numberFont = new Font("Arial Black", 26, FontStyle.Italic|FontStyle.Bold, GraphicsUnit.Point);
        public Font NumberFont { get { return numberFont; } set { numberFont = value; } }
        private Color numberColor = Color.White;
        public Color NumberColor { get { return numberColor; } set { numberColor = value; } }
        private Color numberBorderColor = Color.Black;
        public Color NumberBorderColor { get { return numberBorderColor; } set { numberBorderColor = value; } }
        /// <summary>
        /// Marks the centre of the drawn number, because the halo routine shifts the text back by
        /// half its measured size.
        /// </summary>
        private Point numberPosition = new Point(18, 10);
        public Point NumberPosition { get { return numberPosition; } set { numberPosition = value; } }
        private Point bitmapPosition = new Point(0, 0);
        public Point BitmapPosition { get { return bitmapPosition; } set { bitmapPosition = value; } }
        private ChapterGroup chapterGroup = new ChapterGroup();
        /// <summary>
        /// Relative names are opened against the working directory each time a tile is built.
        /// </summary>
        private string maskImage = @"musor.png";
        public string MaskImage { get { return maskImage; } set { maskImage = value; } }
        private string borderImage = @"ramka.png";
        public string BorderImage { get { return borderImage; } set { borderImage = value; } }

        public ChapterGroup Group { get { return chapterGroup; } }

        /// <summary>
        /// The file is written where Load below reads it: a relative name is resolved against the
        /// working directory.
        /// </summary>
        public void Save(string file)
        {
            using (FileStream stream = new FileStream(file, FileMode.Create))
            {
                XmlSerializer ser = new XmlSerializer(typeof(Parameters));
                ser.Serialize(stream, this);
            }
        }
        /// <summary>
        /// XmlSerializer hands the root element to ReadXml; a missing file or malformed XML throws,
        /// which Main treats as fatal.
        /// </summary>
        public static Parameters Load(string file) 
        {
            using (StreamReader reader = new StreamReader(file, Encoding.GetEncoding("UTF-8")))
            {
                XmlSerializer ser = new XmlSerializer(typeof(Parameters));
                return (Parameters)ser.Deserialize(reader);
            }
        }

        /// <summary>
        /// IXmlSerializable requires this member; null means no schema is offered.
        /// </summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }
        /// <summary>
        /// The whole element is loaded into an XmlDocument and each setting is looked up by tag
        /// name anywhere in it, taking the first match, so element order in the file does not
        /// matter. Values must use the formats WriteXml produces: hex ARGB for colours and X;Y
        /// pairs for points and sizes.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(reader);
            XmlNodeList nl = doc.GetElementsByTagName("BlackLine");
            if (nl.Count != 0)
            {
                this.blackLine = Convert.ToInt32(nl[0].InnerText);
            }
            nl = doc.GetElementsByTagName("BorderRadius");
            if (nl.Count != 0)
            {
                this.haloRadius = Convert.ToInt32(nl[0].InnerText);
            }
            nl = doc.GetElementsByTagName("UseNumber");
            if (nl.Count != 0)
            {
                this.useNumber = Convert.ToBoolean(nl[0].InnerText);
            }
            nl = doc.GetElementsByTagName("NumberColor");
            if (nl.Count != 0)
            {
                // The hex text is parsed as a signed 32-bit value, so FFFFFFFF written for white
                // becomes -1, which FromArgb turns back into opaque white.
                this.numberColor = Color.FromArgb(Convert.ToInt32(nl[0].InnerText, 16));
            }
            nl = doc.GetElementsByTagName("NumberBorderColor");
            if (nl.Count != 0)
            {
                this.numberBorderColor = Color.FromArgb(Convert.ToInt32(nl[0].InnerText, 16));
            }
            nl = doc.GetElementsByTagName("NumberPosition");
            if (nl.Count != 0)
            {
                // Text without a semicolon leaves a single element, and the Y parse then throws,
                // ending the load.
                string[] point = nl[0].InnerText.Split(new char[] { ';' });
                this.numberPosition.X = Int32.Parse(point[0]);
                this.numberPosition.Y = Int32.Parse(point[1]);
            }
            nl = doc.GetElementsByTagName("BitmapPosition");
            if (nl.Count != 0)
            {
                string[] point = nl[0].InnerText.Split(new char[] { ';' });
                this.bitmapPosition.X = Int32.Parse(point[0]);
                this.bitmapPosition.Y = Int32.Parse(point[1]);
            }
            nl = doc.GetElementsByTagName("NumberStart");
            if (nl.Count != 0)
            {
                this.numberStart = Convert.ToInt32(nl[0].InnerText);
            }
            // ImageSize also resets BitmapSize to the same values. This lookup must stay before
            // the BitmapSize one so an explicit BitmapSize still overrides it. Example: ImageSize
            // 292;149 alone gives a 292x149 BitmapSize.
            nl = doc.GetElementsByTagName("ImageSize");
            if (nl.Count != 0)
            {
                string[] size = nl[0].InnerText.Split(new char[] { ';' });
                imageSize.Width = Int32.Parse(size[0]);
                imageSize.Height = Int32.Parse(size[1]);
                bitmapSize.Width = imageSize.Width;
                bitmapSize.Height = imageSize.Height;
            }
            nl = doc.GetElementsByTagName("BitmapSize");
            if (nl.Count != 0)
            {
                string[] size = nl[0].InnerText.Split(new char[] { ';' });
                bitmapSize.Width = Int32.Parse(size[0]);
                bitmapSize.Height = Int32.Parse(size[1]);
            }
            nl = doc.GetElementsByTagName("NumberFont");
            if (nl.Count != 0)
            {
                this.numberFont = ReadFont(nl[0]);
            }
            nl = doc.GetElementsByTagName("MaskImage");
            if (nl.Count != 0)
            {
                this.MaskImage = nl[0].InnerText;
            }
            nl = doc.GetElementsByTagName("BorderImage");
            if (nl.Count != 0)
            {
                this.BorderImage = nl[0].InnerText;
            }
            // When a Group element exists, all four attributes must be present; a missing one
            // yields a null attribute and the read throws.
            nl = doc.GetElementsByTagName("Group");
            if (nl.Count != 0)
            {
                this.chapterGroup.Use = Boolean.Parse(nl[0].Attributes["Use"].Value);
                this.chapterGroup.Width = Int32.Parse(nl[0].Attributes["Width"].Value);
                this.chapterGroup.Height = Int32.Parse(nl[0].Attributes["Height"].Value);
                string[] size = nl[0].Attributes["PlaceholderSize"].Value.Split(new char[] { ';' });
                this.chapterGroup.PlaceholderSize = new Size(Int32.Parse(size[0]), Int32.Parse(size[1]));
            }           
        }
        private string read(string tagName, XmlDocument doc)
        {
            XmlNodeList nl = doc.GetElementsByTagName(tagName);
            if (nl.Count != 0)
            {
                return nl[0].InnerText;
            }
            return null;
        }
        /// <summary>
        /// Writes the element names ReadXml looks up, inside the root element that XmlSerializer
        /// opens. HaloRadius goes out as BorderRadius, and the group settings go out as attributes
        /// rather than child elements.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("BlackLine");
            writer.WriteString(BlackLine.ToString());
            writer.WriteEndElement();
            writer.WriteStartElement("BorderRadius");
            writer.WriteString(HaloRadius.ToString());            
            writer.WriteEndElement();
            writer.WriteStartElement("UseNumber");
            writer.WriteString(this.useNumber.ToString());
            writer.WriteEndElement();
            writer.WriteStartElement("NumberColor");
            // ToString("X") of the signed ARGB value gives eight hex digits for opaque colours,
            // e.g. FF000000 for black.
            writer.WriteString(this.NumberColor.ToArgb().ToString("X"));
            writer.WriteEndElement();
            writer.WriteStartElement("NumberBorderColor");
            writer.WriteString(this.NumberBorderColor.ToArgb().ToString("X"));
            writer.WriteEndElement();
            writer.WriteStartElement("NumberPosition");
            writer.WriteString(this.NumberPosition.X.ToString() + ";" + this.NumberPosition.Y.ToString());
            writer.WriteEndElement();
            writer.WriteStartElement("BitmapPosition");
            writer.WriteString(this.BitmapPosition.X.ToString() + ";" + this.BitmapPosition.Y.ToString());
            writer.WriteEndElement();
            writer.WriteStartElement("NumberStart");
            writer.WriteString(this.NumberStart.ToString());
            writer.WriteEndElement();
            writer.WriteStartElement("ImageSize");
            writer.WriteString(this.ImageSize.Width.ToString() + ";" + this.ImageSize.Height.ToString());
            writer.WriteEndElement();
            writer.WriteStartElement("BitmapSize");
            writer.WriteString(this.BitmapSize.Width.ToString() + ";" + this.BitmapSize.Height.ToString());
            writer.WriteEndElement();            
            WriteFont(this.NumberFont, "NumberFont", writer);
            writer.WriteStartElement("MaskImage");
            writer.WriteString(this.maskImage);
            writer.WriteEndElement();
            writer.WriteStartElement("BorderImage");
            writer.WriteString(this.borderImage);
            writer.WriteEndElement();
            writer.WriteStartElement("Group");
            writer.WriteAttributeString("Use", this.chapterGroup.Use.ToString());
            writer.WriteAttributeString("Width", this.chapterGroup.Width.ToString());
            writer.WriteAttributeString("Height", this.chapterGroup.Height.ToString());
            writer.WriteAttributeString("PlaceholderSize", this.chapterGroup.PlaceholderSize.Width.ToString() + ";" + this.chapterGroup.PlaceholderSize.Height.ToString());
            writer.WriteEndElement();
       }
        /// <summary>
        /// The font is stored as attributes. The size is written with the current culture's number
        /// format, the same one float.Parse uses in ReadFont. The style is written as enum text,
        /// e.g. "Bold, Italic", which Enum.Parse accepts back as combined flags.
        /// </summary>
        private void WriteFont(Font font, string PropName, XmlWriter writer)
        {
            writer.WriteStartElement(PropName);
            writer.WriteAttributeString("FontFamily", font.FontFamily.Name);
            writer.WriteAttributeString("Size", font.Size.ToString());
            writer.WriteAttributeString("Style", font.Style.ToString());
            writer.WriteEndElement();
        }
        private Font ReadFont(XmlNode node)
        {
            return new Font(node.Attributes["FontFamily"].Value, float.Parse(node.Attributes["Size"].Value), (FontStyle)Enum.Parse(typeof(FontStyle), node.Attributes["Style"].Value));
        }
    }
    /// <summary>
    /// Static state links Main and Run: folder, outpath and config must be set before Run is
    /// called.
    /// </summary>
    class Program
    {
        const string msgNotEnoughParams = "not all parameters specified!";
        private static string logFile;
        /// <summary>
        /// Appends one line; logFile must already be set by Main.
        /// </summary>
        private static void log(string msg)
        {
            File.AppendAllText(logFile, msg + "\n");
        }
        private static string folder = "";
        private static string outpath = "";
        /// <summary>
        /// Arguments: 0 source folder, 1 config file, 2 output folder, 3 an optional subfolder of
        /// the user's Personal folder for the log. The log folder is created before the argument
        /// count check so the missing-arguments message can still be logged.
        /// </summary>
        static void Main(string[] args)
        {
            logFile = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (args.Length >3)
                logFile = Path.Combine(logFile, args[3]);
            if (!Directory.Exists(logFile))
                Directory.CreateDirectory(logFile);
            logFile = Path.Combine(logFile, "chapters.log");
            // Each run starts a fresh log.
            if (File.Exists(logFile))
                File.Delete(logFile);
            if (args.Length < 3)
            {
                Console.WriteLine(msgNotEnoughParams);
                log(msgNotEnoughParams);
                return;
            }
            log("starting...");
            Program prog = new Program();
            
            // Copies the raw config text into the log before parsing; a read failure here is only
            // logged, and loading below still runs.
            try
            {
                log("config dump:");
                using (StreamReader reader = new StreamReader(args[1], Encoding.GetEncoding("UTF-8")))
                {
                    while (!reader.EndOfStream)
                    {
                        log(reader.ReadLine());
                    }
                }
            }
            catch (Exception ex)
            {
                log(ex.Message);
                log(ex.StackTrace);
            }
            log("loading config " + args[1] + "...");
            // A config that fails to load ends the program before the output folder is created.
            try
            {
                config = Parameters.Load(args[1]);
            }
            catch (Exception ex)
            {
                log(ex.Message);
                log(ex.StackTrace);
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                return;
            }
            log("loaded");
            outpath = args[2];
            folder = args[0];
            log("converting...");
            try
            {
                
                prog.Run();
            }
            catch (Exception ex)
            {
                log(ex.Message);
                log(ex.StackTrace);
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                return;
            }
            log("well done");
        }
        /// <summary>
        /// Round-trips two non-default settings through par.xml in the working directory and prints
        /// them, exercising WriteXml and ReadXml together.
        /// </summary>
        private static void CfgTest()
        {
            Parameters pars = new Parameters();
            pars.NumberColor = Color.Red;
            pars.BlackLine = 150;
            pars.Save("par.xml");
            Parameters pars2 = Parameters.Load("par.xml");
            Console.WriteLine(pars2.BlackLine);
            Console.WriteLine(pars2.NumberColor);
        }
        private int START_SCENE = 1;
        private static Parameters config;
        /// <summary>
        /// Processes the folder in sorted order, one tile per file, saving either per-file PNGs or
        /// grid sheets. Any exception, including a file that is not a readable image, ends the run
        /// through Main's catch and leaves earlier outputs on disk.
        /// </summary>
        private void Run()
        {
            int i = 1;
            int sceneNum = config.NumberStart;
            Directory.CreateDirectory(outpath);
            List<string> files = new List<string>(Directory.GetFiles(folder));
            // Order is by name text, not by number: 1, 10, 2 sort in that order, which also fixes
            // each file's cell in the group sheets.
            files.Sort(StringComparer.CurrentCultureIgnoreCase);
            log("files: " + files.Count.ToString());
            Bitmap groupBitmap = null;
            Graphics groupGraph = null;
            int indexInGroup = 0;
            int groupNum = 1;
            foreach (string file in files)
            {
                Image sourceImage =  Image.FromFile(file);
                try
                {
                    // A file named 12.png gets number 12; a name such as 1a.png throws here.
                    sceneNum = Convert.ToInt32(Path.GetFileNameWithoutExtension(file));                 
                }
                catch (Exception ex)
                {//values like 1a
                    // A name that is not a plain integer falls back to NumberStart.
                    sceneNum = config.NumberStart;
                    log(ex.Message);
                    log(ex.StackTrace);
                }
                // The source is released right after its tile is built, so the file is not held
                // open while the rest is drawn.
                Image image = CreateImage(sourceImage, config.ImageSize);
                sourceImage.Dispose();
                DrawFrame(image, sceneNum);
                if (!config.Group.Use)
                {
                    // Single mode names each output after its source file, e.g. 12.png becomes
                    // scene_12.png.
                    image.Save(Path.Combine(outpath, "scene_" + Path.GetFileNameWithoutExtension(file) + ".png"), ImageFormat.Png);
                }
                else
                {
                    
                    if (groupBitmap == null)
                    {
                        groupBitmap = createNewGroupBitmap();
                        groupGraph = Graphics.FromImage(groupBitmap);
                    }
                    // A full sheet is saved only when the next tile arrives, so a sheet filled
                    // exactly by the last file is saved after the loop instead. Example: Width 5
                    // and Height 2 give 10 cells; the 11th file saves group1.png and starts
                    // group2.
                    if (indexInGroup == config.Group.Width * config.Group.Height)
                    {
                        groupBitmap.Save(Path.Combine(outpath, "group" + groupNum.ToString() + ".png"), ImageFormat.Png);
                        groupGraph.Dispose();
                        groupBitmap.Dispose();
                        groupBitmap = createNewGroupBitmap();
                        groupGraph = Graphics.FromImage(groupBitmap);
                        groupNum++;
                        indexInGroup = 0;
                    }
                    // Cells fill row by row. With Width 5 and 400x300 placeholders, index 7 is row
                    // 1, column 2, drawn at (800, 300).
                    int rowDiv = indexInGroup / config.Group.Width;
                    int mod;
                    Math.DivRem(indexInGroup, config.Group.Width, out mod);

                    // The tile is drawn at its own size from the cell's top-left corner, not
                    // fitted to PlaceholderSize.
                    groupGraph.DrawImageUnscaled(image, mod * config.Group.PlaceholderSize.Width, rowDiv * config.Group.PlaceholderSize.Height);
                    indexInGroup++;
                }
                image.Dispose();
                log(i.ToString());
                Console.WriteLine(i);
                i++;
                sceneNum++;
            }
            // True only in group mode after at least one tile; saves the partly or exactly filled
            // last sheet under the current groupNum.
            if(indexInGroup > 0)
            {
                groupBitmap.Save(Path.Combine(outpath, "group" + groupNum.ToString() + ".png"), ImageFormat.Png);
                groupGraph.Dispose();
                groupBitmap.Dispose();
            }
        }

        /// <summary>
        /// The sheet covers the whole grid, e.g. 5x2 cells of 400x300 make a 2000x600 bitmap.
        /// </summary>
        private Bitmap createNewGroupBitmap()
        {
            return new Bitmap(config.Group.Width * config.Group.PlaceholderSize.Width, config.Group.Height * config.Group.PlaceholderSize.Height);
        }
        /// <summary>
        /// Draws onto the finished tile in place. The border image goes first, at its own pixel
        /// size from the top-left corner. The number follows unless sceneNum is 0 or UseNumber is
        /// off.
        /// </summary>
        private void DrawFrame(Image image, int sceneNum)
        {
            using (Graphics g = Graphics.FromImage(image))
            {
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                using (Bitmap bmp = new Bitmap(config.BorderImage))
                {
                    g.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                }
                StringFormat format = new StringFormat();
                if (sceneNum != 0 && config.UseNumber)
                {
                    using (SolidBrush brush = new SolidBrush(config.NumberColor))
                    {
                        // The 100x100 box starts at NumberPosition, and the halo routine moves it
                        // back by half the text size so NumberPosition marks the text's centre.
                        GraphicsEx.DrawStringWithHalo2(g, config.HaloRadius, config.NumberBorderColor, sceneNum.ToString(), brush, config.NumberFont, format, new Rectangle(config.NumberPosition, new Size(100,100)));
                    }
                }
                format.Dispose();
            }
        }
        /// <summary>
        /// Builds an ImageSize ARGB tile: a black background, the cropped source stretched into the
        /// BitmapPosition/BitmapSize rectangle, then the mask.
        /// </summary>
        private Bitmap CreateImage(Image source, Size size)
        {
            Bitmap result = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            Graphics G = Graphics.FromImage(result);

            Rectangle dest;
            Rectangle source_rect = cutBlack(source.Size);
            //scale
            if (result.Width < source_rect.Width || result.Height < source_rect.Height)
            {
                dest = scale(size, source_rect.Size);
            }
            else
            {
                dest = new Rectangle(new Point(0, 0), size);
            }
            //center
            dest = center(size, dest);
            // The rectangle used for drawing comes from BitmapPosition and BitmapSize. The crop
            // from cutBlack is stretched to fill it whatever the two aspect ratios are.
            dest.X = config.BitmapPosition.X;
            dest.Y = config.BitmapPosition.Y;
            dest.Width = config.BitmapSize.Width;
            dest.Height = config.BitmapSize.Height;

            G.PixelOffsetMode = PixelOffsetMode.HighQuality;
            G.SmoothingMode = SmoothingMode.HighQuality;
            G.CompositingQuality = CompositingQuality.HighQuality;
            G.InterpolationMode = InterpolationMode.HighQualityBicubic;

            Rectangle backRect = new Rectangle(0, 0, size.Width, size.Height);
            
            // The tile is filled black first, so any part the stretched source does not cover is
            // black rather than transparent.
            G.FillRectangle(Brushes.Black, backRect);
            G.DrawImage(source, dest, source_rect, GraphicsUnit.Pixel);

            // The mask's top-left ImageSize region is drawn over the tile with black remapped to
            // magenta. MakeTransparent below then clears every magenta pixel, so black mask areas
            // become transparent holes and other mask colours cover the picture. Magenta pixels
            // that come from the source picture itself also turn transparent.
            using (Bitmap bmp = new Bitmap(config.MaskImage))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    ImageAttributes ia = new ImageAttributes();
                    ColorMap cm = new ColorMap();
                    cm.OldColor = Color.Black;
                    cm.NewColor = Color.Magenta;
                    ColorMap[] colm = new ColorMap[1];
                    colm[0] = cm;
                    ia.SetRemapTable(colm);
                    G.DrawImage(bmp, backRect, backRect.X, backRect.Y, backRect.Width, backRect.Height, GraphicsUnit.Pixel, ia);
                    ia.Dispose();
                }
            }
            G.Dispose();
            result.MakeTransparent(Color.Magenta);
            return result;
        }
        /// <summary>
        /// Drops BlackLine rows top and bottom, then narrows the width, centred, when the target is
        /// relatively taller. Example: 1920x1080 with BlackLine 100 gives 1920x880 at y 100. Target
        /// 292x149 has ratio 0.510 against 0.458, so width becomes about 1724 and x (1920-1724)/2 =
        /// 98. A source taller than the target keeps its full height. The source must be taller
        /// than twice BlackLine for a non-empty crop.
        /// </summary>
        private Rectangle cutBlack(Size size)
        {
            Rectangle result;
            //cut black
            result = new Rectangle(new Point(0, config.BlackLine), new Size(size.Width, size.Height - 2 * config.BlackLine));
            
            //calculate ratio
            double dest_ratio = (double)config.ImageSize.Height / config.ImageSize.Width;
            //calculate source ratio to keep dest ratio
            double source_ratio = (double)result.Height / result.Width;
            if (dest_ratio > source_ratio)
            {
                int width = (int)((source_ratio / dest_ratio) * result.Width);
                result = new Rectangle((result.Width - width) / 2, result.Y, width, result.Height);
            }
            return result;
        }
        /// <summary>
        /// Fits source inside dest keeping its aspect, using the smaller axis ratio. Example: dest
        /// 300x150, source 1200x400 gives ratios 0.25 and 0.375, so the result is 300x100 at the
        /// origin.
        /// </summary>
        private Rectangle scale(Size dest, Size source)
        {
            double hr = (double)dest.Width / source.Width;
            double vr = (double)dest.Height / source.Height;
            
            double ratio = Math.Min(hr, vr);
            int w = (int)(source.Width * ratio);
            int h = (int)(source.Height * ratio);

            return new Rectangle(0, 0, w, h);
        }
        /// <summary>
        /// Centres only along axes where rect is smaller than area; other coordinates are left as
        /// they are. Example: area 300x150 and rect 300x100 keep X at 0 and set Y to 25.
        /// </summary>
        private Rectangle center(Size area, Rectangle rect)
        {
            if (rect.Width < area.Width)
            {
                rect.X = (area.Width - rect.Width) / 2;
            }
            if (rect.Height < area.Height)
            {
                rect.Y = (area.Height - rect.Height) / 2;
            }
            return rect;
        }
    }
}
