/*
 * Round-trips a 3x2 image through Png.Encode and Engine.DecodePng, which also checks each chunk's
 * CRC and row filters.
 */
namespace PririRio.Capture.Tests;

public class PngTests
{
    [Fact]
    public void EncodedPixelsDecodeBackWithValidChecksums()
    {
        var rgba = Enumerable.Range(0, 3 * 2 * 4).Select(i => (byte)(i * 37)).ToArray();
        var (width, height, decoded) = Engine.DecodePng(Png.Encode(rgba, 3, 2));
        Assert.Equal((3, 2), (width, height));
        Assert.Equal(rgba, decoded);
    }
}
