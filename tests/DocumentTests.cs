/*
 * Writes a two-page PDF to a file and checks how page boxes and rotation are inherited from the
 * page tree or fall back to other boxes. It also checks that opening fails for a missing file or a
 * non-PDF file, and that page numbers outside 1 to PageCount give null.
 */
using System.IO;
using Talvodor.Pdf;
using Xunit;

namespace Talvodor.PdfExtract.Tests
{
    public class DocumentTests
    {
        /// <summary>
        /// Page 1 has no boxes and no /Rotate, so it inherits the MediaBox and Rotate 90 from the
        /// /Pages node. Page 2 sets its own CropBox, TrimBox and Rotate 0.
        /// </summary>
        static string TwoPages() => PdfFile.Write(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 /MediaBox [0 0 600 800] /Rotate 90 >>",
            "<< /Type /Page /Parent 2 0 R >>",
            "<< /Type /Page /Parent 2 0 R /CropBox [10 20 300 400] /TrimBox [20 30 200 300] /Rotate 0 >>");

        static void AssertBox(PDFRect box, float left, float bottom, float right, float top)
        {
            Assert.Equal(new[] { left, bottom, right, top }, new[] { box.left, box.bottom, box.right, box.top });
        }

        [Fact]
        public void OpensPagesWithTheirBoxes()
        {
            using var doc = new Document();
            Assert.True(doc.Open(TwoPages(), ""));
            Assert.Equal(2, doc.PageCount);

            using var first = doc.GetPage(1);
            AssertBox(first.MediaBox, 0, 0, 600, 800);
            // Without a CropBox, the crop, bleed and art boxes all equal the media box, 0 0 600
            // 800.
            AssertBox(first.CropBox, 0, 0, 600, 800);
            AssertBox(first.BleedBox, 0, 0, 600, 800);
            AssertBox(first.ArtBox, 0, 0, 600, 800);
            Assert.Equal(90, first.Rotate);
            using var owner = first.Document;
            Assert.Equal(2, owner.PageCount);

            using var second = doc.GetPage(2);
            AssertBox(second.MediaBox, 0, 0, 600, 800);
            AssertBox(second.CropBox, 10, 20, 300, 400);
            // On page 2 the bleed box falls back to the crop box, 10 20 300 400, and not to the
            // media box.
            AssertBox(second.BleedBox, 10, 20, 300, 400);
            AssertBox(second.TrimBox, 20, 30, 200, 300);
            Assert.Equal(0, second.Rotate);
        }

        [Fact]
        public void RejectsWhatItCannotOpenOrFind()
        {
            using var doc = new Document();
            // Both a missing file and a text file make Open return false. The same Document then
            // still opens a valid file.
            Assert.False(doc.Open(Path.Combine(Path.GetTempPath(), "no-such-file.pdf"), ""));
            string notPdf = Path.GetTempFileName();
            File.WriteAllText(notPdf, "plain text, not a PDF");
            Assert.False(doc.Open(notPdf, ""));

            Assert.True(doc.Open(TwoPages(), ""));
            // Pages are numbered from 1, so 0 and PageCount + 1, which is 3 here, both give null.
            Assert.Null(doc.GetPage(0));
            Assert.Null(doc.GetPage(doc.PageCount + 1));
        }
    }
}
