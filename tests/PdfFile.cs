using System.IO;
using System.IO.Compression;
using System.Text;

namespace Talvodor.PdfExtract.Tests
{
    /// <summary>
    /// Writes a test PDF: object n is the n-th string given, object 1 the catalog, then the xref
    /// table and the trailer. Strings are Latin-1, so a stream's bytes pass through unchanged.
    /// </summary>
    static class PdfFile
    {
        static readonly Encoding Latin1 = Encoding.Latin1;

        public static string Write(params string[] objects)
        {
            var pdf = new StringBuilder("%PDF-1.7\n");
            var offsets = new int[objects.Length];
            for (int i = 0; i < objects.Length; i++)
            {
                offsets[i] = pdf.Length;
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                pdf.Append($"{offset:D10} 00000 n \n");
            }
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
            File.WriteAllBytes(path, Latin1.GetBytes(pdf.ToString()));
            return path;
        }

        /// <summary>The written PDF, opened.</summary>
        public static Document Open(params string[] objects)
        {
            var doc = new Document();
            Xunit.Assert.True(doc.Open(Write(objects), ""));
            return doc;
        }

        /// <summary>A stream object with the given dictionary entries; Flate compresses the data.</summary>
        public static string Stream(string entries, byte[] data, bool flate = false)
        {
            if (flate)
            {
                var packed = new MemoryStream();
                using (var z = new ZLibStream(packed, CompressionLevel.Optimal))
                {
                    z.Write(data, 0, data.Length);
                }
                data = packed.ToArray();
                entries += " /Filter /FlateDecode";
            }
            return $"<< {entries} /Length {data.Length} >>\nstream\n{Latin1.GetString(data)}\nendstream";
        }

        public static string Stream(string entries, string data) => Stream(entries, Latin1.GetBytes(data));
    }
}
