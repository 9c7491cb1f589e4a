/*
 * Checks text-run extraction from page content: string, font size, per-glyph positions, width,
 * rotation, bounding box and quad points. GetNextText yields one run per shown string in content
 * order and returns null when none remain. Further cases cover a page with /Rotate and offset
 * boxes, a run longer than a short can count, and a page with no content.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace Talvodor.PdfExtract.Tests
{
    public class TextTests
    {
        static Document Open()
        {
            // Three text objects: one placed by Td, one by a rotating Tm matrix, and one shown by
            // TJ with a kerning number between its two strings.
            string content = "BT /F1 12 Tf 100 700 Td (Hello) Tj ET "
                + "BT /F1 20 Tf 0 1 -1 0 300 100 Tm (Up) Tj ET "
                + "BT /F1 10 Tf 50 50 Td [(A) -500 (B)] TJ ET";
            // The second page has no resources or contents, for the empty-page test.
            return PdfFile.Open(
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R 6 0 R] /Count 2 /MediaBox [0 0 612 792] >>",
                "<< /Type /Page /Parent 2 0 R /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                PdfFile.Stream("", content),
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Type /Page /Parent 2 0 R >>");
        }

        [Fact]
        public void ReadsRunsInContentOrderWithTheirGeometry()
        {
            using var doc = Open();
            using var page = doc.GetPage(1);
            using var content = page.Content;

            using var hello = content.GetNextText();
            Assert.Equal("Hello", hello.UnicodeString);
            Assert.Equal(5, hello.StringLength);
            Assert.Equal(12, hello.FontSize);
            var pos = hello.Position;
            // Position holds one point more than there are characters, the start of each glyph
            // plus the end point, so Width equals the last x minus the first.
            Assert.Equal(6, pos.Length);
            Assert.Equal(100, pos[0].x, 2);
            Assert.Equal(700, pos[0].y, 2);
            Assert.Equal(pos[5].x - pos[0].x, hello.Width, 2);
            Assert.True(pos[1].x > pos[0].x);
            Assert.Equal(0, hello.Rotation, 3);
            var box = hello.BoundingBox;
            Assert.All(pos, p => Assert.InRange(p.x, box.left - 0.01f, box.right + 0.01f));
            // The box reaches above the 700 baseline and starts at or below it.
            Assert.True(box.top > 700 && box.bottom <= 700);
            var quad = hello.QuadPoints;
            Assert.Equal(box.left, quad[0].x, 1);
            Assert.Equal(box.right, quad[2].x, 1);
            Assert.Equal(Encoding.ASCII.GetBytes("Hello"), hello.RawString);

            using var up = content.GetNextText();
            Assert.Equal("Up", up.UnicodeString);
            Assert.Equal(20, up.FontSize);
            // The matrix 0 1 -1 0 turns text a quarter turn, giving π/2, so later glyphs lie
            // higher in y, not further right in x.
            Assert.Equal(Math.PI / 2, up.Rotation, 3);
            Assert.Equal(300, up.Position[0].x, 2);
            Assert.True(up.Position[2].y > up.Position[0].y);

            using var kerned = content.GetNextText();
            Assert.Equal("AB", kerned.UnicodeString);
            Assert.Equal(Encoding.ASCII.GetBytes("AB"), kerned.RawString);
            // The -500 moves B five points (half of 10 pt) to the right of where it would stand.
            var k = kerned.Position;
            Assert.Equal(3, k.Length);
            // The gap from A to B must exceed A's advance plus nearly the five-point shift, which
            // holds only if the negative TJ number moves B right.
            Assert.True(k[1].x - k[0].x > 6.67f + 4.9f);

            Assert.Null(content.GetNextText());
        }

        [Fact]
        public void TurnsPositionsOfRotatedPageBack()
        {
            using var doc = PdfFile.Open(
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [10 20 610 820] /CropBox [30 40 500 700] /Rotate 90 /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                PdfFile.Stream("", "BT /F1 12 Tf 100 200 Td (Hi) Tj ET"),
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            using var page = doc.GetPage(1);
            using var text = page.Content.GetNextText();
            // Despite /Rotate 90 and boxes that do not start at the origin, the first position
            // stays at the Td point 100, 200 with rotation 0.
            Assert.Equal(100, text.Position[0].x, 2);
            Assert.Equal(200, text.Position[0].y, 2);
            Assert.Equal(0, text.Rotation, 3);
        }

        [Fact]
        public void GivesEveryPositionOfARunOver32767Characters()
        {
            using var doc = PdfFile.Open(
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 /MediaBox [0 0 612 792] >>",
                "<< /Type /Page /Parent 2 0 R /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                PdfFile.Stream("", "BT /F1 1 Tf 10 700 Td (" + new string('a', 33000) + ") Tj ET"),
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            using var page = doc.GetPage(1);
            using var text = page.Content.GetNextText();
            var pos = text.Position;
            // 33000 characters give 33001 positions, more than the 32767 a short can count.
            Assert.Equal(33001, pos.Length);
            Assert.Equal(pos[33000].x - pos[0].x, text.Width, 1);
        }

        [Fact]
        public void PageWithoutTextEndsAtOnce()
        {
            using var doc = Open();
            using var page = doc.GetPage(2);
            using var content = page.Content;
            // The null-conditional lets the check pass whether Content is null or merely yields no
            // text.
            Assert.Null(content?.GetNextText());
        }
    }
}
