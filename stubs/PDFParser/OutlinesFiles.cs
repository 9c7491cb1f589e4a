// Part of the stand-in for the native PDFParser engine: outline items and embedded files.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UglyToad.PdfPig.Tokens;

namespace PDFParser;

class OutlineObj : Obj
{
    public Doc doc;
    public DictionaryToken dict;

    /// <summary>Every outline item, depth first in document order.</summary>
    public static List<OutlineObj> All(Doc doc)
    {
        var items = new List<OutlineObj>();
        var seen = new HashSet<DictionaryToken>();
        void Walk(IToken first)
        {
            for (var item = doc.Resolve(first) as DictionaryToken; item != null && seen.Add(item); item = doc.Get<DictionaryToken>(item, "Next"))
            {
                items.Add(new OutlineObj { doc = doc, dict = item });
                Walk(doc.Get<IToken>(item, "First"));
            }
        }
        Walk(doc.Get<IToken>(doc.Get<DictionaryToken>(doc.Catalog, "Outlines"), "First"));
        return items;
    }
}

class FileObj : Obj
{
    public Doc doc;
    public DictionaryToken spec;
    public string key;

    public StreamToken Stream => doc.Get<StreamToken>(doc.Get<DictionaryToken>(spec, "EF"), "F") ?? doc.Get<StreamToken>(doc.Get<DictionaryToken>(spec, "EF"), "UF");

    public IToken Param(string name) => doc.Get<IToken>(doc.Get<DictionaryToken>(Stream, "Params"), name);

    public static List<FileObj> All(Doc doc) => doc.NameTree(doc.Get<DictionaryToken>(doc.Get<DictionaryToken>(doc.Catalog, "Names"), "EmbeddedFiles"))
        .Select(e => new FileObj { doc = doc, spec = doc.Resolve(e.value) as DictionaryToken, key = e.key }).ToList();
}

static class OutlineFileExports
{
    [UnmanagedCallersOnly(EntryPoint = "ExpaDocumentGetFirstOutlineItem")]
    static IntPtr GetFirstOutlineItem(IntPtr h)
    {
        var d = Obj.From<Doc>(h);
        if (d?.pdf == null) return IntPtr.Zero;
        (d.outline, d.nextOutline) = (OutlineObj.All(d), 0);
        return d.Lend(d.outline.ElementAtOrDefault(d.nextOutline++));
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaDocumentGetNextOutlineItem")]
    static IntPtr GetNextOutlineItem(IntPtr h) => Obj.From<Doc>(h) is { outline: { } o } d ? d.Lend(o.ElementAtOrDefault(d.nextOutline++)) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaDocumentGetFirstEmbeddedFile")]
    static IntPtr GetFirstEmbeddedFile(IntPtr h)
    {
        var d = Obj.From<Doc>(h);
        if (d?.pdf == null) return IntPtr.Zero;
        (d.files, d.nextFile) = (FileObj.All(d), 0);
        return d.Lend(d.files.ElementAtOrDefault(d.nextFile++));
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaDocumentGetNextEmbeddedFile")]
    static IntPtr GetNextEmbeddedFile(IntPtr h) => Obj.From<Doc>(h) is { files: { } f } d ? d.Lend(f.ElementAtOrDefault(d.nextFile++)) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaOutlineItemDupObject")]
    static IntPtr OutlineItemDupObject(IntPtr h) => Obj.Dup(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaOutlineItemFreeObject")]
    static void OutlineItemFreeObject(IntPtr h) => Obj.Free(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaOutlineItemGetCount")]
    static int GetCount(IntPtr h) => Obj.From<OutlineObj>(h) is { } o ? (int)(o.doc.Get<NumericToken>(o.dict, "Count")?.Int ?? 0) : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaOutlineItemGetDest")]
    static IntPtr GetDest(IntPtr h) => Obj.From<OutlineObj>(h) is { } o ? o.doc.LendDestination(o, o.dict) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaOutlineItemGetTitleW")]
    static IntPtr GetTitleW(IntPtr h) => Obj.From<OutlineObj>(h) is { } o ? o.Uni(o.doc.TextString(o.doc.Get<IToken>(o.dict, "Title"))) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaAnnotationGetAttachedFile")]
    static IntPtr GetAttachedFile(IntPtr h)
    {
        var a = Obj.From<AnnotObj>(h);
        var spec = a?.Subtype == "FileAttachment" ? a.doc.Get<DictionaryToken>(a.dict, "FS") : null;
        return spec == null ? IntPtr.Zero : a.Lend(new FileObj { doc = a.doc, spec = spec });
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaEFDupObject")]
    static IntPtr DupObject(IntPtr h) => Obj.Dup(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaEFFreeObject")]
    static void FreeObject(IntPtr h) => Obj.Free(h);

    static IntPtr Text(IntPtr h, Func<FileObj, IToken> entry) => Obj.From<FileObj>(h) is { } f ? f.Uni(f.doc.TextString(entry(f))) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaEFGetFileNameW")]
    static IntPtr GetFileNameW(IntPtr h) => Text(h, f => f.doc.Get<IToken>(f.spec, "UF") ?? f.doc.Get<IToken>(f.spec, "F"));

    [UnmanagedCallersOnly(EntryPoint = "ExpaEFGetDescriptionW")]
    static IntPtr GetDescriptionW(IntPtr h) => Text(h, f => f.doc.Get<IToken>(f.spec, "Desc"));

    [UnmanagedCallersOnly(EntryPoint = "ExpaEFGetCreationDateW")]
    static IntPtr GetCreationDateW(IntPtr h) => Text(h, f => f.Param("CreationDate"));

    [UnmanagedCallersOnly(EntryPoint = "ExpaEFGetModDateW")]
    static IntPtr GetModDateW(IntPtr h) => Text(h, f => f.Param("ModDate"));

    static unsafe int Date(IntPtr h, Date* date, string key) => Obj.From<FileObj>(h) is { } f ? f.doc.ParseDate(f.Param(key), date) : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaEFGetCreationDate2")]
    static unsafe int GetCreationDate2(IntPtr h, Date* date) => Date(h, date, "CreationDate");

    [UnmanagedCallersOnly(EntryPoint = "ExpaEFGetModDate2")]
    static unsafe int GetModDate2(IntPtr h, Date* date) => Date(h, date, "ModDate");

    [UnmanagedCallersOnly(EntryPoint = "ExpaEFGetCheckSum")]
    static IntPtr GetCheckSum(IntPtr h) => Obj.From<FileObj>(h) is { } f ? f.Sized(f.doc.Data(f.Param("CheckSum"))) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaEFGetMediaTypeW")]
    static IntPtr GetMediaTypeW(IntPtr h) => Obj.From<FileObj>(h) is { } f ? f.Uni(f.doc.Get<NameToken>(f.Stream, "Subtype")?.Data) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaEFGetAssociationRelationshipW")]
    static IntPtr GetAssociationRelationshipW(IntPtr h) => Obj.From<FileObj>(h) is { } f ? f.Uni(f.doc.Get<NameToken>(f.spec, "AFRelationship")?.Data) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaEFIsInitialDocument")]
    static int IsInitialDocument(IntPtr h)
    {
        var f = Obj.From<FileObj>(h);
        return f?.key != null && f.doc.TextString(f.doc.Get<IToken>(f.doc.Get<DictionaryToken>(f.doc.Catalog, "Collection"), "D")) == f.key ? 1 : 0;
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaEFStoreW")]
    static int StoreW(IntPtr h, IntPtr fileName) => Obj.From<FileObj>(h) is { } f ? Obj.WriteFile(fileName, f.doc.Data(f.Stream)) : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaEFStoreInMemory")]
    static IntPtr StoreInMemory(IntPtr h) => Obj.From<FileObj>(h) is { } f ? f.Sized(f.doc.Data(f.Stream)) : IntPtr.Zero;
}
