// Part of the stand-in for the native PDFParser engine: handles, memory handed out, Document and Page.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Filters;
using UglyToad.PdfPig.Filters.Dct.JpegLibrary;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Parser;
using UglyToad.PdfPig.Tokens;

namespace PDFParser;

[StructLayout(LayoutKind.Sequential)]
struct Rect { public float left, bottom, right, top; }

[StructLayout(LayoutKind.Sequential)]
struct Vec { public float x, y; }

[StructLayout(LayoutKind.Sequential)]
struct Date { public int year, month, day, hour, minute, second, tzOffset; }

[StructLayout(LayoutKind.Sequential)]
struct ByteArray { public IntPtr data; public long size; }

/// <summary>
/// Every object behind a handle. A handle is a GCHandle to the object; Dup adds one, Free drops
/// one. Handles the object lends to its children, and the memory it hands out, stay valid while
/// the object lives: lent handles are released when its last own handle is freed, memory when
/// it is collected. The wrappers free handles from their finalizers too, so counts and lists
/// change under one lock.
/// </summary>
class Obj
{
    static readonly object Gate = new();
    int refs;
    readonly List<GCHandle> lent = new();
    readonly List<IntPtr> mem = new();

    ~Obj()
    {
        foreach (var p in mem) Marshal.FreeHGlobal(p);
    }

    public static T From<T>(IntPtr h) where T : class => h == IntPtr.Zero ? null : GCHandle.FromIntPtr(h).Target as T;

    public static IntPtr Own(Obj o)
    {
        if (o == null) return IntPtr.Zero;
        lock (Gate)
        {
            o.refs++;
            return GCHandle.ToIntPtr(GCHandle.Alloc(o));
        }
    }

    public static IntPtr Dup(IntPtr h) => Own(From<Obj>(h));

    public static void Free(IntPtr h)
    {
        var o = From<Obj>(h);
        if (o == null) return;
        lock (Gate)
        {
            GCHandle.FromIntPtr(h).Free();
            if (--o.refs > 0) return;
            foreach (var g in o.lent) g.Free();
            o.lent.Clear();
        }
    }

    /// <summary>Writes data to the file named by a UTF-16 string: 1 when it is written, else 0.</summary>
    public static int WriteFile(IntPtr fileName, byte[] data)
    {
        if (data == null || fileName == IntPtr.Zero) return 0;
        try
        {
            System.IO.File.WriteAllBytes(Marshal.PtrToStringUni(fileName), data);
            return 1;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>A handle to child that this object keeps and the caller must not free.</summary>
    public IntPtr Lend(Obj child)
    {
        if (child == null) return IntPtr.Zero;
        lock (Gate)
        {
            var g = GCHandle.Alloc(child);
            lent.Add(g);
            return GCHandle.ToIntPtr(g);
        }
    }

    public IntPtr Keep(IntPtr p)
    {
        lock (Gate) mem.Add(p);
        return p;
    }

    public IntPtr Uni(string s) => s == null ? IntPtr.Zero : Keep(Marshal.StringToHGlobalUni(s));

    public IntPtr Utf8(string s)
    {
        if (s == null) return IntPtr.Zero;
        var b = System.Text.Encoding.UTF8.GetBytes(s + "\0");
        var p = Keep(Marshal.AllocHGlobal(b.Length));
        Marshal.Copy(b, 0, p, b.Length);
        return p;
    }

    public unsafe IntPtr Struct<T>(T value) where T : unmanaged
    {
        var p = Keep(Marshal.AllocHGlobal(sizeof(T)));
        *(T*)p = value;
        return p;
    }

    /// <summary>The items laid out one after another in memory this object keeps.</summary>
    public unsafe IntPtr Items<T>(T[] v) where T : unmanaged
    {
        if (v == null) return IntPtr.Zero;
        var p = Keep(Marshal.AllocHGlobal(Math.Max(1, v.Length * sizeof(T))));
        v.CopyTo(new Span<T>((void*)p, v.Length));
        return p;
    }

    /// <summary>A PDFByteArray or PDFFloatArray: the items and their count.</summary>
    public IntPtr Sized<T>(T[] v) where T : unmanaged => v == null ? IntPtr.Zero : Struct(new ByteArray { data = Items(v), size = v.Length });
}

/// <summary>PdfPig's own filters, with a JPEG decoder in place of its DCT filter, which decodes nothing.</summary>
sealed class FilterProvider : IFilterProvider
{
    public static readonly FilterProvider Instance = new();
    static readonly IFilter Dct = new JpegLibraryDctDecodeFilter();

    static IReadOnlyList<IFilter> WithDct(IReadOnlyList<IFilter> filters) => filters.Select(f => f is DctDecodeFilter ? Dct : f).ToList();

    public IReadOnlyList<IFilter> GetFilters(DictionaryToken dictionary) => WithDct(DefaultFilterProvider.Instance.GetFilters(dictionary));

    public IReadOnlyList<IFilter> GetNamedFilters(IReadOnlyList<NameToken> names) => WithDct(DefaultFilterProvider.Instance.GetNamedFilters(names));

    public IReadOnlyList<IFilter> GetAllFilters() => WithDct(DefaultFilterProvider.Instance.GetAllFilters());
}

/// <summary>Reads of the file's objects: references resolved, entries looked up.</summary>
class Doc : Obj
{
    public PdfDocument pdf;
    public List<OutlineObj> outline;
    public List<FileObj> files;
    public int nextOutline, nextFile;
    readonly Dictionary<int, PageObj> pages = new();

    public IToken Resolve(IToken t)
    {
        try
        {
            while (t is IndirectReferenceToken r) t = pdf.Structure.GetObject(r.Data)?.Data;
        }
        catch (Exception)
        {
            return null;
        }
        return t;
    }

    public T Get<T>(IToken dict, string key) where T : class, IToken
    {
        if (Resolve(dict) is StreamToken s) dict = s.StreamDictionary;
        return Resolve(dict) is DictionaryToken d && d.TryGet(NameToken.Create(key), out var v) ? Resolve(v) as T : null;
    }

    /// <summary>The bytes of a string, a hex string or a stream's decoded data; null for anything else.</summary>
    public byte[] Data(IToken t)
    {
        switch (Resolve(t))
        {
            case StringToken s: return s.GetBytes();
            case HexToken x: return x.Bytes.ToArray();
            case StreamToken s:
                try
                {
                    return s.Decode(FilterProvider.Instance).ToArray();
                }
                catch (Exception)
                {
                    return null;
                }
            default: return null;
        }
    }

    /// <summary>Opens the file in place of what was open before; throws when it can't.</summary>
    public void Open(string fileName, string password)
    {
        var opened = PdfDocument.Open(fileName, new ParsingOptions { Password = password, FilterProvider = FilterProvider.Instance });
        (pdf, outline, files, pageNumbers) = (opened, null, null, null);
        pages.Clear();
    }

    public DictionaryToken Catalog => pdf.Structure.Catalog.CatalogDictionary;

    public PageObj Page(int no)
    {
        if (pdf == null || no < 1 || no > pdf.NumberOfPages) return null;
        if (!pages.TryGetValue(no, out var p)) pages[no] = p = new PageObj { doc = this, page = pdf.GetPage(no) };
        return p;
    }

    Dictionary<long, int> pageNumbers;

    /// <summary>The 1-based number of the page that r refers to, 0 when it is no page.</summary>
    public int PageNumber(IToken r)
    {
        if (pageNumbers == null)
        {
            pageNumbers = new();
            void Walk(IToken node, int depth)
            {
                foreach (var kid in Get<ArrayToken>(node, "Kids")?.Data ?? (IEnumerable<IToken>)Array.Empty<IToken>())
                {
                    if (Get<ArrayToken>(kid, "Kids") != null && depth < 64) Walk(kid, depth + 1);
                    else if (kid is IndirectReferenceToken k) pageNumbers[k.Data.ObjectNumber] = pageNumbers.Count + 1;
                }
            }
            Walk(Get<DictionaryToken>(Catalog, "Pages"), 0);
        }
        return r is IndirectReferenceToken p ? pageNumbers.GetValueOrDefault(p.Data.ObjectNumber) : 0;
    }

    /// <summary>The entries of a name tree, in order.</summary>
    public IEnumerable<(string key, IToken value)> NameTree(IToken node, int depth = 0)
    {
        var names = Get<ArrayToken>(node, "Names");
        for (int i = 0; names != null && i + 1 < names.Length; i += 2)
        {
            yield return (TextString(names[i]), names[i + 1]);
        }
        foreach (var kid in depth < 64 ? Get<ArrayToken>(node, "Kids")?.Data ?? Enumerable.Empty<IToken>() : Enumerable.Empty<IToken>())
        {
            foreach (var entry in NameTree(kid, depth + 1)) yield return entry;
        }
    }

    /// <summary>Where a dictionary with /Dest, or with a /GoTo action in /A, leads.</summary>
    public IToken Destination(IToken dict)
    {
        var dest = Get<IToken>(dict, "Dest");
        var action = Get<DictionaryToken>(dict, "A");
        return dest ?? (Get<NameToken>(action, "S")?.Data == "GoTo" ? Get<IToken>(action, "D") : null);
    }

    /// <summary>A handle that owner lends to where dict leads, zero when it leads nowhere.</summary>
    public IntPtr LendDestination(Obj owner, IToken dict)
    {
        var dest = Destination(dict);
        return dest == null ? IntPtr.Zero : owner.Lend(new DestObj { pageNo = DestinationPage(dest) });
    }

    /// <summary>The page a destination points at: an explicit one, or a name the catalog's /Dests or /Names /Dests resolves.</summary>
    public int DestinationPage(IToken dest)
    {
        dest = Resolve(dest);
        if (dest is NameToken n) dest = Get<IToken>(Get<DictionaryToken>(Catalog, "Dests"), n.Data);
        else if (dest is StringToken || dest is HexToken)
        {
            string name = TextString(dest);
            dest = NameTree(Get<DictionaryToken>(Get<DictionaryToken>(Catalog, "Names"), "Dests")).FirstOrDefault(e => e.key == name).value;
        }
        if (Resolve(dest) is DictionaryToken) dest = Get<IToken>(dest, "D");
        var target = Resolve(dest) is ArrayToken a && a.Length > 0 ? a[0] : null;
        return target is NumericToken index ? index.Int + 1 : PageNumber(target);
    }

    /// <summary>A text string: UTF-16BE or UTF-8 after their byte order marks, else PDFDocEncoding.</summary>
    public string TextString(IToken t)
    {
        var b = Resolve(t) is StreamToken ? null : Data(t);
        if (b == null) return null;
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return System.Text.Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return System.Text.Encoding.UTF8.GetString(b, 3, b.Length - 3);
        return PdfDocEncoding.TryConvertBytesToString(b, out var s) ? s : System.Text.Encoding.Latin1.GetString(b);
    }

    /// <summary>Writes a date string D:YYYYMMDDHHmmSSOHH'mm' into date: 1, or 0 when t holds none.</summary>
    public unsafe int ParseDate(IToken t, Date* date)
    {
        string text = TextString(t);
        if (text == null || date == null) return 0;
        var m = System.Text.RegularExpressions.Regex.Match(text, @"^(?:D:)?(\d{4})(\d{2})?(\d{2})?(\d{2})?(\d{2})?(\d{2})?(?:([+\-Z])(\d{2})?'?(\d{2})?'?)?");
        if (!m.Success) return 0;
        int Part(int i, int fallback) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value) : fallback;
        int offset = Part(8, 0) * 60 + Part(9, 0);
        *date = new Date { year = Part(1, 0), month = Part(2, 1), day = Part(3, 1), hour = Part(4, 0), minute = Part(5, 0), second = Part(6, 0), tzOffset = m.Groups[7].Value == "-" ? -offset : offset };
        return 1;
    }

    public static float[] Numbers(ArrayToken a) => a == null ? null : a.Data.Select(t => (float)((t as NumericToken)?.Double ?? 0)).ToArray();

    public static Rect ToRect(ArrayToken a)
    {
        var n = Numbers(a);
        if (n == null || n.Length < 4) return default;
        return new Rect { left = Math.Min(n[0], n[2]), bottom = Math.Min(n[1], n[3]), right = Math.Max(n[0], n[2]), top = Math.Max(n[1], n[3]) };
    }
}

class PageObj : Obj
{
    public Doc doc;
    public UglyToad.PdfPig.Content.Page page;

    /// <summary>An entry of the page dictionary, else of the page tree above it.</summary>
    public T Inherited<T>(string key) where T : class, IToken
    {
        IToken d = page.Dictionary;
        for (int depth = 0; d != null && depth < 64; depth++)
        {
            var v = doc.Get<T>(d, key);
            if (v != null) return v;
            d = doc.Get<DictionaryToken>(d, "Parent");
        }
        return null;
    }

    List<(IGraphicsStateOperation op, DictionaryToken[] xobjects)> painted;

    /// <summary>
    /// The page's operations in paint order, a form XObject's own standing after its Do. Each
    /// comes with the /XObject resources that its names are looked up in, innermost first.
    /// Read once a page: its text runs, its images and its color all walk the same list.
    /// </summary>
    public List<(IGraphicsStateOperation op, DictionaryToken[] xobjects)> Painted()
    {
        if (painted != null) return painted;
        var walked = new List<(IGraphicsStateOperation, DictionaryToken[])>();
        var options = new ParsingOptions();
        var parser = new PageContentParser(ReflectionGraphicsStateOperationFactory.Instance, new StackDepthGuard(options.MaxStackDepth), true);
        void Walk(IEnumerable<IGraphicsStateOperation> ops, DictionaryToken[] xobjects, int depth)
        {
            foreach (var op in ops)
            {
                walked.Add((op, xobjects));
                if (op is InvokeNamedXObject x && depth < 64 && doc.Resolve(XObject(xobjects, x.Name)) is StreamToken form
                    && doc.Get<NameToken>(form, "Subtype")?.Data == "Form" && doc.Data(form) is { } data)
                {
                    var inner = doc.Get<DictionaryToken>(doc.Get<DictionaryToken>(form, "Resources"), "XObject");
                    Walk(parser.Parse(page.Number, new MemoryInputBytes(data), options.Logger), xobjects.Prepend(inner).ToArray(), depth + 1);
                }
            }
        }
        Walk(page.Operations, new[] { doc.Get<DictionaryToken>(Inherited<DictionaryToken>("Resources"), "XObject") }, 0);
        return painted = walked;
    }

    /// <summary>What a Do names, as it stands in the innermost of the resources that holds it.</summary>
    public static IToken XObject(DictionaryToken[] xobjects, NameToken name) =>
        xobjects.Select(d => d != null && d.TryGet(name, out var t) ? t : null).FirstOrDefault(t => t != null);

    /// <summary>
    /// Turns a point of PdfPig's view of the page, which starts at the crop box's lower left and
    /// is turned by /Rotate, back into the page's default user space.
    /// </summary>
    public Vec Unturn(PdfPoint p)
    {
        var crop = page.CropBox.Bounds;
        double w = crop.Width, h = crop.Height, x = p.X, y = p.Y;
        (x, y) = ((page.Rotation.Value % 360 + 360) % 360) switch
        {
            90 => (w - y, x),
            180 => (w - x, h - y),
            270 => (y, h - x),
            _ => (x, y),
        };
        return new Vec { x = (float)(x + crop.Left), y = (float)(y + crop.Bottom) };
    }

    /// <summary>The smallest upright rectangle holding the given points of default user space.</summary>
    public static Rect Bounds(IEnumerable<Vec> points)
    {
        var v = points.ToList();
        if (v.Count == 0) return default;
        return new Rect { left = v.Min(q => q.x), bottom = v.Min(q => q.y), right = v.Max(q => q.x), top = v.Max(q => q.y) };
    }

    public int nextAnnotation;

    public IntPtr NextAnnotation()
    {
        var annots = doc.Get<ArrayToken>(page.Dictionary, "Annots");
        if (annots == null || nextAnnotation >= annots.Length) return IntPtr.Zero;
        return Lend(new AnnotObj { doc = doc, dict = doc.Resolve(annots[nextAnnotation++]) as DictionaryToken });
    }

    public Rect Box(string name)
    {
        var box = name == "MediaBox" || name == "CropBox" ? Inherited<ArrayToken>(name) : doc.Get<ArrayToken>(page.Dictionary, name);
        if (box != null) return Doc.ToRect(box);
        return name == "MediaBox" ? default : Box(name == "CropBox" ? "MediaBox" : "CropBox");
    }
}

static class DocumentExports
{
    [UnmanagedCallersOnly(EntryPoint = "ExpaInitialize")]
    static void Initialize() { }

    [UnmanagedCallersOnly(EntryPoint = "ExpaDocumentCreateObject")]
    static IntPtr CreateObject() => Obj.Own(new Doc());

    [UnmanagedCallersOnly(EntryPoint = "ExpaDocumentDupObject")]
    static IntPtr DupObject(IntPtr h) => Obj.Dup(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaDocumentFreeObject")]
    static void FreeObject(IntPtr h) => Obj.Free(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaDocumentOpenW")]
    static int OpenW(IntPtr h, IntPtr fileName, IntPtr password)
    {
        var d = Obj.From<Doc>(h);
        if (d == null || fileName == IntPtr.Zero) return 0;
        try
        {
            d.Open(Marshal.PtrToStringUni(fileName), Marshal.PtrToStringUni(password));
            return 1;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaDocumentGetPageCount")]
    static int GetPageCount(IntPtr h) => Obj.From<Doc>(h)?.pdf?.NumberOfPages ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaDocumentGetPage")]
    static IntPtr GetPage(IntPtr h, int pageNo)
    {
        var d = Obj.From<Doc>(h);
        return d == null ? IntPtr.Zero : d.Lend(d.Page(pageNo));
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaPageDupObject")]
    static IntPtr PageDupObject(IntPtr h) => Obj.Dup(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaPageFreeObject")]
    static void PageFreeObject(IntPtr h) => Obj.Free(h);

    static unsafe int Box(IntPtr h, Rect* box, string name)
    {
        var p = Obj.From<PageObj>(h);
        if (p == null || box == null) return 0;
        *box = p.Box(name);
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaPageGetMediaBox2")]
    static unsafe int GetMediaBox2(IntPtr h, Rect* box) => Box(h, box, "MediaBox");

    [UnmanagedCallersOnly(EntryPoint = "ExpaPageGetCropBox2")]
    static unsafe int GetCropBox2(IntPtr h, Rect* box) => Box(h, box, "CropBox");

    [UnmanagedCallersOnly(EntryPoint = "ExpaPageGetBleedBox2")]
    static unsafe int GetBleedBox2(IntPtr h, Rect* box) => Box(h, box, "BleedBox");

    [UnmanagedCallersOnly(EntryPoint = "ExpaPageGetTrimBox2")]
    static unsafe int GetTrimBox2(IntPtr h, Rect* box) => Box(h, box, "TrimBox");

    [UnmanagedCallersOnly(EntryPoint = "ExpaPageGetArtBox2")]
    static unsafe int GetArtBox2(IntPtr h, Rect* box) => Box(h, box, "ArtBox");

    [UnmanagedCallersOnly(EntryPoint = "ExpaPageGetRotate")]
    static int GetRotate(IntPtr h) => (int)(Obj.From<PageObj>(h)?.Inherited<NumericToken>("Rotate")?.Int ?? 0);

    [UnmanagedCallersOnly(EntryPoint = "ExpaPageGetContent")]
    static IntPtr GetContent(IntPtr h)
    {
        var p = Obj.From<PageObj>(h);
        return p == null ? IntPtr.Zero : p.Lend(new ContentObj { page = p });
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaPageGetHasColor")]
    static int GetHasColor(IntPtr h)
    {
        var p = Obj.From<PageObj>(h);
        if (p == null) return 0;
        static bool Colored(UglyToad.PdfPig.Graphics.Colors.IColor c)
        {
            if (c == null) return false;
            var (r, g, b) = c.ToRGBValues();
            return r != g || g != b;
        }
        bool colored = p.page.Letters.Any(l => Colored(l.Color))
            || p.page.Paths.Any(path => path.IsFilled && Colored(path.FillColor) || path.IsStroked && Colored(path.StrokeColor))
            || ImageObj.OfPage(p).Any(im => im.cs?.IsColor == true);
        return colored ? 1 : 0;
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaPageGetDeviceColorantW")]
    static IntPtr GetDeviceColorantW(IntPtr h)
    {
        var p = Obj.From<PageObj>(h);
        var spaces = p?.doc.Get<DictionaryToken>(p.Inherited<DictionaryToken>("Resources"), "ColorSpace");
        var names = spaces?.Data.Values.Select(t => ColorSpaceObj.Of(p.doc, null, t))
            .Where(cs => cs?.name == "Separation" || cs?.name == "DeviceN").SelectMany(cs => cs.colorants).ToList();
        return names?.Count > 0 ? p.Uni(string.Join(", ", names)) : IntPtr.Zero;
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaPageGetFirstAnnotation")]
    static IntPtr GetFirstAnnotation(IntPtr h)
    {
        var p = Obj.From<PageObj>(h);
        if (p == null) return IntPtr.Zero;
        p.nextAnnotation = 0;
        return p.NextAnnotation();
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaPageGetNextAnnotation")]
    static IntPtr GetNextAnnotation(IntPtr h) => Obj.From<PageObj>(h)?.NextAnnotation() ?? IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaPageGetDocument")]
    static IntPtr GetDocument(IntPtr h)
    {
        var p = Obj.From<PageObj>(h);
        return p == null ? IntPtr.Zero : p.Lend(p.doc);
    }
}
