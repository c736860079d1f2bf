using QRCoder;

namespace drarenix.Tools.Sync;

/// <summary>
/// Renders a string payload (e.g. a <see cref="SyncPairingUri"/>) into a PNG QR code image using
/// QRCoder, for showing in-app.
/// </summary>
public static class QrCodeRenderer
{
    /// <returns>The raw PNG bytes, suitable for e.g. <c>BitmapImage.FromStream</c> (WinUI) or
    /// <c>ImageSource.FromStream</c> (MAUI) by the consuming app.</returns>
    public static byte[] ToPngBytes(string text, int pixelsPerModule = 10)
    {
        using var generator = new QRCodeGenerator();
        // ECC level M is used. A longer payload makes the symbol denser, so keep the
        // pixelsPerModule value high enough for cameras to scan it.
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data);
        // The image width in pixels is the module count times pixelsPerModule. For example, 41
        // modules at the default of 10 gives a 410 px image, plus the quiet zone.
        return png.GetGraphic(pixelsPerModule);
    }
}
