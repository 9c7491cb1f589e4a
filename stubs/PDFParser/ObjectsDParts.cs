// Part of the stand-in for the native PDFParser engine: PDF/VT DParts and raw PDF objects.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using UglyToad.PdfPig.Tokens;

namespace PDFParser;

[StructLayout(LayoutKind.Sequential)]
struct PageRange { public int first, last; }

class DPartObj : Obj
{
    public Doc doc;
    public DictionaryToken dict;

    /// <summary>The /DParts arrays read in order as one list.</summary>
    public IToken[] Children => doc.Get<ArrayToken>(dict, "DParts")?.Data.SelectMany(a => (doc.Resolve(a) as ArrayToken)?.Data ?? Enumerable.Empty<IToken>()).ToArray() ?? Array.Empty<IToken>();
}

/// <summary>A PDF object; the caller owns each handle to one and destroys it.</summary>
class PdfObj : Obj
{
    public Doc doc;
    public IToken token;
    public int objNumber;

    public static IntPtr Of(Doc doc, IToken raw) => raw == null ? IntPtr.Zero : Own(new PdfObj
    {
        doc = doc, token = doc.Resolve(raw), objNumber = (int)((raw as IndirectReferenceToken)?.Data.ObjectNumber ?? 0),
    });

    /// <summary>The PDFObjectType: Null, Boolean, Integer, Real, String, Name, Array, Dictionary, Stream.</summary>
    public int Type => token switch
    {
        BooleanToken => 1,
        NumericToken n => n.HasDecimalPlaces ? 3 : 2,
        StringToken or HexToken => 4,
        NameToken => 5,
        ArrayToken => 6,
        DictionaryToken => 7,
        StreamToken => 8,
        _ => 0,
    };

    public DictionaryToken Dict => token as DictionaryToken ?? (token as StreamToken)?.StreamDictionary;

    public int Size => Dict?.Data.Count ?? (token as ArrayToken)?.Length ?? 0;
}

static class ObjectExports
{
    [UnmanagedCallersOnly(EntryPoint = "ExpaDocumentGetDPartRoot")]
    static IntPtr GetDPartRoot(IntPtr h)
    {
        var d = Obj.From<Doc>(h);
        var root = d?.pdf == null ? null : d.Get<DictionaryToken>(d.Catalog, "DPartRoot");
        return root == null ? IntPtr.Zero : d.Lend(new DPartObj { doc = d, dict = root });
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaDPartRootGetRecordLevel")]
    static int GetRecordLevel(IntPtr h) => Obj.From<DPartObj>(h) is { } r ? (int)(r.doc.Get<NumericToken>(r.dict, "RecordLevel")?.Int ?? 0) : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaDPartRootGetNodeNameCount")]
    static int GetNodeNameCount(IntPtr h) => Obj.From<DPartObj>(h) is { } r ? r.doc.Get<ArrayToken>(r.dict, "NodeNameList")?.Length ?? 0 : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaDPartRootGetNodeNameW")]
    static IntPtr GetNodeNameW(IntPtr h, int index)
    {
        var r = Obj.From<DPartObj>(h);
        var names = r?.doc.Get<ArrayToken>(r.dict, "NodeNameList");
        return names != null && index >= 0 && index < names.Length ? r.Uni((r.doc.Resolve(names[index]) as NameToken)?.Data) : IntPtr.Zero;
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaDPartRootGetRootNode")]
    static IntPtr GetRootNode(IntPtr h)
    {
        var r = Obj.From<DPartObj>(h);
        var node = r?.doc.Get<DictionaryToken>(r.dict, "DPartRootNode");
        return node == null ? IntPtr.Zero : r.Lend(new DPartObj { doc = r.doc, dict = node });
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaDPartNodeGetDPM")]
    static IntPtr GetDPM(IntPtr h) => Obj.From<DPartObj>(h) is { } n && n.dict.TryGet(NameToken.Create("DPM"), out var dpm) ? PdfObj.Of(n.doc, dpm) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaDPartNodeGetChildrenCount")]
    static int GetChildrenCount(IntPtr h) => Obj.From<DPartObj>(h)?.Children.Length ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaDPartNodeGetChild")]
    static IntPtr GetChild(IntPtr h, int index)
    {
        var n = Obj.From<DPartObj>(h);
        var child = n?.Children.ElementAtOrDefault(index);
        return child == null || index < 0 ? IntPtr.Zero : n.Lend(new DPartObj { doc = n.doc, dict = n.doc.Resolve(child) as DictionaryToken });
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaDPartNodeGetPageRange")]
    static IntPtr GetPageRange(IntPtr h)
    {
        var n = Obj.From<DPartObj>(h);
        if (n == null || !n.dict.TryGet(NameToken.Create("Start"), out var start)) return IntPtr.Zero;
        var end = n.dict.TryGet(NameToken.Create("End"), out var e) ? e : start;
        return n.Struct(new PageRange { first = n.doc.PageNumber(start), last = n.doc.PageNumber(end) });
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectCreateObject")]
    static IntPtr CreateObject() => Obj.Own(new PdfObj());

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectDestroyObject")]
    static void DestroyObject(IntPtr h) => Obj.Free(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetType")]
    static int GetType(IntPtr h) => Obj.From<PdfObj>(h)?.Type ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetBooleanValue")]
    static int GetBooleanValue(IntPtr h) => Obj.From<PdfObj>(h)?.token is BooleanToken { Data: true } ? 1 : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetIntegerValue")]
    static int GetIntegerValue(IntPtr h) => Obj.From<PdfObj>(h)?.token is NumericToken n ? n.Int : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetRealValue")]
    static float GetRealValue(IntPtr h) => Obj.From<PdfObj>(h)?.token is NumericToken n ? (float)n.Double : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetStringValue")]
    static IntPtr GetStringValue(IntPtr h) => Obj.From<PdfObj>(h) is { Type: 4 } o ? o.Sized(o.doc.Data(o.token)) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetTextStringValueW")]
    static IntPtr GetTextStringValueW(IntPtr h) => Obj.From<PdfObj>(h) is { Type: 4 } o ? o.Uni(o.doc.TextString(o.token)) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetNameW")]
    static IntPtr GetNameW(IntPtr h) => Obj.From<PdfObj>(h) is { token: NameToken n } o ? o.Uni(n.Data) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetEntryW")]
    static IntPtr GetEntryW(IntPtr h, IntPtr key)
    {
        var o = Obj.From<PdfObj>(h);
        return o?.Dict != null && key != IntPtr.Zero && o.Dict.TryGet(NameToken.Create(Marshal.PtrToStringUni(key)), out var v) ? PdfObj.Of(o.doc, v) : IntPtr.Zero;
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetBegin")]
    static int GetBegin(IntPtr h) => 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetNext")]
    static int GetNext(IntPtr h, int enumerator) => enumerator + 1;

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetEnd")]
    static int GetEnd(IntPtr h) => Obj.From<PdfObj>(h)?.Size ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetSize")]
    static int GetSize(IntPtr h) => Obj.From<PdfObj>(h)?.Size ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetKeyW")]
    static IntPtr GetKeyW(IntPtr h, int enumerator)
    {
        var o = Obj.From<PdfObj>(h);
        return o?.Dict != null && enumerator >= 0 && enumerator < o.Size ? o.Uni(o.Dict.Data.Keys.ElementAt(enumerator)) : IntPtr.Zero;
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetValue")]
    static IntPtr GetValue(IntPtr h, int enumerator)
    {
        var o = Obj.From<PdfObj>(h);
        return o?.Dict != null && enumerator >= 0 && enumerator < o.Size ? PdfObj.Of(o.doc, o.Dict.Data.Values.ElementAt(enumerator)) : IntPtr.Zero;
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetElement")]
    static IntPtr GetElement(IntPtr h, int ix)
    {
        var o = Obj.From<PdfObj>(h);
        return o?.token is ArrayToken a && ix >= 0 && ix < a.Length ? PdfObj.Of(o.doc, a[ix]) : IntPtr.Zero;
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetObjNumber")]
    static int GetObjNumber(IntPtr h) => Obj.From<PdfObj>(h)?.objNumber ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetStreamW")]
    static int GetStreamW(IntPtr h, IntPtr fileName) => Obj.From<PdfObj>(h) is { token: StreamToken s } o ? Obj.WriteFile(fileName, o.doc.Data(s)) : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaPDFObjectGetStreamMem")]
    static IntPtr GetStreamMem(IntPtr h) => Obj.From<PdfObj>(h) is { token: StreamToken s } o ? o.Sized(o.doc.Data(s)) : IntPtr.Zero;
}
