/*
 * Reads the document-part tree from the catalog's /DPartRoot: its record level, its node names,
 * and a root node whose two children carry page ranges. It then reads the second child's DPM
 * dictionary through generic PDF objects. These checks cover typed entries, arrays, indirect
 * references, streams and key iteration. A document without /DPartRoot gives a null root.
 */
using System.IO;
using System.Linq;
using System.Text;
using Talvodor.Pdf;
using Xunit;

namespace Talvodor.PdfExtract.Tests
{
    public class DPartTests
    {
        /// <summary>
        /// Payload is the content of stream object 10, compared both with StreamMem and with the
        /// file that GetStream writes.
        /// </summary>
        static readonly byte[] Payload = Encoding.ASCII.GetBytes("record data");

        static Document Open()
        {
            // Arguments become objects 1 to 10 in order. Object 6 is the root node, whose /DParts
            // holds one array with the children 7 and 8. Objects 3, 4 and 5 are pages 1, 2 and 3.
            return PdfFile.Open(
                "<< /Type /Catalog /Pages 2 0 R /DPartRoot << /Type /DPartRoot /RecordLevel 1 /NodeNameList [/Root /Record] /DPartRootNode 6 0 R >> >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R 5 0 R] /Count 3 /MediaBox [0 0 600 800] >>",
                "<< /Type /Page /Parent 2 0 R >>",
                "<< /Type /Page /Parent 2 0 R >>",
                "<< /Type /Page /Parent 2 0 R >>",
                "<< /Type /DPart /DParts [[7 0 R 8 0 R]] >>",
                "<< /Type /DPart /Parent 6 0 R /Start 3 0 R /End 4 0 R >>",
                "<< /Type /DPart /Parent 6 0 R /Start 5 0 R /DPM << /Copies 2 /Scale 1.5 /Duplex true /Media /A4 /Id (rec-7) "
                    + "/Label <FEFF00DC0062> /Sizes [1 2 3] /Owner 9 0 R /Data 10 0 R >> >>",
                "<< /Name (Ann) >>",
                PdfFile.Stream("", Payload, true));
        }

        [Fact]
        public void ReadsDPartTreeAndPageRanges()
        {
            using var doc = Open();
            var root = doc.DPartRoot;
            Assert.Equal(1, root.RecordLevel);
            Assert.Equal(2, root.NodeNameCount);
            Assert.Equal(new[] { "Root", "Record" }, new[] { root.GetNodeName(0), root.GetNodeName(1) });
            var node = root.RootNode;
            // The root node has no /Start, so its range is PDFPageRange.None instead of a page
            // span.
            Assert.Equal(PDFPageRange.None, node.PageRange);
            Assert.Equal(2, node.ChildrenCount);
            var (a, b) = (node.GetChild(0).PageRange, node.GetChild(1).PageRange);
            // Child 7 runs from object 3 to object 4, so from page 1 to page 2. Child 8 has only
            // /Start 5, so its first and last page are both 3.
            Assert.Equal(new[] { 1, 2, 3, 3 }, new[] { a.first, a.last, b.first, b.last });
        }

        [Fact]
        public void ReadsObjectsBehindTheDpm()
        {
            using var doc = Open();
            using var dpm = doc.DPartRoot.RootNode.GetChild(1).DPM;
            Assert.Equal(PDFObjectType.Dictionary, dpm.Type);
            Assert.Equal(2, dpm.GetEntry("Copies").IntegerValue);
            Assert.Equal(PDFObjectType.Real, dpm.GetEntry("Scale").Type);
            // The entry /Scale 1.5 is reported as Real. A whole number such as /Copies 2 is read
            // through IntegerValue.
            Assert.Equal(1.5f, dpm.GetEntry("Scale").RealValue);
            Assert.True(dpm.GetEntry("Duplex").BooleanValue);
            Assert.Equal("A4", dpm.GetEntry("Media").Name);
            Assert.Equal(Encoding.ASCII.GetBytes("rec-7"), dpm.GetEntry("Id").StringValue);
            Assert.Equal("\u00DCb", dpm.GetEntry("Label").TextStringValue);
            using var sizes = dpm.GetEntry("Sizes");
            Assert.Equal(3, sizes.Size);
            Assert.Equal(3, sizes.GetElement(2).IntegerValue);
            // The array has three elements at indexes 0 to 2, so index 3 is past the end and gives
            // null.
            Assert.Null(sizes.GetElement(3));
            using var owner = dpm.GetEntry("Owner");
            Assert.Equal(9, owner.ObjNumber);
            // Owner is reached through the reference 9 0 R and keeps object number 9. The DPM is a
            // direct dictionary inside object 8 and has number 0.
            Assert.Equal(0, dpm.ObjNumber);
            Assert.Equal("Ann", owner.GetEntry("Name").TextStringValue);
            using var data = dpm.GetEntry("Data");
            Assert.Equal(PDFObjectType.Stream, data.Type);
            Assert.Equal(Payload, data.StreamMem);
            string file = Path.GetTempFileName();
            Assert.True(data.GetStream(file));
            Assert.Equal(Payload, File.ReadAllBytes(file));
            Assert.Null(dpm.GetEntry("Missing"));

            var keys = new System.Collections.Generic.List<string>();
            // Begin, End and GetNext form a position iterator over the dictionary's entries. The
            // test does not assert their order, so it sorts the keys ordinally before comparing.
            for (int i = dpm.Begin; i != dpm.End; i = dpm.GetNext(i))
            {
                keys.Add(dpm.GetKey(i));
                Assert.NotNull(dpm.GetValue(i));
            }
            Assert.Equal(new[] { "Copies", "Data", "Duplex", "Id", "Label", "Media", "Owner", "Scale", "Sizes" }, keys.OrderBy(k => k, System.StringComparer.Ordinal));

            using var fresh = new PDFObject();
            // A PDFObject built with no source reports type Null.
            Assert.Equal(PDFObjectType.Null, fresh.Type);
        }

        [Fact]
        public void DocumentWithoutDPartsHasNoRoot()
        {
            // A minimal document with an empty page tree and no /DPartRoot in its catalog.
            using var doc = PdfFile.Open("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [] /Count 0 >>");
            Assert.Null(doc.DPartRoot);
        }
    }
}
