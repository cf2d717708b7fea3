/*
 * Draws a captcha bitmap once, in the constructor: a gray confetti background, then the text as a
 * centered bold outline path that is randomly sheared sideways and filled with a dark hatch, then
 * scattered 2×2 dots. The finished bitmap is exposed as Image and freed by Dispose, so callers
 * must finish using Image before disposing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace HttpCommander
{
    /// <summary>A picture of a text, slanted and spotted, that people read and programs hardly do.</summary>
    public sealed class CaptchaImage : IDisposable
    {
        /// <summary>
        /// One generator is shared by all instances, and Random is not thread-safe, so every use of
        /// it below happens under lock (random).
        /// </summary>
        private static readonly Random random = new Random();

        public CaptchaImage(string text, int width, int height, string familyName)
        {
            Image = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(Image))
            using (var background = new HatchBrush(HatchStyle.SmallConfetti, Color.LightGray, Color.White))
            using (var font = new Font(familyName, height * 0.5f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var path = new GraphicsPath())
            using (var ink = new HatchBrush(HatchStyle.LargeConfetti, Color.DimGray, Color.Black))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillRectangle(background, 0, 0, width, height);
                var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                path.AddString(text ?? string.Empty, font.FontFamily, (int)font.Style, font.Size, new Rectangle(0, 0, width, height), format);
                lock (random)
                {
                    var slant = new Matrix();
                    // The shear factor lies in [-0.2, 0.2): for example, NextDouble 0.75 gives
                    // 0.1, which slants the glyphs by a tenth of their height.
                    slant.Shear((float)(random.NextDouble() - 0.5) * 0.4f, 0);
                    path.Transform(slant);
                    g.FillPath(ink, path);
                    // There is one dot per 30 pixels of area: a 200×50 image gets 333 dots.
                    for (int i = 0; i < width * height / 30; i++)
                        g.FillEllipse(Brushes.DimGray, random.Next(width), random.Next(height), 2, 2);
                }
            }
        }

        public Bitmap Image { get; private set; }

        public void Dispose()
        {
            Image.Dispose();
        }
    }
}
