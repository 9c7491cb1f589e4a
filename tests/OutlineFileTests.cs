/*
 * Checks the document outline, embedded files and file-attachment annotations against a file with
 * a two-level outline and two embedded files in a name tree. Outline items come from
 * GetFirstOutlineItem and then repeated GetNextOutlineItem calls on the document, which holds the
 * walk position. Embedded files use the same first/next pattern. An annotation hands back the file
 * its /FS entry refers to, and that file can be stored to disk or to memory.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Talvodor.PdfExtract.Tests
{
    public class OutlineFileTests
    {
        /// <summary>
        /// Report is written Flate-compressed and Notes raw, so equal bytes after reading show that
        /// both paths decode.
        /// </summary>
        static readonly byte[] Report = Encoding.ASCII.GetBytes("report body"), Notes = Encoding.ASCII.GetBytes("notes");

        static Document Open()
        {
            // Object 5 is the outline root, 6 is Intro with child 7, and 8 is End. Objects 9/10
            // and 11/12 are the files listed as (a) and (b), and /Collection /D (b) marks the
            // second file as the initial document.
            return PdfFile.Open(
                "<< /Type /Catalog /Pages 2 0 R /Outlines 5 0 R /Names << /EmbeddedFiles << /Names [(a) 9 0 R (b) 11 0 R] >> >> /Collection << /D (b) >> >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 /MediaBox [0 0 600 800] >>",
                "<< /Type /Page /Parent 2 0 R /Annots [<< /Subtype /FileAttachment /Rect [0 0 9 9] /FS 11 0 R >> << /Subtype /Link /Rect [0 0 9 9] >>] >>",
                "<< /Type /Page /Parent 2 0 R >>",
                "<< /Type /Outlines /First 6 0 R /Last 8 0 R /Count 2 >>",
                "<< /Title (Intro) /Parent 5 0 R /Next 8 0 R /First 7 0 R /Last 7 0 R /Count 1 /Dest [3 0 R /Fit] >>",
                "<< /Title <FEFF00C400620073> /Parent 6 0 R /Dest [4 0 R /Fit] >>",
                "<< /Title (End) /Parent 5 0 R /Prev 6 0 R /Count -2 /A << /S /GoTo /D [4 0 R /Fit] >> >>",
                "<< /Type /Filespec /F (report.txt) /UF (report-u.txt) /Desc (The report) /AFRelationship /Data /EF << /F 10 0 R >> >>",
                PdfFile.Stream("/Type /EmbeddedFile /Subtype /text#2Fplain /Params << /CreationDate (D:20230102030405Z) /ModDate (D:20230203000000-05'30') /CheckSum <0102ABCD> >>", Report, true),
                "<< /Type /Filespec /F (notes.txt) /EF << /F 12 0 R >> >>",
                PdfFile.Stream("/Type /EmbeddedFile", Notes));
        }

        [Fact]
        public void WalksOutlineDepthFirst()
        {
            using var doc = Open();
            // The walk goes depth first: Intro, then its child, then Intro's sibling End, then
            // null.
            using var intro = doc.GetFirstOutlineItem();
            using var child = doc.GetNextOutlineItem();
            using var end = doc.GetNextOutlineItem();
            Assert.Null(doc.GetNextOutlineItem());
            Assert.Equal(new[] { "Intro", "\u00C4bs", "End" }, new[] { intro.Title, child.Title, end.Title });
            // The child has no /Count entry, so it reads as 0, and End's negative count is kept as
            // -2 rather than made positive.
            Assert.Equal(new[] { 1, 0, -2 }, new[] { intro.Count, child.Count, end.Count });
            // End has no /Dest, so its page number 2 is taken from the GoTo action's destination.
            Assert.Equal(new[] { 1, 2, 2 }, new[] { intro.Dest.PageNo, child.Dest.PageNo, end.Dest.PageNo });

            using var plain = PdfFile.Open("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [] /Count 0 >>");
            Assert.Null(plain.GetFirstOutlineItem());
        }

        [Fact]
        public void ReadsAndStoresEmbeddedFiles()
        {
            using var doc = Open();
            using var report = doc.GetFirstEmbeddedFile();
            // Both /F and /UF are present, and the /UF name is the one returned.
            Assert.Equal("report-u.txt", report.FileName);
            Assert.Equal("The report", report.Description);
            // The #2F escape in the /Subtype name reads back as a slash.
            Assert.Equal("text/plain", report.MediaType);
            Assert.Equal("Data", report.AssociationRelationship);
            Assert.Equal("D:20230102030405Z", report.CreationDate);
            var created = report.CreationDate2;
            Assert.Equal(new[] { 2023, 1, 2, 3, 4, 5, 0 }, new[] { created.year, created.month, created.day, created.hour, created.minute, created.second, created.tzOffset });
            // The offset is kept in minutes: -05'30' gives -(5 × 60 + 30) = -330, while the Z in
            // the creation date gives 0.
            Assert.Equal(-330, report.ModDate2.tzOffset);
            Assert.Equal(new byte[] { 1, 2, 0xAB, 0xCD }, report.CheckSum);
            Assert.False(report.IsInitialDocument);
            string stored = Path.GetTempFileName();
            Assert.True(report.Store(stored));
            Assert.Equal(Report, File.ReadAllBytes(stored));
            Assert.Equal(Report, report.StoreInMemory());
            // A missing folder makes Store return false rather than throw.
            Assert.False(report.Store(Path.Combine(Path.GetTempPath(), "no-such-folder", "x.txt")));

            using var notes = doc.GetNextEmbeddedFile();
            Assert.Equal("notes.txt", notes.FileName);
            // Only this file is named by the collection's /D entry.
            Assert.True(notes.IsInitialDocument);
            Assert.Null(doc.GetNextEmbeddedFile());
        }

        [Fact]
        public void AttachmentAnnotationHandsOnItsFile()
        {
            using var doc = Open();
            using var page = doc.GetPage(1);
            using var attachment = page.GetFirstAnnotation();
            using var file = attachment.AttachedFile;
            Assert.Equal("notes.txt", file.FileName);
            Assert.Equal(Notes, file.StoreInMemory());
            using var link = page.GetNextAnnotation();
            // A link annotation has no /FS, so AttachedFile is null.
            Assert.Null(link.AttachedFile);
        }
    }
}
