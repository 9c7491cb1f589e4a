/*
 * Builds a three-page document and checks image handling and colour detection. Page 1 paints four
 * images: indexed, CMYK, RGB, and a gray strip 144 pixels wide. Page 2 fills red text, and page 3
 * uses only gray fill and stroke colours. Page 1 also defines a Separation and a DeviceN colour
 * space. The tests cover conversion to RGB, rotation of samples, resolution from placement, PNG
 * and JPEG storage, JPEG decoding and page-level colour and colorants.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using Talvodor.Pdf;
using Xunit;

namespace Talvodor.PdfExtract.Tests
{
    public class ImageConversionTests
    {
        /// <summary>
        /// Every image made here has 8 bits per component; the caller adds size, colour space and
        /// any filter.
        /// </summary>
        static string Image(string entries, byte[] samples) => PdfFile.Stream("/Type /XObject /Subtype /Image /BitsPerComponent 8 " + entries, samples);

        /// <summary>A 16x16 baseline JPEG of the one colour (200, 100, 50).</summary>
        static readonly byte[] Jpeg = Convert.FromBase64String(
            "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAMCAgMCAgMDAwMEAwMEBQgFBQQEBQoHBwYIDAoMDAsKCwsNDhIQDQ4RDgsLEBYQERMUFRUVDA8XGBYUGBIUFRT/2wBDAQMEBAUEBQkFBQkUDQsNFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBT/wAARCAAQABADASIAAhEBAxEB/8QAFQABAQAAAAAAAAAAAAAAAAAAAAT/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/8QAFQEBAQAAAAAAAAAAAAAAAAAABwj/xAAUEQEAAAAAAAAAAAAAAAAAAAAA/9oADAMBAAIRAxEAPwCQAHqQf//Z");

        static Document Open()
        {
            // Object 13 is the Helvetica font, and object 14 is the type 2 function that both the
            // Separation and the DeviceN space use as tint transform. Page 1 paints I, K and R
            // unscaled, then G under a cm that stretches it 72 units wide.
            return PdfFile.Open(
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R 9 0 R 11 0 R] /Count 3 /MediaBox [0 0 600 800] /Resources << /Font << /F1 13 0 R >> >> >>",
                "<< /Type /Page /Parent 2 0 R /Contents 4 0 R /Resources << /XObject << /I 5 0 R /K 6 0 R /R 7 0 R /G 8 0 R >> "
                    + "/ColorSpace << /S [/Separation /Gold /DeviceCMYK 14 0 R] /N [/DeviceN [/Silver /Copper] /DeviceCMYK 14 0 R] >> >> >>",
                PdfFile.Stream("", "/I Do /K Do /R Do q 72 0 0 1 0 0 cm /G Do Q"),
                Image("/Width 2 /Height 1 /ColorSpace [/Indexed /DeviceRGB 1 <FF00000000FF>]", new byte[] { 1, 0 }),
                Image("/Width 1 /Height 1 /ColorSpace /DeviceCMYK", new byte[] { 0, 255, 255, 0 }),
                Image("/Width 2 /Height 1 /ColorSpace /DeviceRGB", new byte[] { 1, 2, 3, 4, 5, 6 }),
                Image("/Width 144 /Height 1 /ColorSpace /DeviceGray", new byte[144]),
                "<< /Type /Page /Parent 2 0 R /Contents 10 0 R >>",
                PdfFile.Stream("", "1 0 0 rg BT /F1 12 Tf 10 10 Td (Red) Tj ET"),
                "<< /Type /Page /Parent 2 0 R /Contents 12 0 R >>",
                PdfFile.Stream("", "0.5 g BT /F1 12 Tf 10 10 Td (Gray) Tj ET 0.2 G 0 0 50 50 re S"),
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /FunctionType 2 /Domain [0 1] /C0 [0 0 0 0] /C1 [0 0 1 0] /N 1 >>");
        }

        /// <summary>
        /// Each call opens page 1 and its content again and returns its four images in paint order:
        /// I, K, R, G.
        /// </summary>
        static Image[] Images(Document doc)
        {
            using var page = doc.GetPage(1);
            using var content = page.Content;
            return new[] { content.GetNextImage(), content.GetNextImage(), content.GetNextImage(), content.GetNextImage() };
        }

        [Fact]
        public void ConvertsToRgbAndTurnsSamples()
        {
            using var doc = Open();
            var (indexed, cmyk, rgb) = (Images(doc)[0], Images(doc)[1], Images(doc)[2]);
            Assert.True(indexed.ConvertToRGB());
            // The palette has entry 0 = FF0000 (red) and entry 1 = 0000FF (blue), so samples 1, 0
            // expand to blue then red. That gives 0,0,255,255,0,0, now in DeviceRGB at 8 bits.
            Assert.Equal(new byte[] { 0, 0, 255, 255, 0, 0 }, indexed.Samples);
            Assert.Equal("DeviceRGB", indexed.ColorSpace.Name);
            Assert.Equal(8, indexed.BitsPerComponent);
            Assert.True(cmyk.ConvertToRGB());
            // The CMYK sample 0,255,255,0 is full magenta and yellow with no black, which converts
            // to pure red, 255,0,0.
            Assert.Equal(new byte[] { 255, 0, 0 }, cmyk.Samples);

            // Turning the 2x1 image by 90 degrees makes it 1x2. The two pixels stay in the same
            // order, so the samples are unchanged. A further 180-degree turn of that 1x2 image
            // swaps the pixels.
            Assert.True(rgb.ChangeOrientation(PDFOrientation.Rotate90));
            Assert.Equal(new[] { 1, 2 }, new[] { rgb.Width, rgb.Height });
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, rgb.Samples);
            Assert.True(rgb.ChangeOrientation(PDFOrientation.Rotate180));
            Assert.Equal(new byte[] { 4, 5, 6, 1, 2, 3 }, rgb.Samples);
        }

        [Fact]
        public void ResolutionFollowsPlacementAndMatrix()
        {
            using var doc = Open();
            var wide = Images(doc)[3];
            // The strip is 144 pixels placed 72 units wide, one inch at 72 units per inch, so it
            // has 144 pixels per inch. An extra matrix scaling by 2 doubles the placed size and
            // halves this to 72.
            Assert.Equal(144, wide.GetResolution(new PDFTransformMatrix { a = 1, d = 1 }), 2);
            Assert.Equal(72, wide.GetResolution(new PDFTransformMatrix { a = 2, d = 2 }), 2);
        }

        [Fact]
        public void StoresPngAndRefusesOtherForms()
        {
            using var doc = Open();
            var rgb = Images(doc)[2];
            string png = Path.GetTempFileName() + ".png";
            // GetImage is null until something has been stored in memory.
            Assert.Null(rgb.GetImage());
            Assert.True(rgb.Store(png, PDFCompression.Flate));
            byte[] written = File.ReadAllBytes(png);
            // A PNG file starts with the 8-byte signature. The IHDR chunk type is at offset 12,
            // followed by the big-endian width at 16 (2) and height at 20 (1).
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10 }, written.Take(8));
            Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(written, 12, 4));
            Assert.Equal(2, BinaryPrimitives.ReadInt32BigEndian(written.AsSpan(16)));
            Assert.Equal(1, BinaryPrimitives.ReadInt32BigEndian(written.AsSpan(20)));
            Assert.True(rgb.StoreInMemory(".png", PDFCompression.Flate));
            // StoreInMemory with .png produces the same bytes that Store wrote to the file.
            Assert.Equal(written, rgb.GetImage());

            // Storing this raw RGB image with DCT to a .jpg file returns false, and so does an
            // unknown extension.
            Assert.False(rgb.Store(Path.GetTempFileName() + ".jpg", PDFCompression.DCT));
            Assert.False(rgb.Store(Path.GetTempFileName() + ".xyz", PDFCompression.Flate));
        }

        [Fact]
        public void DecodesJpegImages()
        {
            // The single JPEG image is placed 144 units square on a 200x200 page.
            using var doc = PdfFile.Open(
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Resources << /XObject << /Im1 5 0 R >> >> /Contents 4 0 R >>",
                PdfFile.Stream("", "q 144 0 0 144 20 20 cm /Im1 Do Q"),
                Image("/Width 16 /Height 16 /ColorSpace /DeviceRGB /Filter /DCTDecode", Jpeg));
            using var page = doc.GetPage(1);
            using var content = page.Content;
            using var image = content.GetNextImage();
            Assert.Equal(PDFCompression.DCT, image.Compression);
            Assert.Equal(16 * 16 * 3, image.Samples.Length);
            // JPEG is lossy, so each decoded sample may differ from 200, 100 or 50 by up to 3.
            Assert.All(image.Samples.Select((b, i) => Math.Abs(b - new[] { 200, 100, 50 }[i % 3])), d => Assert.InRange(d, 0, 3));
            string jpg = Path.GetTempFileName() + ".jpg";
            Assert.True(image.Store(jpg, PDFCompression.DCT));
            // Storing a DCT image as .jpg writes the original JPEG bytes back unchanged.
            Assert.Equal(Jpeg, File.ReadAllBytes(jpg));
            // Once converted to RGB, the decoded JPEG can also be stored as PNG.
            Assert.True(image.ConvertToRGB());
            Assert.True(image.StoreInMemory(".png", PDFCompression.Flate));
        }

        [Fact]
        public void TellsPageColorAndColorants()
        {
            using var doc = Open();
            using var images = doc.GetPage(1);
            using var red = doc.GetPage(2);
            using var gray = doc.GetPage(3);
            // Page 1 paints colour images and page 2 fills with 1 0 0 rg. Page 3 sets only 0.5 g
            // and 0.2 G, which are gray, so it is the only page without colour.
            Assert.True(images.HasColor);
            Assert.True(red.HasColor);
            Assert.False(gray.HasColor);
            // The colorant names come from the Separation space and then the DeviceN space, joined
            // with ", ". Page 2 defines no such spaces, so it gives null.
            Assert.Equal("Gold, Silver, Copper", images.DeviceColorant);
            Assert.Null(red.DeviceColorant);
        }
    }
}
