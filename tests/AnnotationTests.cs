/*
 * Builds a two-page document whose first page carries five annotations and walks them in /Annots
 * order with GetFirstAnnotation and GetNextAnnotation, checking the fields of each. The five are a
 * URI link, a link with an explicit destination, a link with a named destination, a highlight and
 * a polygon. The second page has no /Annots, so asking it for its first annotation gives null.
 */
using Xunit;

namespace Talvodor.PdfExtract.Tests
{
    public class AnnotationTests
    {
        static Document Open()
        {
            // The references assume each argument becomes the object numbered by its position:
            // catalog 1, page tree 2, pages 3 and 4, and annotations 5 to 9 in the order the first
            // page lists them.
            return PdfFile.Open(
                "<< /Type /Catalog /Pages 2 0 R /Dests << /second [4 0 R /Fit] >> >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 /MediaBox [0 0 600 800] >>",
                "<< /Type /Page /Parent 2 0 R /Annots [5 0 R 6 0 R 7 0 R 8 0 R 9 0 R] >>",
                "<< /Type /Page /Parent 2 0 R >>",
                "<< /Type /Annot /Subtype /Link /Rect [10 20 110 40] /A << /S /URI /URI (https://example.org/) >> >>",
                "<< /Type /Annot /Subtype /Link /Rect [10 50 110 70] /Dest [4 0 R /XYZ 0 800 0] >>",
                "<< /Type /Annot /Subtype /Link /Rect [10 80 110 100] /A << /S /GoTo /D /second >> >>",
                "<< /Type /Annot /Subtype /Highlight /Rect [100 200 300 220] /QuadPoints [100 220 300 220 100 200 300 200] /C [1 0 0] "
                    + "/M (D:20240315103000+01'00') /T (Reviewer) /Subj (Check) /NM (hl-1) /Contents (Look here) /F 4 >>",
                "<< /Type /Annot /Subtype /Polygon /Rect [0 0 50 50] /Vertices [0 0 50 0 25 50] >>");
        }

        [Fact]
        public void WalksAnnotationsWithLinksAndDestinations()
        {
            using var doc = Open();
            using var page = doc.GetPage(1);

            using var uri = page.GetFirstAnnotation();
            Assert.Equal("Link", uri.Subtype);
            // The rectangle comes back as /Rect gives it, in left, bottom, right, top order.
            Assert.Equal(new[] { 10f, 20f, 110f, 40f }, new[] { uri.Rect.left, uri.Rect.bottom, uri.Rect.right, uri.Rect.top });
            Assert.Equal("https://example.org/", uri.URI);
            Assert.Null(uri.Destination);
            Assert.False(uri.IsMarkup());
            // The URI link has no /C entry, so Color reports -1 rather than black.
            Assert.Equal(-1, uri.Color);

            using var explicitDest = page.GetNextAnnotation();
            Assert.Null(explicitDest.URI);
            // The explicit /Dest names object 4, the second page, so PageNo is 2 and not an object
            // number.
            Assert.Equal(2, explicitDest.Destination.PageNo);
            using var named = page.GetNextAnnotation();
            // The named destination goes through the GoTo action's /D entry to /second in the
            // catalog's /Dests, which also points at object 4, giving page 2.
            Assert.Equal(2, named.Destination.PageNo);

            using var highlight = page.GetNextAnnotation();
            Assert.Equal("Highlight", highlight.Subtype);
            Assert.True(highlight.IsMarkup());
            // The colour /C [1 0 0] is full red and packs into 0xFF0000.
            Assert.Equal(0xFF0000, highlight.Color);
            var date = highlight.Date;
            // The /M offset +01'00' comes back as 60 minutes in tzOffset.
            Assert.Equal(new[] { 2024, 3, 15, 10, 30, 0, 60 }, new[] { date.year, date.month, date.day, date.hour, date.minute, date.second, date.tzOffset });
            Assert.Equal(4, highlight.Flags);
            Assert.Equal("Reviewer", highlight.TextLabel);
            Assert.Equal("Check", highlight.Subj);
            Assert.Equal("hl-1", highlight.Name);
            Assert.Equal("Look here", highlight.Contents);
            // QuadPoints holds the four x,y corner pairs of the one highlighted quad, so 8
            // numbers.
            Assert.Equal(8, highlight.QuadPoints.Length);

            using var polygon = page.GetNextAnnotation();
            Assert.Equal(new[] { 0f, 0, 50, 0, 25, 50 }, polygon.Vertices);
            // The polygon has /Vertices but no /QuadPoints, so QuadPoints is null, and after this
            // last entry the walk ends with null.
            Assert.Null(polygon.QuadPoints);
            Assert.Null(page.GetNextAnnotation());

            using var second = doc.GetPage(2);
            Assert.Null(second.GetFirstAnnotation());
        }
    }
}
