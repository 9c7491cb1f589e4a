/*
 * Checks image reading from a one-page file whose content stream draws three image XObjects, each
 * scaled by its own cm matrix inside q/Q. GetNextImage returns the three images in drawing order
 * and then null. Their soft mask, palette and alternate image are reached only through properties
 * of the image that refers to them, never as further GetNextImage results. Each disposable wrapper
 * is held in a using declaration, so it stays alive until the test ends.
 */
using System.Linq;
using Talvodor.Pdf;
using Xunit;

namespace Talvodor.PdfExtract.Tests
{
    public class ImageTests
    {
        /// <summary>
        /// Twelve bytes fill a 2×2 image at 8 bits with three components per pixel (4 pixels × 3 =
        /// 12), so Samples can be compared byte for byte.
        /// </summary>
        static readonly byte[] Rgb = { 255, 0, 0, 0, 255, 0, 0, 0, 255, 9, 9, 9 };

        static Document Open()
        {
            // Objects 5, 6 and 7 are the images drawn as /A, /B and /C. Object 8 is only the soft
            // mask of 6, and object 9 is only its alternate.
            return PdfFile.Open(
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 600 800] /Resources << /XObject << /A 5 0 R /B 6 0 R /C 7 0 R >> >> /Contents 4 0 R >>",
                PdfFile.Stream("", "q 72 0 0 72 0 0 cm /A Do Q q 20 0 0 10 0 0 cm /B Do Q q 8 0 0 1 0 0 cm /C Do Q"),
                PdfFile.Stream("/Type /XObject /Subtype /Image /Width 2 /Height 2 /BitsPerComponent 8 /ColorSpace /DeviceRGB", Rgb, true),
                PdfFile.Stream("/Type /XObject /Subtype /Image /Width 2 /Height 1 /BitsPerComponent 8 /ColorSpace [/Indexed /DeviceRGB 1 <FF00000000FF>] /SMask 8 0 R /Alternates [<< /Image 9 0 R /DefaultForPrinting true >>]", new byte[] { 0, 1 }),
                PdfFile.Stream("/Type /XObject /Subtype /Image /Width 8 /Height 1 /BitsPerComponent 1 /ColorSpace /DeviceGray", new byte[] { 0xA5 }),
                PdfFile.Stream("/Type /XObject /Subtype /Image /Width 2 /Height 1 /BitsPerComponent 8 /ColorSpace /DeviceGray", new byte[] { 0x80, 0xFF }),
                PdfFile.Stream("/Type /XObject /Subtype /Image /Width 4 /Height 2 /BitsPerComponent 8 /ColorSpace [/Separation /Spot /DeviceCMYK << /FunctionType 2 /Domain [0 1] /C0 [0 0 0 0] /C1 [0 1 0 0] /N 1 >>]", new byte[8]));
        }

        [Fact]
        public void ReadsImagesWithColorSpacesMasksAndAlternates()
        {
            using var doc = Open();
            using var page = doc.GetPage(1);
            using var content = page.Content;

            // Only A is stored Flate-compressed, which is why its Compression differs from the
            // indexed image's Raw.
            using var rgb = content.GetNextImage();
            Assert.Equal(new[] { 2, 2, 8, 5 }, new[] { rgb.Width, rgb.Height, rgb.BitsPerComponent, rgb.ObjNumber });
            Assert.Equal(PDFCompression.Flate, rgb.Compression);
            Assert.Equal(Rgb, rgb.Samples);
            Assert.True(rgb.IsColor);
            Assert.False(rgb.IsMonochrome);
            Assert.False(rgb.IsBitonal);
            Assert.Null(rgb.Mask);
            Assert.Null(rgb.Alternates);
            using var rgbSpace = rgb.ColorSpace;
            Assert.Equal("DeviceRGB", rgbSpace.Name);
            Assert.Equal(3, rgbSpace.ComponentsPerPixel);
            // DeviceRGB has three colorants, so index 3 falls past the end and yields null rather
            // than a name.
            Assert.Equal(new[] { "Red", "Green", "Blue", null }, new[] { 0, 1, 2, 3 }.Select(i => rgbSpace.GetColorantName((short)i)));

            using var indexed = content.GetNextImage();
            Assert.Equal(6, indexed.ObjNumber);
            Assert.Equal(PDFCompression.Raw, indexed.Compression);
            Assert.True(indexed.IsColor);
            using var palette = indexed.ColorSpace;
            Assert.True(palette.IsIndexed);
            Assert.Equal(1, palette.HighIndex);
            // HighIndex 1 means two palette entries, each of three DeviceRGB bytes, so the lookup
            // holds (1 + 1) × 3 = 6 bytes.
            Assert.Equal(new byte[] { 255, 0, 0, 0, 0, 255 }, palette.Lookup);
            Assert.Equal("DeviceRGB", palette.BaseColorSpace.Name);
            using var smask = indexed.SMask;
            Assert.Equal(new[] { 2, 1 }, new[] { smask.Width, smask.Height });
            Assert.Equal(new byte[] { 0x80, 0xFF }, smask.Samples);
            var alternates = indexed.Alternates;
            Assert.Equal(1, alternates.Count);
            Assert.True(alternates.GetElement(0).DefaultForPrinting);
            using var alternate = alternates.GetElement(0).Image;
            Assert.Equal(new[] { 4, 2 }, new[] { alternate.Width, alternate.Height });
            Assert.Equal("Separation", alternate.ColorSpace.Name);
            Assert.Equal("Spot", alternate.ColorSpace.GetColorantName(0));
            // Index 1 lies past Count 1, so GetElement returns null instead of throwing.
            Assert.Null(alternates.GetElement(1));

            using var gray = content.GetNextImage();
            // Eight pixels at 1 bit each pack into the single byte 0xA5, and a 1-bit gray image
            // counts as bitonal as well as monochrome.
            Assert.Equal(new[] { 8, 1, 1 }, new[] { gray.Width, gray.Height, gray.BitsPerComponent });
            Assert.True(gray.IsBitonal);
            Assert.True(gray.IsMonochrome);
            Assert.False(gray.IsColor);
            Assert.Equal(new byte[] { 0xA5 }, gray.Samples);

            // Null here shows that the mask and alternate images (objects 8 and 9), which the
            // content never draws, are not returned as page images.
            Assert.Null(content.GetNextImage());
        }
    }
}
