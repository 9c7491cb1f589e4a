/*
 * Checks that text runs and images painted inside a form XObject are reported in paint order among
 * the page's own ones. Their positions are checked in page space.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace Talvodor.PdfExtract.Tests
{
    public class FormTests
    {
        /// <summary>
        /// This is a 1x1, 8-bit gray image whose single sample value shows which image came back.
        /// </summary>
        static string Gray(byte sample) => PdfFile.Stream("/Type /XObject /Subtype /Image /Width 1 /Height 1 /BitsPerComponent 8 /ColorSpace /DeviceGray", new[] { sample });

        [Fact]
        public void ReadsTextAndImagesPaintedThroughForms()
        {
            using var doc = PdfFile.Open(
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 400] /Resources << /Font << /F1 5 0 R >> /XObject << /Fm1 6 0 R /Im2 8 0 R >> >> /Contents 4 0 R >>",
                PdfFile.Stream("", "BT /F1 12 Tf 10 380 Td (Before form) Tj ET q 1 0 0 1 100 100 cm /Fm1 Do Q "
                    + "BT /F1 12 Tf 10 20 Td (After form) Tj ET q 10 0 0 10 300 300 cm /Im2 Do Q"),
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                PdfFile.Stream("/Type /XObject /Subtype /Form /BBox [0 0 300 300] /Resources << /Font << /F1 5 0 R >> /XObject << /Im1 7 0 R >> >>",
                    "BT /F1 10 Tf 5 150 Td (Inside form) Tj ET q 10 0 0 10 0 0 cm /Im1 Do Q"),
                Gray(0x11),
                Gray(0x22));
            using var page = doc.GetPage(1);
            using var content = page.Content;

            // The run "Inside form" sits at Td 5 150 inside Fm1, which is drawn under a cm that
            // translates by 100 100, so it lands at 105, 250. The page's own runs keep their Td
            // positions.
            foreach (var (text, x, y, size) in new[] { ("Before form", 10, 380, 12), ("Inside form", 105, 250, 10), ("After form", 10, 20, 12) })
            {
                using var run = content.GetNextText();
                Assert.Equal(text, run.UnicodeString);
                Assert.Equal(Encoding.ASCII.GetBytes(text), run.RawString);
                // The last argument compares to 2 decimal places, which allows rounding in the
                // computed positions.
                Assert.Equal(x, run.Position[0].x, 2);
                Assert.Equal(y, run.Position[0].y, 2);
                Assert.Equal(size, run.FontSize);
            }
            // There are exactly three text-showing operators in total, so the fourth request gives
            // null.
            Assert.Null(content.GetNextText());

            // Im1, object 7, is painted inside Fm1, which runs before the page's own Im2, object
            // 8, so the image from the form comes first.
            using var inForm = content.GetNextImage();
            using var onPage = content.GetNextImage();
            Assert.Equal((7, 0x11), (inForm.ObjNumber, inForm.Samples.Single()));
            Assert.Equal((8, 0x22), (onPage.ObjNumber, onPage.Samples.Single()));
            Assert.Null(content.GetNextImage());
        }
    }
}
