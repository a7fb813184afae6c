// Stand-in for the QR library Gma.QrCodeNet.Encoding: the encoding is handed on to the package QRCoder,
// the drawing (WPF brush, image file, WPF control) is done here. Only the members the manager calls.
namespace Gma.QrCodeNet.Encoding
{
    using System.Collections;
    using System.Collections.Generic;
    using QRCoder;

    public enum ErrorCorrectionLevel
    {
        M
    }

    /// <summary>
    /// Матрица модулей QR-кода без свободной зоны: true - тёмный модуль
    /// </summary>
    public class BitMatrix
    {
        private readonly List<BitArray> rows;
        private readonly int border;

        internal BitMatrix(List<BitArray> rows, int border)
        {
            this.rows = rows;
            this.border = border;
        }

        public int Width
        {
            get { return rows.Count - 2 * border; }
        }

        public bool this[int x, int y]
        {
            get { return rows[y + border][x + border]; }
        }
    }

    public class QrCode
    {
        public BitMatrix Matrix { get; internal set; }
    }

    public class QrEncoder
    {
        /// <summary>
        /// Менеджер баз кодирует с уровнем коррекции M, другие уровни не используются
        /// </summary>
        public QrEncoder(ErrorCorrectionLevel level)
        { }

        public bool TryEncode(string content, out QrCode qrCode)
        {
            qrCode = new QrCode();
            try
            {
                var data = new QRCodeGenerator().CreateQrCode(content ?? "", QRCodeGenerator.ECCLevel.M, false, false, QRCodeGenerator.EciMode.Utf8);
                // QRCoder окружает матрицу свободной зоной в 4 модуля
                qrCode.Matrix = new BitMatrix(data.ModuleMatrix, 4);
                return true;
            }
            catch
            {
                qrCode.Matrix = new BitMatrix(new List<BitArray>(), 0);
                return false;
            }
        }
    }
}
