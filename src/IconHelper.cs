/*
 * Draws the small shield that stands for DecoyBell in the window title and the tray, in the
 * banner colour of each state: green when idle, blue when armed, red when the network is blocked.
 * The picture is packed into an in-memory .ico image and loaded from there, so the Icon owns all
 * of its data and no native icon handle is left behind.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace DecoyBell
{
    internal static class IconHelper
    {
        private const int Size = 32;

        /// <summary>
        /// Returns a new 32x32 icon; the caller owns it and disposes it.
        /// </summary>
        public static Icon CreateShieldIcon(ShieldState state)
        {
            Color color = state == ShieldState.Blocked ? Color.FromArgb(183, 28, 28)
                        : state == ShieldState.Armed ? Color.FromArgb(21, 101, 192)
                        : Color.FromArgb(46, 125, 50);

            using (Bitmap bitmap = new Bitmap(Size, Size))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                using (SolidBrush fill = new SolidBrush(color))
                using (Pen outline = new Pen(Color.White, 2f))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    // A flat top with shoulders, straight sides and a point at the bottom.
                    Point[] shield =
                    {
                        new Point(16, 2), new Point(28, 6), new Point(27, 18),
                        new Point(16, 30), new Point(5, 18), new Point(4, 6)
                    };
                    g.FillPolygon(fill, shield);
                    g.DrawPolygon(outline, shield);
                }
                return new Icon(new MemoryStream(ToIcoImage(bitmap)));
            }
        }

        /// <summary>
        /// Packs the bitmap as a single 32-bit entry of an .ico file: the directory, a bitmap
        /// header of double height, the colour rows bottom-up, then an all-zero AND mask, since the
        /// alpha channel already gives the transparency.
        /// </summary>
        private static byte[] ToIcoImage(Bitmap bitmap)
        {
            const int headerSize = 40;
            int colorBytes = Size * Size * 4;
            int maskBytes = Size * (Size / 8);
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((short)0);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write((byte)Size);
                writer.Write((byte)Size);
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write((short)1);
                writer.Write((short)32);
                writer.Write(headerSize + colorBytes + maskBytes);
                writer.Write(6 + 16);

                writer.Write(headerSize);
                writer.Write(Size);
                writer.Write(Size * 2);
                writer.Write((short)1);
                writer.Write((short)32);
                writer.Write(0);
                writer.Write(colorBytes + maskBytes);
                writer.Write(0);
                writer.Write(0);
                writer.Write(0);
                writer.Write(0);

                for (int y = Size - 1; y >= 0; y--)
                {
                    for (int x = 0; x < Size; x++)
                    {
                        writer.Write(bitmap.GetPixel(x, y).ToArgb());
                    }
                }
                writer.Write(new byte[maskBytes]);
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
