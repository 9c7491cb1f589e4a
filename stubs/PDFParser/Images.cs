// Part of the stand-in for the native PDFParser engine: images, their color spaces and alternates.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Tokens;

namespace PDFParser;

class ColorSpaceObj : Obj
{
    public string name;
    public int components;
    public ColorSpaceObj baseSpace;
    public int highIndex;
    public byte[] lookup;
    public string[] colorants;

    static readonly Dictionary<string, string> Short = new() { ["G"] = "DeviceGray", ["RGB"] = "DeviceRGB", ["CMYK"] = "DeviceCMYK", ["I"] = "Indexed" };
    static readonly string[] Gray = { "Gray" }, Rgb = { "Red", "Green", "Blue" }, Cmyk = { "Cyan", "Magenta", "Yellow", "Black" };

    public static ColorSpaceObj Device(int components) => components switch
    {
        1 => new ColorSpaceObj { name = "DeviceGray", components = 1, colorants = Gray },
        4 => new ColorSpaceObj { name = "DeviceCMYK", components = 4, colorants = Cmyk },
        _ => new ColorSpaceObj { name = "DeviceRGB", components = 3, colorants = Rgb },
    };

    /// <summary>The color space a name or array stands for; other names are looked up in the page's /ColorSpace resources.</summary>
    public static ColorSpaceObj Of(Doc doc, PageObj page, IToken token)
    {
        token = doc.Resolve(token);
        var a = token as ArrayToken;
        if (doc.Resolve(a?.Length > 0 ? a[0] : token) is not NameToken family) return null;
        string name = Short.GetValueOrDefault(family.Data, family.Data);
        IToken Arg(int i) => a != null && a.Length > i ? doc.Resolve(a[i]) : null;
        switch (name)
        {
            case "DeviceGray": case "CalGray": return new ColorSpaceObj { name = name, components = 1, colorants = Gray };
            case "DeviceRGB": case "CalRGB": return new ColorSpaceObj { name = name, components = 3, colorants = Rgb };
            case "DeviceCMYK": return Device(4);
            case "Lab": return new ColorSpaceObj { name = name, components = 3 };
            case "ICCBased":
                int n = (int)(doc.Get<NumericToken>(Arg(1), "N")?.Int ?? 3);
                var alternate = Of(doc, page, doc.Get<IToken>(Arg(1), "Alternate")) ?? Device(n);
                return new ColorSpaceObj { name = name, components = n, baseSpace = alternate, colorants = alternate.colorants };
            case "Indexed":
                return new ColorSpaceObj { name = name, components = 1, baseSpace = Of(doc, page, Arg(1)), highIndex = (int)((Arg(2) as NumericToken)?.Int ?? 0), lookup = doc.Data(Arg(3)) };
            case "Separation":
                return new ColorSpaceObj { name = name, components = 1, baseSpace = Of(doc, page, Arg(2)), colorants = new[] { (Arg(1) as NameToken)?.Data } };
            case "DeviceN":
                var names = (Arg(1) as ArrayToken)?.Data.Select(t => (doc.Resolve(t) as NameToken)?.Data).ToArray() ?? Array.Empty<string>();
                return new ColorSpaceObj { name = name, components = names.Length, baseSpace = Of(doc, page, Arg(2)), colorants = names };
        }
        var resource = page?.Inherited<DictionaryToken>("Resources");
        var named = a == null && resource != null ? doc.Get<IToken>(doc.Get<DictionaryToken>(resource, "ColorSpace"), name) : null;
        return named != null ? Of(doc, null, named) : null;
    }

    public bool IsColor => name == "Indexed" ? baseSpace?.IsColor == true : components > 1;

    public bool IsMonochrome => name == "DeviceGray" || name == "CalGray" || name == "ICCBased" && components == 1;
}

class ImageObj : Obj
{
    public Doc doc;
    public PageObj page;
    public DictionaryToken dict;
    public int width, height, bpc, objNumber;
    public bool isMask;
    public ColorSpaceObj cs;
    public byte[] samples, encoded, stored;
    public Rect? placement;

    /// <summary>An image XObject reached through token, with its object number when token is a reference.</summary>
    public static ImageObj FromStream(Doc doc, PageObj page, IToken token)
    {
        if (doc.Resolve(token) is not StreamToken s) return null;
        var d = s.StreamDictionary;
        var im = new ImageObj
        {
            doc = doc, page = page, dict = d, objNumber = (int)((token as IndirectReferenceToken)?.Data.ObjectNumber ?? 0),
            width = (int)(doc.Get<NumericToken>(d, "Width")?.Int ?? 0),
            height = (int)(doc.Get<NumericToken>(d, "Height")?.Int ?? 0),
            bpc = (int)(doc.Get<NumericToken>(d, "BitsPerComponent")?.Int ?? 1),
            isMask = doc.Get<BooleanToken>(d, "ImageMask")?.Data == true,
            samples = doc.Data(s), encoded = s.Data.ToArray(),
        };
        im.cs = im.isMask ? null : ColorSpaceObj.Of(doc, page, doc.Get<IToken>(d, "ColorSpace"));
        return im;
    }

    /// <summary>
    /// The page's images in the order they are painted, those of its forms too. PdfPig gives
    /// their placement and the inline ones; the XObjects are read from the file, in the order
    /// of the Do operators.
    /// </summary>
    public static List<ImageObj> OfPage(PageObj p)
    {
        var doc = p.doc;
        var painted = p.Painted().Select(o => o.op is InvokeNamedXObject x ? PageObj.XObject(o.xobjects, x.Name) : null)
            .Where(t => doc.Get<NameToken>(t, "Subtype")?.Data == "Image").ToList();
        var images = new List<ImageObj>();
        int next = 0;
#pragma warning disable CS0618 // IPdfImage has no other member for its placement.
        foreach (var pdfImage in p.page.GetImages())
        {
            var im = !pdfImage.IsInlineImage && next < painted.Count ? FromStream(doc, p, painted[next++]) : null;
            if (im == null)
            {
                pdfImage.TryGetBytesAsMemory(out var bytes);
                var d = pdfImage.ImageDictionary;
                im = new ImageObj
                {
                    doc = doc, page = p, dict = d, width = pdfImage.WidthInSamples, height = pdfImage.HeightInSamples,
                    bpc = pdfImage.BitsPerComponent, isMask = pdfImage.IsImageMask, samples = bytes.IsEmpty ? null : bytes.ToArray(), encoded = pdfImage.RawBytes.ToArray(),
                    cs = pdfImage.IsImageMask ? null : ColorSpaceObj.Of(doc, p, doc.Get<IToken>(d, "ColorSpace") ?? doc.Get<IToken>(d, "CS")),
                };
            }
            var b = pdfImage.Bounds;
            im.placement = PageObj.Bounds(new[] { b.BottomLeft, b.BottomRight, b.TopRight, b.TopLeft }.Select(p.Unturn));
            images.Add(im);
        }
#pragma warning restore CS0618
        return images;
    }

    static readonly Dictionary<string, int> Filters = new()
    {
        ["FlateDecode"] = 1, ["Fl"] = 1, ["LZWDecode"] = 2, ["LZW"] = 2, ["RunLengthDecode"] = 3, ["RL"] = 3,
        ["CCITTFaxDecode"] = 4, ["CCF"] = 4, ["JBIG2Decode"] = 5, ["DCTDecode"] = 6, ["DCT"] = 6, ["JPXDecode"] = 7,
    };

    /// <summary>The PDFCompression of the image's last filter, 0 (Raw) when it has none.</summary>
    public int Compression
    {
        get
        {
            var f = doc.Get<IToken>(dict, "Filter") ?? doc.Get<IToken>(dict, "F");
            var last = doc.Resolve(f is ArrayToken a && a.Length > 0 ? a[a.Length - 1] : f) as NameToken;
            return last != null ? Filters.GetValueOrDefault(last.Data) : 0;
        }
    }

    public bool IsBitonal => isMask || bpc == 1 && cs?.components == 1;

    int BitsPerPixel => bpc * (cs?.components ?? 1);

    int RowBytes => (width * BitsPerPixel + 7) / 8;

    static ulong Bits(byte[] b, long at, int count)
    {
        ulong v = 0;
        for (long i = at; i < at + count; i++) v = v << 1 | (uint)(b[i >> 3] >> (int)(7 - (i & 7)) & 1);
        return v;
    }

    static void SetBits(byte[] b, long at, int count, ulong v)
    {
        for (long i = at + count - 1; i >= at; i--, v >>= 1)
        {
            int mask = 1 << (int)(7 - (i & 7));
            b[i >> 3] = (byte)((v & 1) != 0 ? b[i >> 3] | mask : b[i >> 3] & ~mask);
        }
    }

    /// <summary>The samples as 8-bit DeviceRGB, null when the color space can't be converted.</summary>
    public byte[] Rgb()
    {
        static ColorSpaceObj Plain(ColorSpaceObj s) => s?.name == "ICCBased" ? s.baseSpace : s;
        var space = Plain(cs);
        var palette = space?.name == "Indexed" ? Plain(space.baseSpace) : null;
        var values = palette ?? space;
        if (samples == null || values == null || !new[] { "DeviceGray", "CalGray", "DeviceRGB", "CalRGB", "DeviceCMYK" }.Contains(values.name)) return null;
        int n = space.components, max = (1 << bpc) - 1;
        if (samples.Length < (long)RowBytes * height) return null;
        var rgb = new byte[width * height * 3];
        var c = new double[n];
        for (int y = 0, o = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++, o += 3)
            {
                long at = (long)y * RowBytes * 8 + (long)x * n * bpc;
                for (int i = 0; i < n; i++) c[i] = Bits(samples, at + i * bpc, bpc) / (double)max;
                var v = c;
                if (palette != null)
                {
                    int index = (int)Math.Round(c[0] * max), m = palette.components;
                    v = Enumerable.Range(0, m).Select(i => (space.lookup?.ElementAtOrDefault(index * m + i) ?? 0) / 255.0).ToArray();
                }
                double r, g, bl;
                if (values.components == 1) r = g = bl = v[0];
                else if (values.components == 3) (r, g, bl) = (v[0], v[1], v[2]);
                else (r, g, bl) = ((1 - v[0]) * (1 - v[3]), (1 - v[1]) * (1 - v[3]), (1 - v[2]) * (1 - v[3]));
                rgb[o] = (byte)Math.Round(r * 255);
                rgb[o + 1] = (byte)Math.Round(g * 255);
                rgb[o + 2] = (byte)Math.Round(bl * 255);
            }
        }
        return rgb;
    }

    public bool ConvertToRgb()
    {
        var rgb = Rgb();
        if (rgb == null) return false;
        (samples, bpc, cs) = (rgb, 8, ColorSpaceObj.Device(3));
        return true;
    }

    /// <summary>Turns the samples clockwise by quarter turns.</summary>
    public bool Turn(int quarters)
    {
        if (samples == null || quarters < 0 || quarters > 3) return false;
        int bits = BitsPerPixel, w = quarters % 2 == 1 ? height : width, h = quarters % 2 == 1 ? width : height;
        int rowBytes = (w * bits + 7) / 8;
        if (samples.Length < (long)RowBytes * height) return false;
        var turned = new byte[rowBytes * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                var (sx, sy) = quarters switch { 1 => (y, height - 1 - x), 2 => (width - 1 - x, height - 1 - y), 3 => (width - 1 - y, x), _ => (x, y) };
                SetBits(turned, (long)y * rowBytes * 8 + (long)x * bits, bits, Bits(samples, (long)sy * RowBytes * 8 + (long)sx * bits, bits));
            }
        }
        (samples, width, height) = (turned, w, h);
        return true;
    }

    /// <summary>The image as a file of the given extension: PNG with Flate, or the JPEG data of a DCT image.</summary>
    public byte[] Encode(string extension, int compression)
    {
        extension = extension?.TrimStart('.').ToLowerInvariant();
        if ((extension == "jpg" || extension == "jpeg") && compression == 6 && Compression == 6) return encoded;
        if (extension != "png" || compression != 1) return null;
        bool gray = cs != null && cs.IsMonochrome && bpc <= 16 && !isMask;
        var data = gray ? samples : Rgb();
        if (data == null) return null;
        int depth = gray ? bpc : 8, rowBytes = gray ? RowBytes : width * 3;
        var rows = new System.IO.MemoryStream();
        using (var z = new System.IO.Compression.ZLibStream(rows, System.IO.Compression.CompressionLevel.Optimal))
        {
            for (int y = 0; y < height; y++)
            {
                z.WriteByte(0);
                z.Write(data, y * rowBytes, rowBytes);
            }
        }
        var png = new System.IO.MemoryStream();
        png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = (byte)depth;
        header[9] = (byte)(gray ? 0 : 2);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", rows.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static void Chunk(System.IO.Stream png, string type, byte[] data)
    {
        var typed = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        uint crc = 0xFFFFFFFF;
        foreach (byte b in typed)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ crc >> 1 : crc >> 1;
        }
        var number = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typed);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
        png.Write(number);
    }
}

class AlternateObj : Obj
{
    public ImageObj image;
    public bool defaultForPrinting;
}

class AlternateArrayObj : Obj
{
    public List<AlternateObj> items;
}

static class ImageExports
{
    [UnmanagedCallersOnly(EntryPoint = "ExpaContentGetNextImage")]
    static IntPtr GetNextImage(IntPtr h)
    {
        var c = Obj.From<ContentObj>(h);
        return c == null ? IntPtr.Zero : c.Lend(c.NextImage());
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageDupObject")]
    static IntPtr DupObject(IntPtr h) => Obj.Dup(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageFreeObject")]
    static void FreeObject(IntPtr h) => Obj.Free(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageGetAlternates")]
    static IntPtr GetAlternates(IntPtr h)
    {
        var im = Obj.From<ImageObj>(h);
        if (im?.doc.Get<ArrayToken>(im.dict, "Alternates") is not { } a) return IntPtr.Zero;
        var items = a.Data.Select(t => new AlternateObj
        {
            image = ImageObj.FromStream(im.doc, im.page, (im.doc.Resolve(t) as DictionaryToken)?.Data.GetValueOrDefault("Image")),
            defaultForPrinting = im.doc.Get<BooleanToken>(t, "DefaultForPrinting")?.Data == true,
        }).ToList();
        return im.Lend(new AlternateArrayObj { items = items });
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageGetBitsPerComponent")]
    static int GetBitsPerComponent(IntPtr h) => Obj.From<ImageObj>(h)?.bpc ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageGetColorSpace")]
    static IntPtr GetColorSpace(IntPtr h) => Obj.From<ImageObj>(h) is { } im ? im.Lend(im.cs) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageGetHeight")]
    static int GetHeight(IntPtr h) => Obj.From<ImageObj>(h)?.height ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageGetWidth")]
    static int GetWidth(IntPtr h) => Obj.From<ImageObj>(h)?.width ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageIsBitonal")]
    static int IsBitonal(IntPtr h) => Obj.From<ImageObj>(h)?.IsBitonal == true ? 1 : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageIsColor")]
    static int IsColor(IntPtr h) => Obj.From<ImageObj>(h)?.cs?.IsColor == true ? 1 : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageIsMonochrome")]
    static int IsMonochrome(IntPtr h) => Obj.From<ImageObj>(h)?.cs?.IsMonochrome == true ? 1 : 0;

    static IntPtr Mask(IntPtr h, string key)
    {
        var im = Obj.From<ImageObj>(h);
        if (im == null) return IntPtr.Zero;
        var raw = im.dict.TryGet(NameToken.Create(key), out var t) ? t : null;
        return im.Lend(ImageObj.FromStream(im.doc, im.page, raw));
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageGetMask")]
    static IntPtr GetMask(IntPtr h) => Mask(h, "Mask");

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageGetSMask")]
    static IntPtr GetSMask(IntPtr h) => Mask(h, "SMask");

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageGetSamples")]
    static IntPtr GetSamples(IntPtr h) => Obj.From<ImageObj>(h) is { } im ? im.Sized(im.samples) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageGetCompression")]
    static int GetCompression(IntPtr h) => Obj.From<ImageObj>(h)?.Compression ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageGetObjNumber")]
    static int GetObjNumber(IntPtr h) => Obj.From<ImageObj>(h)?.objNumber ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageConvertToRGB")]
    static int ConvertToRGB(IntPtr h) => Obj.From<ImageObj>(h)?.ConvertToRgb() == true ? 1 : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageChangeOrientation")]
    static int ChangeOrientation(IntPtr h, int orientation) => Obj.From<ImageObj>(h)?.Turn(orientation) == true ? 1 : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageGetResolution")]
    static unsafe float GetResolution(IntPtr h, float* m)
    {
        var im = Obj.From<ImageObj>(h);
        if (im?.placement is not { } r || m == null) return 0;
        var xs = new[] { (r.left, r.bottom), (r.right, r.bottom), (r.right, r.top), (r.left, r.top) }.Select(p => m[0] * p.Item1 + m[2] * p.Item2 + m[4]).ToList();
        float placed = xs.Max() - xs.Min();
        return placed > 0 ? im.width * 72f / placed : 0;
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageStoreW")]
    static int StoreW(IntPtr h, IntPtr fileName, int compression) =>
        Obj.From<ImageObj>(h) is { } im && fileName != IntPtr.Zero ? Obj.WriteFile(fileName, im.Encode(System.IO.Path.GetExtension(Marshal.PtrToStringUni(fileName)), compression)) : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageStoreInMemoryW")]
    static int StoreInMemoryW(IntPtr h, IntPtr extension, int compression)
    {
        var im = Obj.From<ImageObj>(h);
        var data = im?.Encode(Marshal.PtrToStringUni(extension), compression);
        if (data == null) return 0;
        im.stored = data;
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaImageGetImage")]
    static IntPtr GetImage(IntPtr h) => Obj.From<ImageObj>(h) is { } im ? im.Sized(im.stored) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaCSDupObject")]
    static IntPtr CSDupObject(IntPtr h) => Obj.Dup(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaCSFreeObject")]
    static void CSFreeObject(IntPtr h) => Obj.Free(h);

    [UnmanagedCallersOnly(EntryPoint = "ExpaCSGetBaseColorSpace")]
    static IntPtr GetBaseColorSpace(IntPtr h) => Obj.From<ColorSpaceObj>(h) is { } cs ? cs.Lend(cs.baseSpace) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaCSGetColorantName")]
    static IntPtr GetColorantName(IntPtr h, int component)
    {
        var cs = Obj.From<ColorSpaceObj>(h);
        return cs?.colorants != null && component >= 0 && component < cs.colorants.Length ? cs.Utf8(cs.colorants[component]) : IntPtr.Zero;
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaCSGetComponentsPerPixel")]
    static int GetComponentsPerPixel(IntPtr h) => Obj.From<ColorSpaceObj>(h)?.components ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaCSGetHighIndex")]
    static int GetHighIndex(IntPtr h) => Obj.From<ColorSpaceObj>(h)?.highIndex ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaCSIsColor")]
    static int CSIsColor(IntPtr h) => Obj.From<ColorSpaceObj>(h)?.IsColor == true ? 1 : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaCSIsIndexed")]
    static int CSIsIndexed(IntPtr h) => Obj.From<ColorSpaceObj>(h)?.name == "Indexed" ? 1 : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaCSIsMonochrome")]
    static int CSIsMonochrome(IntPtr h) => Obj.From<ColorSpaceObj>(h)?.IsMonochrome == true ? 1 : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaCSGetLookup")]
    static IntPtr GetLookup(IntPtr h) => Obj.From<ColorSpaceObj>(h) is { } cs ? cs.Sized(cs.lookup) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaCSGetName")]
    static IntPtr GetName(IntPtr h) => Obj.From<ColorSpaceObj>(h) is { } cs ? cs.Utf8(cs.name) : IntPtr.Zero;

    [UnmanagedCallersOnly(EntryPoint = "ExpaAlternateArrayGetCount")]
    static int GetCount(IntPtr h) => Obj.From<AlternateArrayObj>(h)?.items.Count ?? 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaAlternateArrayGetElement")]
    static IntPtr GetElement(IntPtr h, int index)
    {
        var a = Obj.From<AlternateArrayObj>(h);
        return a != null && index >= 0 && index < a.items.Count ? a.Lend(a.items[index]) : IntPtr.Zero;
    }

    [UnmanagedCallersOnly(EntryPoint = "ExpaAlternateGetDefaultForPrinting")]
    static int GetDefaultForPrinting(IntPtr h) => Obj.From<AlternateObj>(h)?.defaultForPrinting == true ? 1 : 0;

    [UnmanagedCallersOnly(EntryPoint = "ExpaAlternateGetImage")]
    static IntPtr GetAlternateImage(IntPtr h) => Obj.From<AlternateObj>(h) is { } a ? a.Lend(a.image) : IntPtr.Zero;
}
