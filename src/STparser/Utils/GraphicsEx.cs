/*
 * Draws text with a solid outline by stamping it many times in the halo colour, then once with the
 * text brush.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace STparser.Utils
{
    class GraphicsEx
    {
        /// <summary>
        /// The position of rect is treated as the text centre. With haloRadius 6 the halo is drawn
        /// at 49 offsets, 0 to 6 in x and in y, and the text lands at +3,+3, the middle of that
        /// square.
        /// </summary>
        public static void DrawStringWithHalo2(Graphics g, int haloRadius, Color haloColor, string text, Brush textBrush, Font font, StringFormat format, Rectangle rect) 
        {
            using (SolidBrush haloBrush = new SolidBrush(Color.FromArgb(haloColor.A, haloColor.R, haloColor.G, haloColor.B)))
            {
                
                rect.X = rect.X - (int)(g.MeasureString(text, font).Width / 2);
                rect.Y = rect.Y - (int)(g.MeasureString(text, font).Height / 2);
                
                for (int y = 0; y <= haloRadius; y++)
                {
                    for (int x = 0; x <= haloRadius; x++)
                    {
                        g.DrawString(text, font, haloBrush, new RectangleF(rect.X + x, rect.Y + y, rect.Width, rect.Height), format);
                    }
                }
                
                g.DrawString(text, font, textBrush, new RectangleF(rect.X + haloRadius / 2, rect.Y + haloRadius / 2, rect.Width, rect.Height), format);
            }//using to dispose brush
        }
    }
}
