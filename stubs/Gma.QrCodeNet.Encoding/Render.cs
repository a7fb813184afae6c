// Stand-in for the QR library Gma.QrCodeNet.Encoding (rendering part): draws the QR matrix as a WPF brush,
// into an image file through System.Drawing, and in the WPF control that binds Text.
namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    using System.IO;
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// In this stub only Two is declared, while the library's QuietZoneModules also offers Zero and
    /// Four.
    /// </summary>
    public enum QuietZoneModules
    {
        Two = 2
    }

    /// <summary>
    /// In this stub only JPEG is declared, and WriteToStream always writes JPEG. The library's
    /// ImageFormatEnum also offers PNG, BMP, GIF and other formats.
    /// </summary>
    public enum ImageFormatEnum
    {
        JPEG
    }

    /// <summary>
    /// Размер модуля в пикселях и ширина свободной зоны в модулях
    /// </summary>
    public class FixedModuleSize
    {
        public FixedModuleSize(int moduleSize, QuietZoneModules quietZone)
        {
            ModuleSize = moduleSize;
            QuietZone = (int)quietZone;
        }

        public int ModuleSize { get; private set; }

        public int QuietZone { get; private set; }
    }

    public class DrawingBrushRenderer
    {
        private readonly FixedModuleSize size;
        private readonly Brush darkBrush;
        private readonly Brush lightBrush;

        public DrawingBrushRenderer(FixedModuleSize size, Brush darkBrush, Brush lightBrush)
        {
            this.size = size;
            this.darkBrush = darkBrush;
            this.lightBrush = lightBrush;
        }

        private int SidePixels(BitMatrix matrix)
        {
            return (matrix.Width + 2 * size.QuietZone) * size.ModuleSize;
        }

        public DrawingBrush DrawBrush(BitMatrix matrix)
        {
            var side = SidePixels(matrix);
            var dark = new GeometryGroup();
            for (int y = 0; y < matrix.Width; y++)
                for (int x = 0; x < matrix.Width; x++)
                    if (matrix[x, y])
                        dark.Children.Add(new RectangleGeometry(new Rect((x + size.QuietZone) * size.ModuleSize, (y + size.QuietZone) * size.ModuleSize, size.ModuleSize, size.ModuleSize)));
            var drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(lightBrush, null, new RectangleGeometry(new Rect(0, 0, side, side))));
            drawing.Children.Add(new GeometryDrawing(darkBrush, null, dark));
            return new DrawingBrush(drawing);
        }

        /// <summary>
        /// Записывает QR-код картинкой в поток (dpi - разрешение по X и Y)
        /// </summary>
        public void WriteToStream(BitMatrix matrix, ImageFormatEnum format, Stream stream, Point dpi)
        {
            var side = SidePixels(matrix);
            using (var bitmap = new System.Drawing.Bitmap(side, side))
            {
                bitmap.SetResolution((float)dpi.X, (float)dpi.Y);
                using (var g = System.Drawing.Graphics.FromImage(bitmap))
                using (var dark = new System.Drawing.SolidBrush(ToColor(darkBrush)))
                {
                    g.Clear(ToColor(lightBrush));
                    for (int y = 0; y < matrix.Width; y++)
                        for (int x = 0; x < matrix.Width; x++)
                            if (matrix[x, y])
                                g.FillRectangle(dark, (x + size.QuietZone) * size.ModuleSize, (y + size.QuietZone) * size.ModuleSize, size.ModuleSize, size.ModuleSize);
                }
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            stream.Position = 0;
        }

        private static System.Drawing.Color ToColor(Brush brush)
        {
            var color = (brush as SolidColorBrush)?.Color ?? Colors.Black;
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}

namespace Gma.QrCodeNet.Encoding.Windows.WPF
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Gma.QrCodeNet.Encoding.Windows.Render;

    /// <summary>
    /// Картинка с QR-кодом текста Text
    /// </summary>
    public class QrCodeImgControl : Image
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(QrCodeImgControl),
            new PropertyMetadata("", (d, e) => ((QrCodeImgControl)d).Draw()));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        private void Draw()
        {
            QrCode code;
            new QrEncoder(ErrorCorrectionLevel.M).TryEncode(Text, out code);
            var brush = new DrawingBrushRenderer(new FixedModuleSize(2, QuietZoneModules.Two), Brushes.Black, Brushes.White).DrawBrush(code.Matrix);
            Source = new DrawingImage(brush.Drawing);
        }
    }
}
