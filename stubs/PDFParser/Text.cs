// Part of the stand-in for the native PDFParser engine: a page's content and its text runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Graphics.Operations.TextShowing;
using UglyToad.PdfPig.Tokens;

namespace PDFParser;

/// <summary>A walk over a page's content: its text runs and images in content order.</summary>
class ContentObj : Obj
{
    public PageObj page;
    List<TextObj> texts;
    int nextText;

    public TextObj NextText()
    {
        texts ??= TextObj.Runs(page);
        return nextText < texts.Count ? texts[nextText++] : null;
    }

    List<ImageObj> images;
    int nextImage;

    public ImageObj NextImage()
    {
        images ??= ImageObj.OfPage(page);
        return nextImage < images.Count ? images[nextImage++] : null;
    }
}

/// <summary>What one text-showing operator (Tj, TJ, ' or ") painted.</summary>
class TextObj : Obj
{
    public string text;
    public Vec[] position;
    public float fontSize, width, rotation;
    public Rect box;
    public Vec[] quad;
    public byte[] raw;

    static byte[] Raw(IGraphicsStateOperation op)
    {
        static byte[] Of(ReadOnlyMemory<byte> bytes, string text) => bytes.IsEmpty && text != null ? System.Text.Encoding.Latin1.GetBytes(text) : bytes.ToArray();
        return op switch
        {
            ShowText t => Of(t.Bytes, t.Text),
            MoveToNextLineShowText t => Of(t.Bytes, t.Text),
            MoveToNextLineShowTextWithSpacing t => Of(t.Bytes, t.Text),
            ShowTextsWithPositioning t => t.Array.SelectMany(x => x switch
            {
                StringToken s => s.GetBytes(),
                HexToken h => h.Bytes.ToArray(),
                _ => Array.Empty<byte>(),
            }).ToArray(),
            _ => null,
        };
    }

    /// <summary>
    /// One run for each text-showing operator of the page and its forms, in paint order. PdfPig
    /// numbers the operators that showed text from 1 in each letter's TextSequence.
    /// </summary>
    public static List<TextObj> Runs(PageObj p)
    {
        var letters = p.page.Letters.ToLookup(l => l.TextSequence);
        var runs = new List<TextObj>();
        foreach (var (op, _) in p.Painted())
        {
            var raw = Raw(op);
            if (raw == null) continue;
            var run = letters[runs.Count + 1].ToList();
            var t = new TextObj { raw = raw, text = string.Concat(run.Select(l => l.Value)) };
            var pos = run.SelectMany(l => l.Value.Select(_ => p.Unturn(l.StartBaseLine))).ToList();
            if (run.Count > 0)
            {
                var start = p.Unturn(run[0].StartBaseLine);
                var end = p.Unturn(run[^1].EndBaseLine);
                pos.Add(end);
                float dx = end.x - start.x, dy = end.y - start.y;
                t.width = MathF.Sqrt(dx * dx + dy * dy);
                t.rotation = MathF.Atan2(dy, dx);
                t.fontSize = (float)run[0].FontSize;
                var corners = run.Select(l => l.GlyphRectangleLoose).SelectMany(g => new[] { g.BottomLeft, g.BottomRight, g.TopRight, g.TopLeft }).Select(p.Unturn).ToList();
                t.box = PageObj.Bounds(corners);
                // The run's box along its baseline: how far the glyphs reach below and above it.
                float ux = MathF.Cos(t.rotation), uy = MathF.Sin(t.rotation);
                var across = corners.Select(c => -(c.x - start.x) * uy + (c.y - start.y) * ux).ToList();
                float low = across.Min(), high = across.Max();
                Vec At(Vec v, float n) => new Vec { x = v.x - uy * n, y = v.y + ux * n };
                t.quad = new[] { At(start, low), At(end, low), At(end, high), At(start, high) };
            }
            else
            {
                pos.Add(default);
            }
            t.position = pos.ToArray();
            runs.Add(t);
        }
        return runs;
    }
}

static class TextExports
{
    [UnmanagedCallersOnly(EntryPoint = "ExpaContentDupObject")]
    static IntPtr ContentDupObject(IntPtr h) => Obj.Dup(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaContentFreeObject")]
    static void ContentFreeObject(IntPtr h) => Obj.Free(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaContentGetNextText")]
    static IntPtr GetNextText(IntPtr h)
    {
        var c = Obj.From<ContentObj>(h);
        return c == null ? IntPtr.Zero : c.Lend(c.NextText());
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaTextDupObject")]
    static IntPtr DupObject(IntPtr h) => Obj.Dup(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaTextFreeObject")]
    static void FreeObject(IntPtr h) => Obj.Free(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaTextGetBoundingBox")]
    static IntPtr GetBoundingBox(IntPtr h) => Obj.From<TextObj>(h) is { } t ? t.Struct(t.box) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaTextGetQuadPoints")]
    static IntPtr GetQuadPoints(IntPtr h) => Obj.From<TextObj>(h) is { } t ? t.Items(t.quad) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaTextGetFontSize")]
    static float GetFontSize(IntPtr h) => Obj.From<TextObj>(h)?.fontSize ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaTextGetStringLength")]
    static int GetStringLength(IntPtr h) => Obj.From<TextObj>(h)?.text.Length ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaTextGetRotation")]
    static float GetRotation(IntPtr h) => Obj.From<TextObj>(h)?.rotation ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaTextGetUnicodeString")]
    static IntPtr GetUnicodeString(IntPtr h) => Obj.From<TextObj>(h) is { } t ? t.Uni(t.text) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaTextGetRawString")]
    static IntPtr GetRawString(IntPtr h) => Obj.From<TextObj>(h) is { } t ? t.Sized(t.raw) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaTextGetWidth")]
    static float GetWidth(IntPtr h) => Obj.From<TextObj>(h)?.width ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaTextGetPosition")]
    static IntPtr GetPosition(IntPtr h) => Obj.From<TextObj>(h) is { } t ? t.Items(t.position) : IntPtr.Zero;
}
