// Part of the stand-in for the native PDFParser engine: annotations and destinations.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using UglyToad.PdfPig.Tokens;

namespace PDFParser;

class AnnotObj : Obj
{
    public Doc doc;
    public DictionaryToken dict;

    public static readonly string[] Markup =
    {
        "Text", "FreeText", "Line", "Square", "Circle", "Polygon", "PolyLine", "Highlight", "Underline",
        "Squiggly", "StrikeOut", "Stamp", "Caret", "Ink", "FileAttachment", "Sound", "Redact",
    };

    public string Subtype => doc.Get<NameToken>(dict, "Subtype")?.Data;

    public IntPtr Text(string key) => Uni(doc.TextString(doc.Get<IToken>(dict, key)));

    /// <summary>/C as 0xRRGGBB: gray repeated, CMYK converted; -1 without a color.</summary>
    public int Color
    {
        get
        {
            var c = Doc.Numbers(doc.Get<ArrayToken>(dict, "C"));
            if (c == null || c.Length == 0 || c.Length == 2) return -1;
            var rgb = c.Length == 1 ? new[] { c[0], c[0], c[0] }
                : c.Length == 3 ? c
                : new[] { (1 - c[0]) * (1 - c[3]), (1 - c[1]) * (1 - c[3]), (1 - c[2]) * (1 - c[3]) };
            return rgb.Take(3).Aggregate(0, (v, x) => v << 8 | (int)Math.Round(Math.Clamp(x, 0, 1) * 255));
        }
    }
}

class DestObj : Obj
{
    public int pageNo;
}

static class AnnotationExports
{
    [UnmanagedCallersOnly(EntryPoint = "ExpaAnnotationDupObject")]
    static IntPtr DupObject(IntPtr h) => Obj.Dup(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaAnnotationFreeObject")]
    static void FreeObject(IntPtr h) => Obj.Free(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaAnnotationGetColor")]
    static int GetColor(IntPtr h) => Obj.From<AnnotObj>(h)?.Color ?? -1;

    [UnmanagedCallersOnly(EntryPoint = "ExpaAnnotationGetContentsW")]
    static IntPtr GetContentsW(IntPtr h) => Obj.From<AnnotObj>(h)?.Text("Contents") ?? IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaAnnotationGetSubjW")]
    static IntPtr GetSubjW(IntPtr h) => Obj.From<AnnotObj>(h)?.Text("Subj") ?? IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaAnnotationGetTextLabelW")]
    static IntPtr GetTextLabelW(IntPtr h) => Obj.From<AnnotObj>(h)?.Text("T") ?? IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaAnnotationGetName")]
    static IntPtr GetName(IntPtr h) => Obj.From<AnnotObj>(h) is { } a ? a.Utf8(a.doc.TextString(a.doc.Get<IToken>(a.dict, "NM"))) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaAnnotationGetSubtype")]
    static IntPtr GetSubtype(IntPtr h) => Obj.From<AnnotObj>(h) is { } a ? a.Utf8(a.Subtype) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaAnnotationGetDate2")]
    static unsafe int GetDate2(IntPtr h, Date* date) => Obj.From<AnnotObj>(h) is { } a ? a.doc.ParseDate(a.doc.Get<IToken>(a.dict, "M"), date) : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaAnnotationGetRect2")]
    static unsafe int GetRect2(IntPtr h, Rect* rect)
    {
        var a = Obj.From<AnnotObj>(h);
        var r = a?.doc.Get<ArrayToken>(a.dict, "Rect");
        if (r == null || rect == null) return 0;
        *rect = Doc.ToRect(r);
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaAnnotationGetFlags")]
    static int GetFlags(IntPtr h) => Obj.From<AnnotObj>(h) is { } a ? (int)(a.doc.Get<NumericToken>(a.dict, "F")?.Int ?? 0) : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaAnnotationIsMarkup")]
    static int IsMarkup(IntPtr h) => AnnotObj.Markup.Contains(Obj.From<AnnotObj>(h)?.Subtype) ? 1 : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaAnnotationGetURIW")]
    static IntPtr GetURIW(IntPtr h)
    {
        var a = Obj.From<AnnotObj>(h);
        var action = a?.doc.Get<DictionaryToken>(a.dict, "A");
        return a != null && a.doc.Get<NameToken>(action, "S")?.Data == "URI" ? a.Uni(a.doc.TextString(a.doc.Get<IToken>(action, "URI"))) : IntPtr.Zero;
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaAnnotationGetDestination")]
    static IntPtr GetDestination(IntPtr h) => Obj.From<AnnotObj>(h) is { } a ? a.doc.LendDestination(a, a.dict) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaAnnotationGetVertices")]
    static IntPtr GetVertices(IntPtr h) => Obj.From<AnnotObj>(h) is { } a ? a.Sized(Doc.Numbers(a.doc.Get<ArrayToken>(a.dict, "Vertices"))) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaAnnotationGetQuadPoints")]
    static IntPtr GetQuadPoints(IntPtr h) => Obj.From<AnnotObj>(h) is { } a ? a.Sized(Doc.Numbers(a.doc.Get<ArrayToken>(a.dict, "QuadPoints"))) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaDestinationDupObject")]
    static IntPtr DestinationDupObject(IntPtr h) => Obj.Dup(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaDestinationFreeObject")]
    static void DestinationFreeObject(IntPtr h) => Obj.Free(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaDestinationGetPageNo")]
    static int GetPageNo(IntPtr h) => Obj.From<DestObj>(h)?.pageNo ?? 0;
}
