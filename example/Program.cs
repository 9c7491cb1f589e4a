/*
 * Opens the one PDF named on the command line with an empty password and prints its page count,
 * then each page's media box and rotation, each text run's position, size and string, and each
 * annotation's subtype, disposing every wrapper after use. Exit codes are 2 for wrong usage, 1 for
 * a file that does not open and 0 otherwise.
 */
using System;
using Talvodor.PdfExtract;

// Prints the pages of the PDF named on the command line.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- FILE.pdf");
    return 2;
}
using var doc = new Document();
if (!doc.Open(args[0], ""))
{
    Console.Error.WriteLine($"cannot open {args[0]} as a PDF");
    return 1;
}
Console.WriteLine($"{doc.PageCount} pages");
for (int no = 1; no <= doc.PageCount; no++)
{
    using var page = doc.GetPage(no);
    var box = page.MediaBox;
    Console.WriteLine($"page {no}: media box [{box.left} {box.bottom} {box.right} {box.top}], rotate {page.Rotate}");
    using var content = page.Content;
    // When content is null, the ?. gives null and the loop body never runs; the
    // content.GetNextText() call is reached only after a text was returned, so content is not null
    // there.
    for (var text = content?.GetNextText(); text != null; text = content.GetNextText())
    {
        using (text)
        {
            var at = text.Position[0];
            Console.WriteLine($"  text at ({at.x:0.##}, {at.y:0.##}), {text.FontSize} pt: {text.UnicodeString}");
        }
    }
    for (var annotation = page.GetFirstAnnotation(); annotation != null; annotation = page.GetNextAnnotation())
    {
        using (annotation)
        {
            Console.WriteLine($"  annotation {annotation.Subtype}");
        }
    }
}
return 0;
