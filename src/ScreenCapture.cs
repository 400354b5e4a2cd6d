/*
 * Finds the first visible main window among the listed processes and grabs one frame of the
 * adapter's first output through DXGI desktop duplication. It crops that frame to the window's
 * rectangle, scales it down to at most 1280 pixels wide and encodes it at JPEG quality 60. The
 * Direct3D device, the duplication and the frame are created and released inside each capture
 * call, so nothing carries over between calls.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace norroVex;

// Captures the screen region covered by the visible game window as a downscaled JPEG.
public static class ScreenCapture
{
    /// <summary>
    /// Names are matched without an extension, and list order decides which window wins when
    /// several processes are running.
    /// </summary>
    static readonly string[] GameProcessNames = { "hl2mp_win64", "hl2mp", "hl2_win64", "hl2" };
    const int MaxWidth = 1280;
    const long JpegQuality = 60;

    /// <summary>True only when a hl2mp/hl2 process is up.</summary>
    public static bool IsGameRunning()
    {
        foreach (var name in GameProcessNames)
        {
            // An exception for one name is ignored and the next name is tried.
            try { if (Process.GetProcessesByName(name).Length > 0) return true; }
            catch { /* ignore */ }
        }
        return false;
    }

    /// <summary>Captures the desktop area under the visible game window; false when no game
    /// window is up or the capture fails.</summary>
    public static bool TryCaptureGameRegion(out byte[] jpeg)
    {
        jpeg = Array.Empty<byte>();
        try
        {
            if (!TryGetGameRect(out var gx, out var gy, out var gw, out var gh)) return false;
            // Windows under 16 pixels on either side are rejected before any capture work is done.
            if (gw < 16 || gh < 16) return false;
            using var full = CapturePrimaryDesktop();
            if (full == null) return false;
            // The window rect is clamped to the captured output, on every side. For example, a
            // window at (-8,-8) sized 1936x1096 on a 1920x1080 desktop becomes (0,0) 1920x1080, and
            // one at (-100,0) sized 800x600 becomes (0,0) 700x600.
            int x = Math.Max(0, gx), y = Math.Max(0, gy);
            int w = Math.Min(gx + gw - x, full.Width - x), h = Math.Min(gy + gh - y, full.Height - y);
            // A window lying wholly or mostly outside the captured output leaves too small a
            // rectangle and fails here.
            if (w < 16 || h < 16) return false;
            using var cropped = full.Clone(new Rectangle(x, y, w, h), full.PixelFormat);
            using var scaled = Downscale(cropped, MaxWidth);
            jpeg = EncodeJpeg(scaled, JpegQuality);
            return jpeg.Length > 0;
        }
        catch { return false; }
    }

    /// <summary>Bounds of the first visible top-level window of any known game process.</summary>
    static bool TryGetGameRect(out int x, out int y, out int w, out int h)
    {
        x = y = w = h = 0;
        foreach (var name in GameProcessNames)
        {
            // The first process with a visible main window and a readable rectangle wins.
            // GetWindowRect gives the window's outer bounds in screen coordinates.
            foreach (var p in Process.GetProcessesByName(name))
            {
                var hWnd = p.MainWindowHandle;
                if (hWnd == IntPtr.Zero || !IsWindowVisible(hWnd)) continue;
                if (!GetWindowRect(hWnd, out var r)) continue;
                x = r.Left; y = r.Top; w = r.Right - r.Left; h = r.Bottom - r.Top;
                return true;
            }
        }
        return false;
    }

    // ---- DXGI desktop duplication ----

    static Bitmap? CapturePrimaryDesktop()
    {
        ID3D11Device? device = null;
        ID3D11DeviceContext? ctx = null;
        IDXGIOutputDuplication? dup = null;
        try
        {
            // Needs a hardware device at feature level 11.0 with BGRA support. Any failure here or
            // below is caught and returns null.
            D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                new[] { Vortice.Direct3D.FeatureLevel.Level_11_0 }, out device, out ctx);
            using var dxgiDevice = device.QueryInterface<IDXGIDevice>();
            using var adapter = dxgiDevice.GetAdapter();
            // Only output 0 of the device's adapter is captured, and its desktop coordinates set
            // the bitmap size.
            var r = adapter.EnumOutputs(0, out var output);
            if (r.Failure || output == null) return null;
            using var output1 = output.QueryInterface<IDXGIOutput1>();
            var bounds = output.Description.DesktopCoordinates;
            int w = bounds.Right - bounds.Left, h = bounds.Bottom - bounds.Top;
            output.Dispose();
            dup = output1.DuplicateOutput(device);

            // first frame can legitimately time out — try a few acquisitions before giving up
            IDXGIResource? resource = null;
            // Makes up to eight 200 ms waits, about 1.6 seconds at most. A failed attempt releases
            // the frame before retrying.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                var ar = dup.AcquireNextFrame(200, out var _, out resource);
                if (ar.Success && resource != null) break;
                resource?.Dispose(); resource = null;
                dup.ReleaseFrame();
            }
            if (resource == null) return null;

            using var _ = resource;
            using var frameTex = resource.QueryInterface<ID3D11Texture2D>();
            var desc = frameTex.Description;
            // The frame texture is not CPU-readable, so a staging copy with the same size and
            // format is made and mapped instead.
            desc.Usage = ResourceUsage.Staging;
            desc.CPUAccessFlags = CpuAccessFlags.Read;
            desc.BindFlags = BindFlags.None;
            desc.MiscFlags = ResourceOptionFlags.None;
            using var staging = device.CreateTexture2D(desc);
            ctx.CopyResource(staging, frameTex);
            var mapped = ctx.Map(staging, 0, MapMode.Read);
            try
            {
                var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // Rows are copied one at a time because RowPitch can exceed w * 4 bytes and
                    // the bitmap stride can differ from it. The copy assumes four bytes per pixel
                    // in the byte order of 32-bit ARGB bitmaps.
                    int rowBytes = w * 4;
                    for (int row = 0; row < h; row++)
                    {
                        var src = mapped.DataPointer + row * (int)mapped.RowPitch;
                        CopyMemory(data.Scan0 + row * data.Stride, src, rowBytes);
                    }
                }
                finally { bmp.UnlockBits(data); }
                return bmp;
            }
            finally { ctx.Unmap(staging, 0); }
        }
        catch { return null; }
        finally
        {
            // The finally releases any frame still held; when no frame is held, ReleaseFrame
            // returns an error result, which is ignored.
            try { dup?.ReleaseFrame(); } catch { /* may not hold a frame */ }
            // Objects are disposed in reverse order of creation.
            dup?.Dispose();
            ctx?.Dispose();
            device?.Dispose();
        }
    }

    static Bitmap Downscale(Bitmap src, int maxWidth)
    {
        // A clone is returned even when no scaling is needed, so the caller can dispose the result
        // and its source independently. Otherwise a 1920x1080 source scales to 1280x720.
        if (src.Width <= maxWidth) return (Bitmap)src.Clone();
        int nw = maxWidth, nh = (int)Math.Round(src.Height * ((double)maxWidth / src.Width));
        // The 24-bit RGB format drops alpha, which JPEG cannot store.
        var dst = new Bitmap(nw, nh, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(dst))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, 0, 0, nw, nh);
        }
        return dst;
    }

    static byte[] EncodeJpeg(Bitmap bmp, long quality)
    {
        var jpegCodec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
            .FirstOrDefault(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        using var ms = new MemoryStream();
        // When no JPEG encoder is found, the default JPEG save is used and the quality setting is
        // not applied.
        if (jpegCodec != null)
        {
            using var ep = new System.Drawing.Imaging.EncoderParameters(1);
            ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            bmp.Save(ms, jpegCodec, ep);
        }
        else bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
        return ms.ToArray();
    }

    // ---- P/Invoke ----

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr hWnd, out RECT r);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr hWnd);

    /// <summary>
    /// RtlMoveMemory copies count bytes from src to dst and checks no bounds.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
    static extern void CopyMemory(IntPtr dst, IntPtr src, int count);
}
