using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace WhoTurnedZombie
{
    // The brand's palette and the art that is drawn instead of shipped. The setup
    // compiles this same file, so both programs look alike.
    public static class BrandArt
    {
        public static readonly Color Night = Color.FromArgb(18, 14, 12);
        public static readonly Color Panel = Color.FromArgb(36, 29, 24);
        public static readonly Color Paper = Color.FromArgb(241, 232, 214);
        public static readonly Color Gold = Color.FromArgb(232, 182, 72);
        public static readonly Color Slime = Color.FromArgb(138, 212, 62);
        public static readonly Color SlimeDark = Color.FromArgb(104, 176, 44);
        public static readonly Color SlimeLite = Color.FromArgb(182, 240, 118);
        public static readonly Color Ink = Color.FromArgb(20, 16, 12);
        public static readonly Color Muted = Color.FromArgb(162, 150, 134);
        public static readonly Color Ghost = Color.FromArgb(58, 49, 42);
        public static readonly Color Orange = Color.FromArgb(240, 138, 48);
        public static readonly Color Discord = Color.FromArgb(88, 101, 242);
        public static readonly Color Red = Color.FromArgb(255, 93, 93);

        // An image embedded in the running program, or null when it was not shipped.
        public static Bitmap Embedded(string name)
        {
            // A failure while reading or decoding the resource gives null, the same as a resource
            // that is not there.
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                    return s == null ? null : new Bitmap(s);
            }
            catch { return null; }
        }

        // The square mark: a slime tile with a Z, used wherever no icon file exists.
        public static Bitmap MakeMark(int size)
        {
            Bitmap b = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(b))
            using (SolidBrush back = new SolidBrush(Night))
            using (SolidBrush tile = new SolidBrush(Slime))
            using (Pen z = new Pen(Ink, Math.Max(2f, size / 8f)))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillRectangle(back, 0, 0, size, size);
                // The margin is a tenth of the side. For 64, m = 6.4 and the tile is s = 51.2.
                float m = size / 10f, s = size - 2 * m;
                g.FillRectangle(tile, m, m, s, s);
                // Top-left, top-right, bottom-left, bottom-right: three strokes that form the Z.
                g.DrawLines(z, new[] {
                    new PointF(m + s * 0.25f, m + s * 0.25f), new PointF(m + s * 0.75f, m + s * 0.25f),
                    new PointF(m + s * 0.25f, m + s * 0.75f), new PointF(m + s * 0.75f, m + s * 0.75f) });
            }
            return b;
        }

        // An icon holding the bitmap as one 32-bit entry (ICO with a BMP image), which
        // every Windows version and Mono can read.
        public static Icon ToIcon(Bitmap bitmap)
        {
            // ICO entries hold at most 256 px a side. A width byte of 256 % 256 = 0 is how the
            // format writes 256.
            int w = Math.Min(bitmap.Width, 256), h = Math.Min(bitmap.Height, 256);
            // AND-mask rows are padded to 32 bits. For 64 px that is (64 + 31) / 32 * 4 = 8 bytes
            // a row, times 64 rows = 512 bytes.
            int mask = ((w + 31) / 32) * 4 * h;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter o = new BinaryWriter(ms))
            {
                // ICONDIR: reserved, type 1 (icon), one entry.
                o.Write((short)0); o.Write((short)1); o.Write((short)1);
                // Directory entry: width, height, then colour count and reserved written together
                // as one short.
                o.Write((byte)(w % 256)); o.Write((byte)(h % 256)); o.Write((short)0);
                o.Write((short)1); o.Write((short)32);
                // Image size is the 40-byte header plus pixels plus mask. The image starts at 22,
                // which is 6 bytes of ICONDIR plus the 16-byte entry.
                o.Write(40 + w * h * 4 + mask); o.Write(22);
                // The BMP height is doubled because it counts the colour rows and the mask rows
                // together.
                o.Write(40); o.Write(w); o.Write(h * 2); o.Write((short)1); o.Write((short)32);
                o.Write(0); o.Write(w * h * 4 + mask); o.Write(0); o.Write(0); o.Write(0); o.Write(0);
                // BMP rows run bottom-up.
                for (int y = h - 1; y >= 0; y--)
                    for (int x = 0; x < w; x++) o.Write(bitmap.GetPixel(x, y).ToArgb());
                // With an all-clear mask, transparency comes from the alpha channel alone.
                o.Write(new byte[mask]);
                ms.Position = 0;
                // The icon gets its own stream, which outlives the writer and stream disposed
                // here.
                return new Icon(new MemoryStream(ms.ToArray()));
            }
        }

        // The tall picture on the wizard's left side.
        public static Bitmap MakeBanner(int w, int h)
        {
            Bitmap b = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(b))
            using (LinearGradientBrush bg = new LinearGradientBrush(new Rectangle(0, 0, w, h), SlimeDark, Night, 90f))
            using (Bitmap mark = MakeMark(Math.Max(16, w / 3)))
            using (Font f = new Font("Segoe UI", 20f, FontStyle.Bold))
            using (SolidBrush text = new SolidBrush(Paper))
            {
                g.FillRectangle(bg, 0, 0, w, h);
                g.DrawImage(mark, (w - mark.Width) / 2, h / 5);
                // The title starts 20 px below the mark and is centred across the full width.
                g.DrawString("WHO TURNED" + Environment.NewLine + "ZOMBIE?", f, text, new RectangleF(0, h / 5 + mark.Height + 20, w, h),
                    new StringFormat { Alignment = StringAlignment.Center });
            }
            return b;
        }

        public static void StyleButton(Button button, Color back, Color fore)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = back;
            button.ForeColor = fore;
            button.UseVisualStyleBackColor = false;
            button.Cursor = Cursors.Hand;
        }
    }
}
