/*
 * Encodes text as a QR code, either as inline SVG markup or as PNG bytes, both at error correction
 * level M.
 */
using QRCoder;

namespace ValneRo.Util;

/// <summary>
/// 二维码生成工具（QRCoder）。
/// QRCoder 为纯托管实现，无原生依赖。
/// </summary>
public static class QrCodeHelper
{
    /// <summary>把文本编码为二维码 SVG（矢量，浏览器直接内联渲染）。</summary>
    public static string GenerateSvg(string content)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
        var svg = new SvgQRCode(data);
        // The 20 passed to GetGraphic sets pixels per module, so the image grows with the QR
        // version the content needs.
        return svg.GetGraphic(20);
    }

    /// <summary>把文本编码为二维码 PNG 字节（纯托管，不依赖 System.Drawing）。</summary>
    public static byte[] GeneratePng(string content)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data);
        return png.GetGraphic(20);
    }
}
