/*
 * Captures single frames of one window through Windows Graphics Capture and returns its client
 * area as a BGR OpenCV image. The constructor builds a hardware Direct3D 11 device, wraps it for
 * WinRT, creates a capture item for the window handle and starts a two-buffer free-threaded frame
 * pool session. Each Capture call drains queued frames and waits for one stamped no earlier than
 * the call. It then copies that frame through a reusable CPU-readable staging texture and crops it
 * using the window's DWM extended frame bounds. The pool and staging texture are rebuilt whenever
 * the frame content size changes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using GameVisionAssist.Services;
using OpenCvSharp;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace ScumAssist.WindowCapture;

/// <summary>
/// 基于 Windows.Graphics.Capture 的窗口捕获；系统负责获取目标窗口已合成的帧，
/// 不再把屏幕上的游戏窗口/HUD 混入客户区截图。
/// </summary>
public sealed class WgcCapture : IDisposable
{
    /// <summary>
    /// The SharpDX device performs the GPU-to-staging copies, and its WinRT wrapper is what the
    /// frame pool is created and recreated with.
    /// </summary>
    private readonly Device _device; private readonly IDirect3DDevice _winrtDevice; private readonly GraphicsCaptureItem _item;
    /// <summary>
    /// _size holds the size the pool was last built for; _staging is created lazily at the frame
    /// texture size and dropped whenever _size changes.
    /// </summary>
    private readonly Direct3D11CaptureFramePool _pool; private readonly GraphicsCaptureSession _session; private Texture2D? _staging; private Windows.Graphics.SizeInt32 _size;
    private readonly nint _hwnd;
    [DllImport("combase.dll", CharSet = CharSet.Unicode)] private static extern int WindowsCreateString(string source, int length, out nint result);
    [DllImport("combase.dll")] private static extern int WindowsDeleteString(nint value);
    [DllImport("combase.dll")] private static extern int RoGetActivationFactory(nint name, ref Guid iid, out nint factory);
    [DllImport("d3d11.dll")] private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint device, out nint result);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint window, int attribute, out NativeRect result, int size);

    /// <summary>
    /// Stopwatch-tick timestamp of the last frame Capture returned; it stays 0 until a capture
    /// succeeds.
    /// </summary>
    public long LastFrameTimestamp { get; private set; }
    public WgcCapture(nint hwnd)
    {
        if (!GraphicsCaptureSession.IsSupported()) throw new NotSupportedException("Windows Graphics Capture 不可用");
        _hwnd = hwnd;
        _device = new Device(DriverType.Hardware, DeviceCreationFlags.BgraSupport);
        try
        {
            using var dxgi = _device.QueryInterface<SharpDX.DXGI.Device>();
            // Wraps the DXGI interface of the SharpDX device as a WinRT IDirect3DDevice; the raw
            // out pointer is released once it has been wrapped.
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var graphicsDevice));
            try { _winrtDevice = MarshalInterface<IDirect3DDevice>.FromAbi(graphicsDevice); }
            finally { Marshal.Release(graphicsDevice); }

            _item = CreateItem(hwnd);
            _size = _item.Size;
            // Two buffers at the item's current size; if the window is later resized, Capture
            // recreates the pool.
            _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _size);
            _session = _pool.CreateCaptureSession(_item);
            _session.IsCursorCaptureEnabled = false;
            _session.StartCapture();
        }
        catch
        {
            // Fields not yet assigned are still null, so the null-conditional calls skip them
            // before the exception is rethrown.
            _session?.Dispose(); _pool?.Dispose(); _winrtDevice?.Dispose(); _device.Dispose(); throw;
        }
    }

    public Mat Capture(int clientLeft, int clientTop, int clientWidth, int clientHeight, int timeoutMs)
    {
        // Frames with a system-relative time earlier than this moment are skipped, so nothing
        // queued before the call is returned.
        var minimum = Stopwatch.GetTimestamp();
        while (_pool.TryGetNextFrame() is { } stale) stale.Dispose();
        var timeout = Stopwatch.StartNew();
        while (timeout.ElapsedMilliseconds < timeoutMs)
        {
            using var frame = _pool.TryGetNextFrame();
            if (frame == null)
            {
                // Short poll while no frame is ready; the loop ends with a TimeoutException once
                // timeoutMs elapses.
                Thread.Sleep(2);
                continue;
            }
            // Converts seconds to Stopwatch ticks for comparison with minimum, e.g. 2.5 s at a
            // frequency of 10,000,000 Hz becomes 25,000,000.
            var frameTimestamp = (long)(frame.SystemRelativeTime.TotalSeconds * Stopwatch.Frequency);
            if (frameTimestamp < minimum) continue;
            // The frame no longer matches the pool size, so the pool and staging texture are
            // rebuilt and the loop waits for a frame at the new size.
            if (frame.ContentSize.Width != _size.Width || frame.ContentSize.Height != _size.Height)
            {
                _size = frame.ContentSize; _staging?.Dispose(); _staging = null;
                _pool.Recreate(_winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _size);
                continue;
            }
            // Reaches the frame's underlying D3D11 texture through the surface's DXGI access
            // interface; gpuTexture is disposed in the outer finally.
            var access = frame.Surface.As<IDirect3DDxgiInterfaceAccess>();
            var textureId = typeof(Texture2D).GUID; access.GetInterface(ref textureId, out var textureAbi);
            var gpuTexture = new Texture2D(textureAbi);
            try
            {
                _staging ??= new Texture2D(_device, new Texture2DDescription
                {
                    Width = gpuTexture.Description.Width, Height = gpuTexture.Description.Height, MipLevels = 1, ArraySize = 1,
                    Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0), Usage = ResourceUsage.Staging,
                    CpuAccessFlags = CpuAccessFlags.Read, BindFlags = BindFlags.None, OptionFlags = ResourceOptionFlags.None
                });
                // Copies the GPU frame into the staging texture, which matches its size and allows
                // CPU reads.
                _device.ImmediateContext.CopyResource(gpuTexture, _staging);
                var box = _device.ImmediateContext.MapSubresource(_staging, 0, MapMode.Read, MapFlags.None);
                try
                {
                    // Bounds are read for every frame, so the crop follows window moves;
                    // ClientCrop subtracts their top-left from the client position.
                    Marshal.ThrowExceptionForHR(DwmGetWindowAttribute(_hwnd, 9 /* DWMWA_EXTENDED_FRAME_BOUNDS */, out var frameBounds, Marshal.SizeOf<NativeRect>()));
                    var crop = WindowCaptureGeometry.ClientCrop(clientLeft, clientTop, clientWidth, clientHeight,
                        frameBounds.Left, frameBounds.Top, frame.ContentSize.Width, frame.ContentSize.Height);
                    // Wraps the mapped memory without copying, stepping rows by RowPitch, which
                    // can exceed width times four; it is valid only until Unmap.
                    using var bgra = Mat.FromPixelData(_staging.Description.Height, _staging.Description.Width, MatType.CV_8UC4, box.DataPointer, box.RowPitch);
                    using var desiredClient = new Mat(bgra, crop);
                    // CvtColor writes into a Mat that owns its own pixels, so the result stays
                    // valid after the staging texture is unmapped.
                    var result = new Mat(); Cv2.CvtColor(desiredClient, result, ColorConversionCodes.BGRA2BGR);
                    LastFrameTimestamp = frameTimestamp;
                    return result;
                }
                finally { _device.ImmediateContext.UnmapSubresource(_staging, 0); }
            }
            finally { gpuTexture?.Dispose(); }
        }
        // Reached when no usable frame arrives in time, including when timeoutMs is zero or
        // negative.
        throw new TimeoutException("窗口捕获未在限时内返回新帧；未回退到带 HUD 的桌面截图");
    }

    public void Dispose() { _session.Dispose(); _pool.Dispose(); _staging?.Dispose(); _winrtDevice?.Dispose(); _device.Dispose(); }
    /// <summary>
    /// Creates the capture item through the IGraphicsCaptureItemInterop activation factory; the
    /// HSTRING and raw COM pointers are released in finally whether or not creation succeeds.
    /// </summary>
    private static GraphicsCaptureItem CreateItem(nint hwnd)
    {
        Marshal.ThrowExceptionForHR(WindowsCreateString("Windows.Graphics.Capture.GraphicsCaptureItem", "Windows.Graphics.Capture.GraphicsCaptureItem".Length, out var name));
        nint factory = 0, abi = 0;
        try
        {
            var interopId = typeof(IGraphicsCaptureItemInterop).GUID;
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(name, ref interopId, out factory));
            var interop = (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factory);
            try
            {
                // Interface ID requested from CreateForWindow for the returned item.
                var itemId = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
                abi = interop.CreateForWindow(hwnd, ref itemId);
            }
            finally { Marshal.ReleaseComObject(interop); }
            // FromAbi wraps the pointer, and the raw reference from CreateForWindow is still
            // released in finally.
            return GraphicsCaptureItem.FromAbi(abi);
        }
        finally
        {
            if (abi != 0) Marshal.Release(abi);
            if (factory != 0) Marshal.Release(factory);
            WindowsDeleteString(name);
        }
    }

    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess { void GetInterface(ref Guid iid, out nint pointer); }
    /// <summary>
    /// Methods are bound in vtable order, so CreateForMonitor must stay declared after
    /// CreateForWindow even though only CreateForWindow is called.
    /// </summary>
    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop { nint CreateForWindow(nint window, ref Guid iid); nint CreateForMonitor(nint monitor, ref Guid iid); }
    /// <summary>
    /// Four ints in Win32 RECT order, as DwmGetWindowAttribute fills them.
    /// </summary>
    private struct NativeRect { public int Left, Top, Right, Bottom; }
}
