// Stand-in for QrCode.Net (Gma.QrCodeNet), which no registry here serves: the symbol is encoded by
// the served package QRCoder and its modules are drawn into a WPF WriteableBitmap.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace Gma.QrCodeNet.Encoding
{
    public enum ErrorCorrectionLevel { L, M, Q, H }

    /// <summary>An encoded symbol; Matrix[x, y] is true for a dark module, without quiet zone.</summary>
    public class QrCode
    {
        public QrCode(bool[,] matrix) { Matrix = matrix; }

        public bool[,] Matrix { get; }
    }

    public class QrEncoder
    {
        private readonly ErrorCorrectionLevel level;

        public QrEncoder(ErrorCorrectionLevel level) { this.level = level; }

        public bool TryEncode(string content, out QrCode qrCode)
        {
            try
            {
                using (var generator = new QRCodeGenerator())
                using (QRCodeData data = generator.CreateQrCode(content, (QRCodeGenerator.ECCLevel)level))
                {
                    // QRCoder's matrix carries a quiet zone of four modules on each side.
                    int size = data.ModuleMatrix.Count - 8;
                    var matrix = new bool[size, size];
                    for (int y = 0; y < size; y++)
                        for (int x = 0; x < size; x++)
                            matrix[x, y] = data.ModuleMatrix[y + 4][x + 4];
                    qrCode = new QrCode(matrix);
                    return true;
                }
            }
            catch (System.Exception)
            {
                qrCode = null;
                return false;
            }
        }
    }
}

namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    public enum QuietZoneModules { Zero = 0, Two = 2, Four = 4 }

    public class FixedModuleSize
    {
        public FixedModuleSize(int moduleSize, QuietZoneModules quietZone)
        {
            ModuleSize = moduleSize;
            QuietZone = (int)quietZone;
        }

        internal int ModuleSize { get; }
        internal int QuietZone { get; }
    }

    public class WriteableBitmapRenderer
    {
        private readonly FixedModuleSize size;
        private readonly byte dark, light;

        public WriteableBitmapRenderer(FixedModuleSize size, Color darkColor, Color lightColor)
        {
            this.size = size;
            dark = Gray(darkColor);
            light = Gray(lightColor);
        }

        private static byte Gray(Color c) => (byte)((c.R * 299 + c.G * 587 + c.B * 114) / 1000);

        /// <summary>Paints the whole bitmap light, then each dark module as a square of ModuleSize pixels.</summary>
        public void Draw(WriteableBitmap bitmap, bool[,] matrix)
        {
            int width = bitmap.PixelWidth, height = bitmap.PixelHeight, bytes = (bitmap.Format.BitsPerPixel + 7) / 8;
            var pixels = new byte[width * height * bytes];
            for (int i = 0; i < pixels.Length; i++)
            {
                int px = i / bytes % width, py = i / bytes / width;
                int mx = px / size.ModuleSize - size.QuietZone, my = py / size.ModuleSize - size.QuietZone;
                bool isDark = mx >= 0 && my >= 0 && mx < matrix.GetLength(0) && my < matrix.GetLength(1) && matrix[mx, my];
                pixels[i] = isDark ? dark : light;
            }
            bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * bytes, 0);
        }
    }
}
