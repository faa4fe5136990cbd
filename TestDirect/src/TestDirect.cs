/*
 * Initializes the thumbnail provider on a theme file, requests one thumbnail at the chosen size
 * and saves the returned bitmap handle as a PNG.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using QualeRia;

// Drives the IThumbnailProvider directly, no COM, so a crash is a
// crash we can read rather than an explorer.exe corpse.
class TestDirect
{
    static int Main(string[] args)
    {
        // Exit codes: 2 for bad usage, 1 for provider failure, 0 for success.
        if (args.Length < 2)
        {
            Console.WriteLine("usage: TestDirect <input.vstyler> <out.png> [px]");
            return 2;
        }
        uint px = 256;
        if (args.Length > 2) px = uint.Parse(args[2]);
        var p = new BelvoTiaProvider();
        int hr = p.Initialize(args[0], 0);
        // Any nonzero HRESULT counts as failure, including success codes such as S_FALSE.
        if (hr != 0)
        {
            Console.WriteLine("RESULT: init failed 0x" + hr.ToString("X8"));
            return 1;
        }
        IntPtr hbmp; uint alpha;
        hr = p.GetThumbnail(px, out hbmp, out alpha);
        if (hr != 0 || hbmp == IntPtr.Zero)
        {
            Console.WriteLine("RESULT: no thumbnail");
            return 1;
        }
        using (Bitmap bmp = Image.FromHbitmap(hbmp))
        {
            bmp.Save(args[1], ImageFormat.Png);
            // Prints the dimensions read back from the bitmap itself rather than the requested px.
            Console.WriteLine("RESULT: OK " + bmp.Width + "x" + bmp.Height);
        }
        return 0;
    }
}
