/*
 * Implements a COM thumbnail provider that the shell first hands either a file path or an IStream.
 * One of the Initialize methods reads a 64 KiB head and, guided by EstimateNeeded, as much further
 * data as the preview needs, up to 64 MiB, into the shared _data buffer. GetThumbnail then runs
 * FindPreviewOffset on that buffer to pick an image kind and offset, and wraps the bytes in a
 * MemoryStream through BuildRawBmpStream or BuildPreviewStream for GDI+ to decode. The image is
 * scaled to the requested width on a 32bpp ARGB bitmap, made opaque if no sampled pixel has alpha,
 * and returned as an HBITMAP. Initialize must succeed first, and every failure surfaces as an
 * E_FAIL code rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace QualeRia
{
    // ------------------------------------------------------------------ COM interfaces

    [ComImport, Guid("B824B49D-22AC-4161-AC8A-9916E8FA3F7F"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInitializeWithStream
    {
        /// <summary>
        /// PreserveSig makes the HRESULT the plain return value, so the implementations below
        /// return 0 or E_FAIL themselves instead of having the runtime turn failures into
        /// exceptions.
        /// </summary>
        [PreserveSig]
        int Initialize(IStream pstream, uint grfMode);
    }

    [ComImport, Guid("B7D14566-0509-4CCE-A71F-0A554233BD9B"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInitializeWithFile
    {
        [PreserveSig]
        int Initialize([MarshalAs(UnmanagedType.LPWStr)] string pszFilePath, uint grfMode);
    }

    [ComImport, Guid("E357FCCD-A995-4576-B01F-234630154E96"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IThumbnailProvider
    {
        [PreserveSig]
        int GetThumbnail(uint cx, out IntPtr phbmp, out uint pdwAlpha);
    }

    // ------------------------------------------------------------------ Components

    // Shell thumbnail provider. Locates an embedded preview image (JPEG, PNG,
    // BMP, headerless DIB or raw pixels behind a known container header) and
    // draws it onto a transparent ARGB surface at the requested size, handed
    // back to the shell together with WTSAT_ARGB.
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    [Guid("8A7D3C11-2F5B-4E7A-9B41-6C1E2D8F3A55")]
    public class BelvoTiaProvider : IThumbnailProvider, IInitializeWithStream, IInitializeWithFile
    {
        /// <summary>
        /// unchecked is required because the HRESULT literal is larger than int.MaxValue and only
        /// fits as a negative int.
        /// </summary>
        private const int E_FAIL = unchecked((int)0x80004005);
        /// <summary>
        /// Returned through pdwAlpha on every call, telling the shell that the bitmap's alpha
        /// channel is meaningful.
        /// </summary>
        private const int WTSAT_ARGB = 2;

        // Upper bound on the number of bytes read.
        private const int MAX_READ = 64 * 1024 * 1024;
        // Read the container header first, then compute how far we must
        // read for the preview data without buffering the whole file.
        private const int HEAD_READ = 0x10000;
        // Raw scan limit to locate image positions.
        private const int SCAN_LIMIT = 0x4000;

        /// <summary>
        /// FindPreviewOffset sets one of these, and GetThumbnail uses it to choose between
        /// BuildRawBmpStream (the two raw kinds) and BuildPreviewStream (all others).
        /// </summary>
        private const int KIND_NONE = 0, KIND_JPEG = 1, KIND_PNG = 2, KIND_BMP = 3, KIND_DIB = 4, KIND_RAW24 = 5, KIND_RAW32 = 6;

        // Container layout:
        //   +00  "*zbf"                      container magic
        //   +16  u32 LE  3 for the known header variant
        //   +20  u32 LE  length of the embedded preview data
        //   +32  u16 BE  width
        //   +36  u16 BE  height
        //   +38  preview image data
        private const int OFF_PREVIEW_LEN = 20;
        private const int OFF_WIDTH       = 32;
        private const int OFF_HEIGHT      = 36;
        private const int OFF_DATA        = 38;

        /// <summary>
        /// Filled by whichever Initialize overload ran; GetThumbnail reads nothing else, so it
        /// fails while this is null or shorter than 64 bytes.
        /// </summary>
        private byte[] _data;
        private string _filePath;
        private int _rawW, _rawH, _rawBpp;

        // ------------------------------------------------ IInitializeWithStream

        public int Initialize(IStream pstream, uint grfMode)
        {
            try
            {
                if (pstream == null) return E_FAIL;
                _data = ReadStream(pstream);
                // The buffer must hold more than 0x40 bytes, so input of exactly 64 bytes is
                // already rejected here even though GetThumbnail alone would accept it.
                return (_data != null && _data.Length > 0x40) ? 0 : E_FAIL;
            }
            catch { return E_FAIL; }
        }

        // ------------------------------------------------ IInitializeWithFile

        public int Initialize(string pszFilePath, uint grfMode)
        {
            try
            {
                if (string.IsNullOrEmpty(pszFilePath) || !File.Exists(pszFilePath)) return E_FAIL;
                _filePath = pszFilePath;

                // FileShare.ReadWrite lets the file be opened even while another process holds it
                // open for writing.
                using (var f = new FileStream(pszFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long fileLen = f.Length;
                    // Reads at most the first 64 KiB; an empty file gives n = 0 and fails on the
                    // next line.
                    int  n       = (int)Math.Min(fileLen, HEAD_READ);
                    if (n <= 0) return E_FAIL;
                    var head = new byte[n];
                    int got  = ReadFully(f, head, 0, n);
                    if (got <= 0) return E_FAIL;

                    // Only read on into the preview data when we actually need it.
                    long needed = EstimateNeeded(head, got, fileLen);
                    // EstimateNeeded never returns more than the file length or 64 MiB, so the int
                    // casts below cannot overflow.
                    if (needed > got)
                    {
                        var merged = new byte[(int)needed];
                        Array.Copy(head, merged, got);
                        int extra = ReadFully(f, merged, got, (int)needed - got);
                        // If the file ends before the estimate, the buffer is trimmed to the bytes
                        // actually read, so later code never sees zero-filled tail bytes as data.
                        if (got + extra < needed) { Array.Resize(ref merged, got + extra); }
                        _data = merged;
                    }
                    else
                    {
                        // Only shrinks when the stream returned fewer bytes than the file length
                        // suggested.
                        if (got < head.Length) { Array.Resize(ref head, got); }
                        _data = head;
                    }
                }
                return _data.Length > 0x40 ? 0 : E_FAIL;
            }
            catch { return E_FAIL; }
        }

        // ------------------------------------------------ IThumbnailProvider

        public int GetThumbnail(uint cx, out IntPtr phbmp, out uint pdwAlpha)
        {
            // Both out parameters are assigned before anything can fail, so every return path
            // leaves them defined.
            phbmp    = IntPtr.Zero;
            pdwAlpha = WTSAT_ARGB;

            try
            {
                if (_data == null || _data.Length < 0x40) return E_FAIL;

                int kind;
                int offset = FindPreviewOffset(_data, out kind);
                if (offset < 0) return E_FAIL;

                // A width of 0 falls back to 256 and larger requests are capped, e.g. cx = 5000
                // gives 2048.
                int requested = (int)(cx == 0 ? 256 : Math.Min(cx, 2048));

                MemoryStream ms;
                if (kind == KIND_RAW24 || kind == KIND_RAW32)
                {
                    ms = BuildRawBmpStream(_data, kind);
                }
                else
                {
                    ms = BuildPreviewStream(_data, offset, kind);
                }
                if (ms == null) return E_FAIL;

                // The MemoryStream must stay open for as long as the Image exists because GDI+ may
                // read from it lazily; the nested usings dispose img before ms.
                using (ms)
                using (var img = Image.FromStream(ms, false, false))
                {
                    int sw = img.Width, sh = img.Height;
                    if (sw <= 0 || sh <= 0) return E_FAIL;

                    int dw = requested;
                    // The height keeps the source aspect ratio at the requested width, e.g. a
                    // 400x300 preview at 256 gives round(300*256/400) = 192.
                    int dh = (int)Math.Max(1, Math.Round((double)sh * dw / sw));
                    // Very tall previews are clipped to eight times the width, e.g. 2048 rows for
                    // a 256-wide thumbnail, and the image is squeezed into that height.
                    if (dh > requested * 8) { dh = requested * 8; }

                    using (var bmp = new Bitmap(dw, dh, PixelFormat.Format32bppArgb))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.CompositingMode   = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode   = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            g.SmoothingMode     = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            // The surface starts fully transparent, so any alpha in the drawn
                            // result comes from the decoded preview.
                            g.Clear(Color.Transparent);
                            g.DrawImage(img, new Rectangle(0, 0, dw, dh));
                        }
                        ForceOpaqueIfNoAlpha(bmp);
                        // GetHbitmap creates a separate GDI bitmap that outlives bmp; the handle
                        // is handed to the caller through phbmp.
                        phbmp = bmp.GetHbitmap(Color.FromArgb(0, 0, 0, 0));
                    }
                }
                return phbmp != IntPtr.Zero ? 0 : E_FAIL;
            }
            catch
            {
                // Any exception, including one from GDI+ decoding malformed data, yields a null
                // handle and E_FAIL.
                phbmp = IntPtr.Zero;
                return E_FAIL;
            }
        }

        // --------------------------------------------------------------- parsing

        // Given the first chunk of the file, figure out how many bytes we need to
        // read to get the embedded image payload.
        private static long EstimateNeeded(byte[] head, int got, long fileLen)
        {
            // The stream path passes MAX_READ as fileLen, so there the cap is always 64 MiB.
            long max = Math.Min(fileLen, MAX_READ);

            try
            {
                // Container: the u32 at offset 20 is the preview length, and the
                // preview begins at offset 38.
                if (got > OFF_DATA && IsContainer(head))
                {
                    // For a previewLen of 1000 bytes this returns 38 + 1000 + 64 = 1102 bytes,
                    // unless the file is shorter.
                    long previewLen = BitConverter.ToUInt32(head, OFF_PREVIEW_LEN);
                    // A zero length, or one reaching the cap, falls through to reading everything
                    // up to max.
                    if (previewLen > 0 && previewLen < max)
                    {
                        // 38 header + length + trailer padding
                        return Math.Min(max, OFF_DATA + previewLen + 0x40);
                    }
                }
            }
            catch { }

            // Unknown layout: read up to the limit.
            return max;
        }

        /// <summary>
        /// Requiring more than 40 bytes keeps the header fields at offsets 16 through 39 inside the
        /// array for the callers that read them.
        /// </summary>
        private static bool IsContainer(byte[] b)
        {
            // Container magic: "*zbf"
            return b.Length > 40 && b[0] == 0x2a && b[1] == 0x7a && b[2] == 0x62 && b[3] == 0x66;
        }

        // Locate the preview image. Returns -1 if nothing recognisable is found.
        //
        // Strategy: if we identify the container we trust the header width/height
        // at 32/36 and the preview at offset 38. Otherwise we fall back to scanning
        // for image signatures.
        private static int FindPreviewOffset(byte[] b, out int kind)
        {
            kind = KIND_NONE;

            // --- Known, stable offset for "*zbf" containers -----
            if (IsContainer(b))
            {
                // u16 BE width and height at 32 and 36.
                int wFromHdr = (b[OFF_WIDTH] << 8) | b[OFF_WIDTH + 1];
                // Both values are big-endian 16-bit numbers, so they range from 0 to 65535 before
                // the checks below.
                int hFromHdr = (b[OFF_HEIGHT] << 8) | b[OFF_HEIGHT + 1];

                // Value 3 at offset 16 confirms this is the known header variant.
                uint compCount = BitConverter.ToUInt32(b, 16);
                // All of these must hold; otherwise the container is treated like unknown data and
                // the signature scan below runs from offset 0.
                if (compCount == 3 &&
                    wFromHdr >= 1 && hFromHdr >= 1 &&
                    wFromHdr <= SCAN_LIMIT && hFromHdr <= SCAN_LIMIT &&
                    b.Length > OFF_DATA + 8)
                {
                    int off = OFF_DATA;
                    if (b[off] == 0xff && b[off + 1] == 0xd8 && b[off + 2] == 0xff)
                    { kind = KIND_JPEG; return off; }
                    if (b[off] == 0x89 && b[off + 1] == 0x50 && b[off + 2] == 0x4e && b[off + 3] == 0x47)
                    { kind = KIND_PNG; return off; }

                    // Otherwise treat the data as raw pixels: 24bpp first, then
                    // 32bpp, if the pixel data fits.
                    int stride24 = (wFromHdr * 3 + 3) & ~3;
                    // Each 24bpp row is padded to 4 bytes, e.g. width 101 gives 303 rounded up to
                    // 304.
                    long raw24Bytes = (long)stride24 * hFromHdr;
                    int stride32 = wFromHdr * 4;
                    long raw32Bytes = (long)stride32 * hFromHdr;
                    uint previewLen = BitConverter.ToUInt32(b, OFF_PREVIEW_LEN);

                    // For 100x50 pixels raw24Bytes is 15000, so the buffer needs at least 15038
                    // bytes and the length field must be 0 or lie between 14936 and 15064.
                    bool fitsRaw24 = (OFF_DATA + raw24Bytes <= b.Length) &&
                        (previewLen == 0 || ((long)previewLen + 64 >= raw24Bytes && previewLen <= raw24Bytes + 64));
                    if (fitsRaw24)
                    { kind = KIND_RAW24; return off; }

                    bool fitsRaw32 = (OFF_DATA + raw32Bytes <= b.Length) &&
                        (previewLen == 0 || previewLen + 64 >= raw32Bytes);
                    if (fitsRaw32)
                    { kind = KIND_RAW32; return off; }
                }
            }

            // Stopping four bytes short of the end keeps the b[i + 3] reads in range.
            int scanLimit = Math.Min(b.Length - 4, SCAN_LIMIT);

            // At each position JPEG is tested before PNG and BMP, and the lowest matching offset
            // wins.
            for (int i = 0; i < scanLimit; i++)
            {
                // JPEG SOI + first valid marker
                if (b[i] == 0xff && b[i + 1] == 0xd8 && b[i + 2] == 0xff && b[i + 3] >= 0xc0)
                { kind = KIND_JPEG; return i; }

                // PNG signature
                if (b[i] == 0x89 && b[i + 1] == 0x50 && b[i + 2] == 0x4e && b[i + 3] == 0x47)
                { kind = KIND_PNG; return i; }

                // BMP "BM" + plausible file size + zero reserved + plausible pixel offset
                if (b[i] == 0x42 && b[i + 1] == 0x4d && LooksLikeBmpFile(b, i))
                { kind = KIND_BMP; return i; }
            }

            // Raw DIB: headerless BITMAPINFOHEADER + pixels.
            for (int i = 4, limit = Math.Min(b.Length - 40, 0x200); i < limit; i++)
            {
                int total;
                // Headerless DIBs are searched only after no signature was found, and only between
                // offsets 4 and 512.
                if (LooksLikeDib(b, i, out total))
                { kind = KIND_DIB; return i; }
            }

            return -1;
        }

        /// <summary>
        /// Accepts only the byte sizes of the known BMP info-header variants; any other value
        /// rejects the candidate.
        /// </summary>
        private static bool IsValidInfoSize(uint biSize)
        {
            switch (biSize)
            {
                case 40: case 52: case 56: case 64: case 108: case 124:
                    return true;
            }
            return false;
        }

        private static bool LooksLikeBmpFile(byte[] b, int i)
        {
            // 54 bytes covers the 14-byte file header plus a 40-byte info header, so every field
            // read below is in range.
            if (i + 54 > b.Length) return false;
            uint size     = BitConverter.ToUInt32(b, i + 2);
            uint reserved = BitConverter.ToUInt32(b, i + 6);
            uint off      = BitConverter.ToUInt32(b, i + 10);
            uint infoSize = BitConverter.ToUInt32(b, i + 14);
            if (reserved != 0) return false;
            if (!IsValidInfoSize(infoSize)) return false;

            int width  = BitConverter.ToInt32(b, i + 18);
            int height = BitConverter.ToInt32(b, i + 22);
            if (width <= 0   || width  > 32768) return false;
            int ah = Math.Abs(height);
            if (ah <= 0 || ah > 32768)  return false;

            ushort bpp = BitConverter.ToUInt16(b, i + 28);
            switch (bpp)
            {
                case 1: case 4: case 8: case 16: case 24: case 32: break;
                default: return false;
            }

            long rem = b.Length - i;
            if (size != 0)
            {
                if (size < 26 || size > rem) return false;
                // The pixel offset must lie inside the declared file size, e.g. size 5000 with off
                // 6000 is rejected.
                if (off  < 26 || off  > size) return false;
            }
            else
            {
                // With no declared size, the pixel offset is checked against the bytes remaining
                // in the buffer instead.
                if (off < 26 || off > rem) return false;
            }
            return true;
        }

        private static bool LooksLikeDib(byte[] b, int i, out int totalBytes)
        {
            totalBytes = 0;
            if (i + 40 > b.Length) return false;

            uint infoSize = BitConverter.ToUInt32(b, i);
            if (!IsValidInfoSize(infoSize)) return false;
            // The whole info header plus four more bytes must fit in the buffer.
            if (i + (int)infoSize + 4 > b.Length) return false;

            int width  = BitConverter.ToInt32(b, i + 4);
            int height = BitConverter.ToInt32(b, i + 8);
            if (width <= 0 || width  > 32768) return false;
            int ah = Math.Abs(height);
            if (ah <= 0 || ah > 32768) return false;

            ushort bpp = BitConverter.ToUInt16(b, i + 14);
            switch (bpp)
            {
                case 8: case 24: case 32: break;
                default: return false;
            }

            uint comp = BitConverter.ToUInt32(b, i + 16);
            switch (comp)
            {
                case 0: /* BI_RGB */
                case 3: /* BI_BITFIELDS */
                    break;
                default: return false;
            }

            uint clrUsed = BitConverter.ToUInt32(b, i + 32);
            // An explicit colour count wins; otherwise 8bpp implies 256 entries of 4 bytes (1024
            // bytes) and 24 or 32bpp has no palette.
            int paletteBytes = clrUsed > 0 ? (int)clrUsed * 4 : (bpp <= 8 ? (1 << bpp) * 4 : 0);
            // BI_BITFIELDS with a 40-byte header is followed by three 4-byte colour masks.
            int maskBytes    = (comp == 3 && infoSize == 40) ? 12 : 0;

            int pixelOffset = (int)infoSize + paletteBytes + maskBytes;
            // Rows round up to whole 32-bit words, e.g. width 10 at 24bpp gives (240 + 31) / 32 *
            // 4 = 32 bytes.
            int stride      = (width * bpp + 31) / 32 * 4;
            long total      = pixelOffset + (long)stride * ah;

            // The headers, palette and all pixel rows must fit between i and the end of the
            // buffer, and the total must be at least 64 bytes.
            if (total > b.Length - i) return false;
            if (total < 0x40) return false;
            totalBytes = (int)total;
            return true;
        }

        // ------------------------------------------------ image stream builders

        // Wrap the raw top-down 24bpp (4-byte-aligned rows) or 32bpp pixels at
        // offset 38 into a standard BITMAPFILEHEADER/BITMAPINFOHEADER stream so
        // GDI+ accepts it.
        private MemoryStream BuildRawBmpStream(byte[] b, int kind)
        {
            // The dimensions are read again from the header fields that FindPreviewOffset already
            // checked.
            int width  = (b[OFF_WIDTH] << 8) | b[OFF_WIDTH + 1];
            int height = (b[OFF_HEIGHT] << 8) | b[OFF_HEIGHT + 1];
            if (width <= 0 || height <= 0) return null;

            int bpp;
            int stride;
            if (kind == KIND_RAW32)
            {
                bpp    = 32;
                stride = width * 4;
            }
            else
            {
                bpp    = 24;
                stride = ((width * 3) + 3) & ~3;
            }
            // The buffer holds no padding beyond what the stride gives, e.g. 100x50 at 24bpp is
            // 300 * 50 = 15000 bytes.
            int pixelBytes = stride * height;
            if (pixelBytes <= 0) return null;

            _rawW   = width;
            _rawH   = height;
            _rawBpp = bpp;

            // Standard 14-byte BITMAPFILEHEADER + 40-byte BITMAPINFOHEADER.
            var hdr = new byte[54];
            hdr[0] = 0x42; // 'B'
            hdr[1] = 0x4d; // 'M'
            // The file size field counts the 54 header bytes plus the pixel bytes, and the pixels
            // start directly at offset 54.
            BitConverter.GetBytes(54 + pixelBytes).CopyTo(hdr, 2);
            BitConverter.GetBytes(54).CopyTo(hdr, 10);
            BitConverter.GetBytes(40).CopyTo(hdr, 14);
            BitConverter.GetBytes(width).CopyTo(hdr, 18);
            // Negative height = top-down scanlines.
            BitConverter.GetBytes(-height).CopyTo(hdr, 22);
            // One colour plane, as the BMP format requires.
            BitConverter.GetBytes((ushort)1).CopyTo(hdr, 26);
            BitConverter.GetBytes((ushort)bpp).CopyTo(hdr, 28);
            BitConverter.GetBytes(pixelBytes).CopyTo(hdr, 34);
            BitConverter.GetBytes(2835).CopyTo(hdr, 38);  // ~72 DPI
            BitConverter.GetBytes(2835).CopyTo(hdr, 42);

            var ms = new MemoryStream(54 + pixelBytes);
            ms.Write(hdr, 0, 54);
            var pix = new byte[pixelBytes];
            // If the buffer ends early, only the available bytes are copied and the remaining
            // pixels stay zero, so a truncated preview still decodes.
            int have = Math.Max(0, Math.Min(pixelBytes, b.Length - OFF_DATA));
            if (have > 0) Buffer.BlockCopy(b, OFF_DATA, pix, 0, have);

            // Swap the first and third byte (R and B) of every pixel.
            int bytesPerPixel = bpp >> 3;
            // BMP stores each pixel as blue, green, red, so swapping the first and third bytes
            // turns red-first data into that order; a 32bpp fourth byte and row padding stay
            // untouched.
            for (int y = 0; y < height; y++)
            {
                int rowStart = y * stride;
                for (int x = 0; x < width; x++)
                {
                    int pixStart = rowStart + x * bytesPerPixel;
                    byte tmp   = pix[pixStart];
                    pix[pixStart]     = pix[pixStart + 2]; // R
                    pix[pixStart + 2] = tmp;               // B
                }
            }
            ms.Write(pix, 0, pixelBytes);

            // The stream is rewound so that Image.FromStream reads from the BM signature.
            ms.Position = 0;
            return ms;
        }

        // Wrap a raw DIB / direct BMP slice into a valid on-disk .bmp stream so
        // System.Drawing can parse it. For a DIB we prepend a BITMAPFILEHEADER;
        // anything else is streamed as-is.
        private static MemoryStream BuildPreviewStream(byte[] b, int offset, int kind)
        {
            if (kind == KIND_DIB)
            {
                int infoSize      = BitConverter.ToInt32(b, offset);
                ushort bpp        = BitConverter.ToUInt16(b, offset + 14);
                uint comp         = BitConverter.ToUInt32(b, offset + 16);
                uint clrUsed      = BitConverter.ToUInt32(b, offset + 32);
                int paletteBytes  = clrUsed > 0 ? (int)clrUsed * 4 : (bpp <= 8 ? (1 << bpp) * 4 : 0);
                int maskBytes     = (comp == 3 && infoSize == 40) ? 12 : 0;

                // bfOffBits counts from the start of the file, e.g. a 40-byte header with an 8bpp
                // default palette gives 14 + 40 + 1024 = 1078.
                int dataOffset = 14 + infoSize + paletteBytes + maskBytes;
                // The slice runs to the end of the buffer, so any bytes after the DIB are included
                // in the stream and in the size.
                int fileSize   = 14 + (b.Length - offset);

                var bmpHeader = new byte[14];
                bmpHeader[0]  = 0x42;
                bmpHeader[1]  = 0x4d;
                BitConverter.GetBytes(fileSize).CopyTo(bmpHeader,   2);
                BitConverter.GetBytes(dataOffset).CopyTo(bmpHeader, 10);

                var ms = new MemoryStream(fileSize);
                ms.Write(bmpHeader, 0, 14);
                ms.Write(b, offset, b.Length - offset);
                ms.Position = 0;
                return ms;
            }
            // JPEG, PNG and BMP slices are exposed as a read-only view from the offset to the end
            // of the buffer, without copying the bytes.
            return new MemoryStream(b, offset, b.Length - offset, false);
        }

        // If no sampled pixel carries any alpha, force all pixels to opaque so
        // the thumbnail is always visible.
        private static void ForceOpaqueIfNoAlpha(Bitmap bmp)
        {
            BitmapData data = null;
            try
            {
                var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                // Locking in 32bpp ARGB gives bytes in blue, green, red, alpha order, so the alpha
                // of each pixel is at x * 4 + 3.
                data = bmp.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                int stride = data.Stride;
                int bytes  = stride * bmp.Height;
                if (bytes <= 0) return;

                var buf = new byte[bytes];
                Marshal.Copy(data.Scan0, buf, 0, bytes);

                // Sample the alpha channel at a coarse grid instead of every
                // pixel – we only need to know whether any alpha is present.
                bool anyAlpha = false;
                // Only every fourth row and column is sampled, e.g. 3072 samples for 256x192, so
                // alpha that appears only off this grid is overwritten below.
                for (int y = 0; y < bmp.Height && !anyAlpha; y += 4)
                {
                    int row = y * stride;
                    for (int x = 0; x < bmp.Width; x += 4)
                    {
                        if (buf[row + x * 4 + 3] != 0) { anyAlpha = true; break; }
                    }
                }
                if (anyAlpha) return;

                // Sets every alpha byte to 255 and leaves the colour bytes as drawn.
                for (int y = 0; y < bmp.Height; y++)
                {
                    int row = y * stride;
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        buf[row + x * 4 + 3] = 0xff;
                    }
                }
                // The edited copy must be written back before UnlockBits, or the bitmap keeps its
                // old alpha.
                Marshal.Copy(buf, 0, data.Scan0, bytes);
            }
            catch { }
            finally
            {
                // UnlockBits runs even after an exception, so the bitmap is not left locked for
                // GetHbitmap.
                if (data != null) { try { bmp.UnlockBits(data); } catch { } }
            }
        }

        // --------------------------------------------------------- stream I/O

        private static int ReadFully(Stream s, byte[] buf, int offset, int count)
        {
            int got = 0;
            // Stream.Read may return fewer bytes than asked, so reading repeats until count is
            // reached or Read returns 0 at end of stream.
            while (got < count)
            {
                int n = s.Read(buf, offset + got, count - got);
                if (n <= 0) break;
                got += n;
            }
            return got;
        }

        private static byte[] ReadStream(IStream s)
        {
            byte[] initial = new byte[HEAD_READ];
            // Four unmanaged bytes receive the byte count from each IStream.Read call; the buffer
            // is reused for all reads and freed in the finally block.
            IntPtr pcb = Marshal.AllocHGlobal(4);
            try
            {
                int got = ReadStreamInto(s, initial, 0, HEAD_READ, pcb);
                if (got <= 0) return null;

                // The stream length is not queried, so the 64 MiB cap stands in for it when
                // estimating how far to read.
                long needed = EstimateNeeded(initial, got, MAX_READ);
                if (needed <= got)
                {
                    if (got < initial.Length) { Array.Resize(ref initial, got); }
                    return initial;
                }

                var merged = new byte[(int)needed];
                Array.Copy(initial, merged, got);
                int extra = ReadStreamInto(s, merged, got, (int)needed - got, pcb);
                // A stream that ends early leaves the buffer trimmed to what was actually read.
                if (got + extra < needed) { Array.Resize(ref merged, got + extra); }
                return merged;
            }
            finally
            {
                Marshal.FreeHGlobal(pcb);
            }
        }

        private static int ReadStreamInto(IStream s, byte[] buf, int offset, int count, IntPtr pcb)
        {
            int total = 0;
            // IStream.Read writes the byte count into pcb; we loop because it may
            // return partial chunks and stop at end-of-stream.
            while (total < count)
            {
                // Reads in chunks of at most 256 KiB.
                int chunk = Math.Min(0x40000, count - total);
                // The chunk is read into a fresh array because this IStream.Read overload fills
                // its array from the start.
                var temp = new byte[chunk];
                s.Read(temp, chunk, pcb);
                // The count written by IStream.Read, not the requested size, decides how many
                // bytes are copied.
                int n = Marshal.ReadInt32(pcb);
                if (n <= 0) break;
                int copy = Math.Min(n, chunk);
                Array.Copy(temp, 0, buf, offset + total, copy);
                total += copy;
                // A short chunk ends the loop, so the caller gets fewer bytes than count.
                if (copy < chunk) break; // reached EOF
            }
            return total;
        }
    }
}
