/*
 * Tests of the thumbnail provider through the calls the shell makes, and of TestDirect as its
 * users start it. Every preview is a picture with blue on the left and red on the right, so a
 * swapped byte order or a wrong stride shows in the sampled colours.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using QualeRia;
using Xunit;

public class BelvoTiaProviderTests
{
    /// <summary>
    /// HRESULTs come back as int, so 0x80004005 needs unchecked to wrap past int.MaxValue into the
    /// negative int the provider returns.
    /// </summary>
    private const int E_FAIL = unchecked((int)0x80004005);

    // ------------------------------------------------------------ files

    private static Bitmap Picture(int w, int h)
    {
        // The picture is 24bpp, and columns x < w / 2 are blue; for w = 16, columns 0 to 7 are
        // blue and 8 to 15 are red.
        var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                bmp.SetPixel(x, y, x < w / 2 ? Color.Blue : Color.Red);
        return bmp;
    }

    private static byte[] Encoded(ImageFormat format)
    {
        using (var bmp = Picture(16, 8))
        using (var ms = new MemoryStream())
        {
            bmp.Save(ms, format);
            return ms.ToArray();
        }
    }

    // Raw top-down pixels in R,G,B(,X) order, 24bpp rows padded to 4 bytes.
    private static byte[] Raw(int w, int h, int bpp)
    {
        // A 24bpp row is rounded up to a multiple of 4 bytes: w = 2 gives 6 bytes, then (6 + 3) &
        // ~3 = 8. A 32bpp row is always w * 4 and needs no padding.
        int bytesPerPixel = bpp / 8, stride = bpp == 24 ? (w * 3 + 3) & ~3 : w * 4;
        var pix = new byte[stride * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                pix[y * stride + x * bytesPerPixel + (x < w / 2 ? 2 : 0)] = 0xff;
        return pix;
    }

    private static byte[] Container(int w, int h, byte[] preview)
    {
        // The header is 38 bytes, and the preview follows it at offset 38. BitConverter writes the
        // int 3 at offset 16 and the preview length at offset 20 in the machine's byte order.
        var b = new byte[38 + preview.Length];
        new byte[] { 0x2a, 0x7a, 0x62, 0x66 }.CopyTo(b, 0);
        BitConverter.GetBytes(3).CopyTo(b, 16);
        BitConverter.GetBytes(preview.Length).CopyTo(b, 20);
        // Width and height are stored big-endian in two bytes each, and the cast keeps only the
        // low byte; w = 256 gives b[32] = 1 and b[33] = 0.
        b[32] = (byte)(w >> 8); b[33] = (byte)w;
        b[36] = (byte)(h >> 8); b[37] = (byte)h;
        preview.CopyTo(b, 38);
        return b;
    }

    private static byte[] After(int filler, byte[] image)
    {
        var b = new byte[filler + image.Length];
        // The 0x11 filler has no header, so the provider has to find the image by scanning the
        // bytes rather than by reading an offset.
        for (int i = 0; i < filler; i++) b[i] = 0x11;
        image.CopyTo(b, filler);
        return b;
    }

    private static string Write(byte[] content)
    {
        // A new GUID in each name keeps parallel tests from sharing a file, and the .vstyler
        // extension matches what the provider is registered for.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".vstyler");
        File.WriteAllBytes(path, content);
        return path;
    }

    // ------------------------------------------------------------ the shell's part

    private static Bitmap Thumbnail(BelvoTiaProvider p, uint cx)
    {
        IntPtr hbmp; uint alpha;
        // A return of 0 is S_OK. The alpha type is received but not checked.
        Assert.Equal(0, p.GetThumbnail(cx, out hbmp, out alpha));
        return Image.FromHbitmap(hbmp);
    }

    private static Bitmap Thumbnail(byte[] content, uint cx)
    {
        var p = new BelvoTiaProvider();
        // Initialize is given a file path with mode 0, as the shell would pass it; the stream
        // overload is exercised separately.
        Assert.Equal(0, p.Initialize(Write(content), 0));
        return Thumbnail(p, cx);
    }

    // Samples every row a quarter of the way in from each side.
    private static void AssertBlueLeftRedRight(Bitmap bmp)
    {
        // Sampling at a quarter and three quarters of the width keeps clear of the blurred middle
        // seam. The loose limits of 200 and 60 tolerate JPEG loss and scaling while still catching
        // swapped channels or a skewed stride.
        for (int y = 0; y < bmp.Height; y++)
        {
            Color left = bmp.GetPixel(bmp.Width / 4, y), right = bmp.GetPixel(bmp.Width * 3 / 4, y);
            Assert.True(left.B > 200 && left.R < 60 && left.G < 60, "left is " + left + " in row " + y);
            Assert.True(right.R > 200 && right.B < 60 && right.G < 60, "right is " + right + " in row " + y);
        }
    }

    // Explorer hands the provider an IStream; this one reads a byte array and does nothing else.
    private class ArrayStream : IStream
    {
        private readonly byte[] _b;
        private int _pos;
        public ArrayStream(byte[] b) { _b = b; }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            // Reads are clamped to the bytes left in the array; at the end n is 0, which tells the
            // reader the data is exhausted. The count is written only when the caller passes a
            // pointer for it.
            int n = Math.Min(cb, _b.Length - _pos);
            Array.Copy(_b, _pos, pv, 0, n);
            _pos += n;
            if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, n);
        }

        /// <summary>
        /// Every member except Read throws, so a provider that seeks, stats or clones the stream
        /// fails these tests.
        /// </summary>
        public void Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotSupportedException(); }
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { throw new NotSupportedException(); }
        public void SetSize(long libNewSize) { throw new NotSupportedException(); }
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
        public void Commit(int grfCommitFlags) { throw new NotSupportedException(); }
        public void Revert() { throw new NotSupportedException(); }
        public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) { throw new NotSupportedException(); }
        public void Clone(out IStream ppstm) { throw new NotSupportedException(); }
    }

    // ------------------------------------------------------------ TestDirect

    private static string Run(out int exitCode, params string[] args)
    {
        // TestDirect.exe is expected next to the test assembly and is started under mono. The
        // arguments are joined with single spaces and are not quoted.
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestDirect.exe");
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        using (var proc = Process.Start(psi))
        {
            // Standard output is read to the end before WaitForExit, so a full pipe cannot block
            // the child while the test waits on it.
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            exitCode = proc.ExitCode;
            return output.Trim();
        }
    }

    [Fact]
    public void TestDirectWritesThePngAndReportsFailures()
    {
        int code;
        string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        // A 16x8 preview asked for at 128 pixels is scaled by 8, which gives 128x64. Trim in Run
        // removes the trailing newline from the output.
        Assert.Equal("RESULT: OK 128x64", Run(out code, Write(Container(16, 8, Raw(16, 8, 24))), png, "128"));
        Assert.Equal(0, code);
        using (var bmp = new Bitmap(png))
        {
            Assert.Equal(new Size(128, 64), bmp.Size);
            AssertBlueLeftRedRight(bmp);
        }

        // With no arguments TestDirect prints usage and exits with 2; the failure cases that
        // follow exit with 1.
        Assert.Equal("usage: TestDirect <input.vstyler> <out.png> [px]", Run(out code));
        Assert.Equal(2, code);
        Assert.Equal("RESULT: init failed 0x80004005", Run(out code, Path.Combine(Path.GetTempPath(), "missing.vstyler"), png));
        Assert.Equal(1, code);
        // The file holds 200 filler bytes and no image. Initialize accepts it, but no thumbnail is
        // found, and that is reported differently from an init failure.
        Assert.Equal("RESULT: no thumbnail", Run(out code, Write(After(200, new byte[0])), png));
        Assert.Equal(1, code);
    }

    // ------------------------------------------------------------ layouts

    [Theory]
    [InlineData("container jpeg")]
    [InlineData("container png")]
    [InlineData("container raw24")]
    [InlineData("container raw32")]
    [InlineData("scanned jpeg")]
    [InlineData("scanned png")]
    [InlineData("scanned bmp")]
    [InlineData("headerless dib")]
    public void ReadsEachPreviewLayout(string layout)
    {
        byte[] content;
        switch (layout)
        {
            case "container jpeg":  content = Container(16, 8, Encoded(ImageFormat.Jpeg)); break;
            case "container png":   content = Container(16, 8, Encoded(ImageFormat.Png)); break;
            case "container raw24": content = Container(16, 8, Raw(16, 8, 24)); break;
            case "container raw32": content = Container(16, 8, Raw(16, 8, 32)); break;
            case "scanned jpeg":    content = After(100, Encoded(ImageFormat.Jpeg)); break;
            case "scanned png":     content = After(100, Encoded(ImageFormat.Png)); break;
            case "scanned bmp":     content = After(100, Encoded(ImageFormat.Bmp)); break;
            default:
                // A BMP file without its 14-byte file header is a headerless DIB.
                byte[] bmp = Encoded(ImageFormat.Bmp);
                // The DIB starts at the BITMAPINFOHEADER, so the provider has to work out where
                // the pixel data lies without the file header's offset.
                var dib = new byte[bmp.Length - 14];
                Array.Copy(bmp, 14, dib, 0, dib.Length);
                content = After(100, dib);
                break;
        }
        // Every layout holds the same 16x8 picture, so each one must produce a 128x64 thumbnail.
        using (var bmp = Thumbnail(content, 128))
        {
            Assert.Equal(new Size(128, 64), bmp.Size);
            AssertBlueLeftRedRight(bmp);
        }
    }

    [Fact]
    public void StreamGivesTheSameThumbnailAsTheFile()
    {
        byte[] content = Container(16, 8, Raw(16, 8, 24));
        var p = new BelvoTiaProvider();
        // The same bytes go through the IStream overload of Initialize here and through the file
        // overload in Thumbnail(content, 128) below.
        Assert.Equal(0, p.Initialize(new ArrayStream(content), 0));
        using (var fromStream = Thumbnail(p, 128))
        using (var fromFile = Thumbnail(content, 128))
        {
            // The sizes match and every pixel is equal, so the two input paths produce identical
            // output.
            Assert.Equal(fromFile.Size, fromStream.Size);
            for (int y = 0; y < fromFile.Height; y++)
                for (int x = 0; x < fromFile.Width; x++)
                    Assert.Equal(fromFile.GetPixel(x, y), fromStream.GetPixel(x, y));
        }
    }

    // ------------------------------------------------------------ rules

    [Fact]
    public void WidthIsDefaultedCappedAndTallPreviewsClipped()
    {
        byte[] content = Container(16, 8, Raw(16, 8, 24));
        // A width of 0 gives the default of 256, and 5000 is capped at 2048; the 2:1 aspect ratio
        // is kept in both cases. The 2x100 preview at width 16 would be 800 rows tall and is cut
        // to 128.
        using (var bmp = Thumbnail(content, 0)) Assert.Equal(new Size(256, 128), bmp.Size);
        using (var bmp = Thumbnail(content, 5000)) Assert.Equal(new Size(2048, 1024), bmp.Size);
        using (var bmp = Thumbnail(Container(2, 100, Raw(2, 100, 24)), 16)) Assert.Equal(new Size(16, 128), bmp.Size);
    }

    [Fact]
    public void PreviewPastTheFirst64KiBIsReadWhole()
    {
        // 256 x 100 at 24bpp is 76800 bytes, so the last rows lie beyond the 64 KiB head.
        using (var bmp = Thumbnail(Container(256, 100, Raw(256, 100, 24)), 256))
        {
            // Asking for 256, the preview's own width, leaves it unscaled, so each of the 100
            // rows, including those past 64 KiB, has to be read from the file.
            Assert.Equal(new Size(256, 100), bmp.Size);
            AssertBlueLeftRedRight(bmp);
        }
    }

    [Fact]
    public void FailsWithoutInitializeAndOnShortInput()
    {
        IntPtr hbmp; uint alpha;
        // Calling GetThumbnail before Initialize returns E_FAIL and leaves the handle zero, with
        // no bitmap created.
        Assert.Equal(E_FAIL, new BelvoTiaProvider().GetThumbnail(128, out hbmp, out alpha));
        Assert.Equal(IntPtr.Zero, hbmp);

        // A 38-byte header plus 26 preview bytes makes exactly 64 bytes. Both Initialize overloads
        // reject an input of this size.
        byte[] short64 = Container(16, 8, new byte[26]);
        Assert.Equal(64, short64.Length);
        Assert.Equal(E_FAIL, new BelvoTiaProvider().Initialize(Write(short64), 0));
        Assert.Equal(E_FAIL, new BelvoTiaProvider().Initialize(new ArrayStream(short64), 0));
    }
}
