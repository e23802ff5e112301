/*
 * Stand-in for DirectShowLib, the .NET interop library for DirectShow, which NuGet does not serve
 * here. It is a plain stand-in: it declares only the members PelnoVia Inspector calls, with the
 * real library's names and signatures (HRESULT-returning int methods), so that the real library can
 * replace it on Windows. The interfaces are not [ComImport]: they list only some methods, so they
 * must never be bound to a real COM object's vtable. Mono has no COM, so FilterGraph and
 * CaptureGraphBuilder2 are plain classes that implement the interfaces CameraHelper calls.
 *
 * The video input devices are the camera lines of the device file (stubs/devices.txt, see
 * stubs/Devices/DeviceFile.cs): "camera <W>x<H>[,<W>x<H>...] <name>". A device's moniker binds to
 * a source filter whose capture pin offers those sizes through IAMStreamConfig as VIDEOINFOHEADER
 * media types. The renderer is not rebuilt: the graph's IVideoWindow accepts every call and draws
 * nothing, and IBasicVideo answers the rendered source's current size. IMediaControl accepts Run
 * and Stop; no frame is ever captured.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using PelnoVia.Devices;

namespace DirectShowLib
{
    public class DsDevice : IDisposable
    {
        internal DsDevice(IMoniker mon, string name, string devicePath) { Mon = mon; Name = name; DevicePath = devicePath; }
        public IMoniker Mon { get; private set; }
        public string Name { get; }
        public string DevicePath { get; }

        /// <summary>The camera lines of the device file, read again at each call, in their order;
        /// the i-th one has the device path "camera:i". No other category has devices here.</summary>
        public static DsDevice[] GetDevicesOfCat(Guid FilterCategory)
        {
            if (FilterCategory != DirectShowLib.FilterCategory.VideoInputDevice) return new DsDevice[0];
            return DeviceFile.Lines("camera", 1).Select((line, i) => new DsDevice(new CameraMoniker(line[0]), line[1], "camera:" + i)).ToArray();
        }

        public void Dispose() { Mon = null; }
    }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }
    }

    public static class DsUtils
    {
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType == null) return;
            if (mediaType.formatSize != 0) Marshal.FreeCoTaskMem(mediaType.formatPtr);
            if (mediaType.unkPtr != IntPtr.Zero) Marshal.Release(mediaType.unkPtr);
            mediaType.formatSize = 0;
            mediaType.formatPtr = IntPtr.Zero;
            mediaType.unkPtr = IntPtr.Zero;
        }
    }

    public static class FilterCategory { public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86"); }
    public static class PinCategory
    {
        public static readonly Guid Capture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid Preview = new Guid("fb6c4282-0353-11d1-905f-0000c0cc16ba");
    }
    public static class MediaType { public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71"); }
    public static class FormatType { public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a"); }

    [Flags] public enum WindowStyle { ClipChildren = 0x02000000, ClipSiblings = 0x04000000, Child = 0x40000000 }
    public enum OABool { False = 0, True = -1 }

    /// <summary>The filter graph, with the video of the source whose stream was rendered.</summary>
    [Guid("e436ebb3-524f-11ce-9f53-0020af0ba770")]
    public class FilterGraph : IFilterGraph2, IMediaControl, IVideoWindow, IBasicVideo
    {
        internal CameraSource Rendered;

        /// <summary>Binds the moniker to its source filter, as DirectShow does.</summary>
        int IFilterGraph2.AddSourceFilterForMoniker(IMoniker pMoniker, IBindCtx pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter)
        {
            var iid = typeof(IBaseFilter).GUID;
            pMoniker.BindToObject(pCtx, null, ref iid, out var filter);
            ppFilter = (IBaseFilter)filter;
            return 0;
        }

        int IMediaControl.Run() => 0;
        int IMediaControl.Stop() => 0;
        int IVideoWindow.put_WindowStyle(WindowStyle WindowStyle) => 0;
        int IVideoWindow.put_Visible(OABool Visible) => 0;
        int IVideoWindow.put_Owner(IntPtr hwnd) => 0;
        int IVideoWindow.SetWindowPosition(int Left, int Top, int Width, int Height) => 0;

        int IBasicVideo.GetVideoSize(out int pWidth, out int pHeight)
        {
            pWidth = Rendered.Current.Width;
            pHeight = Rendered.Current.Height;
            return 0;
        }
    }

    [Guid("BF87B6E1-8C27-11d0-B3F0-00AA003761C5")]
    public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
    {
        FilterGraph graph;

        int ICaptureGraphBuilder2.SetFiltergraph(IGraphBuilder pfg) { graph = (FilterGraph)pfg; return 0; }

        /// <summary>The source has a capture pin only, as many webcams do: a preview pin is not found
        /// (E_FAIL).</summary>
        int ICaptureGraphBuilder2.FindInterface(Guid pCategory, Guid pType, IBaseFilter pbf, Guid riid, out object ppint)
        {
            ppint = pCategory == PinCategory.Capture && riid == typeof(IAMStreamConfig).GUID ? pbf : null;
            return ppint == null ? unchecked((int)0x80004005) : 0;
        }

        int ICaptureGraphBuilder2.RenderStream(Guid PinCategory, Guid MediaType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer)
        {
            graph.Rendered = (CameraSource)pSource;
            return 0;
        }
    }

    /// <summary>A camera line's moniker: it binds to that device's source filter, made from the line's
    /// sizes. No other IMoniker method is called, and none is implemented.</summary>
    sealed class CameraMoniker : IMoniker
    {
        readonly string sizes;
        internal CameraMoniker(string sizes) { this.sizes = sizes; }

        public void BindToObject(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riidResult, out object ppvResult) =>
            ppvResult = new CameraSource(sizes.Split(',').Select(size => size.Split('x')).Select(size => new Size(int.Parse(size[0], CultureInfo.InvariantCulture), int.Parse(size[1], CultureInfo.InvariantCulture))).ToArray());

        public void GetClassID(out Guid pClassID) => throw new NotImplementedException();
        public int IsDirty() => throw new NotImplementedException();
        public void Load(IStream pStm) => throw new NotImplementedException();
        public void Save(IStream pStm, bool fClearDirty) => throw new NotImplementedException();
        public void GetSizeMax(out long pcbSize) => throw new NotImplementedException();
        public void BindToStorage(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riid, out object ppvObj) => throw new NotImplementedException();
        public void Reduce(IBindCtx pbc, int dwReduceHowFar, ref IMoniker ppmkToLeft, out IMoniker ppmkReduced) => throw new NotImplementedException();
        public void ComposeWith(IMoniker pmkRight, bool fOnlyIfNotGeneric, out IMoniker ppmkComposite) => throw new NotImplementedException();
        public void Enum(bool fForward, out IEnumMoniker ppenumMoniker) => throw new NotImplementedException();
        public int IsEqual(IMoniker pmkOtherMoniker) => throw new NotImplementedException();
        public void Hash(out int pdwHash) => throw new NotImplementedException();
        public int IsRunning(IBindCtx pbc, IMoniker pmkToLeft, IMoniker pmkNewlyRunning) => throw new NotImplementedException();
        public void GetTimeOfLastChange(IBindCtx pbc, IMoniker pmkToLeft, out System.Runtime.InteropServices.ComTypes.FILETIME pFileTime) => throw new NotImplementedException();
        public void Inverse(out IMoniker ppmk) => throw new NotImplementedException();
        public void CommonPrefixWith(IMoniker pmkOther, out IMoniker ppmkPrefix) => throw new NotImplementedException();
        public void RelativePathTo(IMoniker pmkOther, out IMoniker ppmkRelPath) => throw new NotImplementedException();
        public void GetDisplayName(IBindCtx pbc, IMoniker pmkToLeft, out string ppszDisplayName) => throw new NotImplementedException();
        public void ParseDisplayName(IBindCtx pbc, IMoniker pmkToLeft, string pszDisplayName, out int pchEaten, out IMoniker ppmkOut) => throw new NotImplementedException();
        public int IsSystemMoniker(out int pdwMksys) => throw new NotImplementedException();
    }

    struct Size
    {
        public readonly int Width, Height;
        public Size(int width, int height) { Width = width; Height = height; }
    }

    /// <summary>A camera's source filter, whose capture pin offers the line's sizes as uncompressed
    /// YUY2 VIDEOINFOHEADER types and starts at the first of them.</summary>
    sealed class CameraSource : IBaseFilter, IAMStreamConfig
    {
        static readonly Guid YUY2 = new Guid("32595559-0000-0010-8000-00AA00389B71");
        readonly Size[] sizes;
        internal Size Current;
        internal CameraSource(Size[] sizes) { this.sizes = sizes; Current = sizes[0]; }

        public int GetFormat(out AMMediaType pmt) { pmt = Type(Current); return 0; }

        /// <summary>Takes an offered size; any other is VFW_E_INVALIDMEDIATYPE.</summary>
        public int SetFormat(AMMediaType pmt)
        {
            var header = (VideoInfoHeader)Marshal.PtrToStructure(pmt.formatPtr, typeof(VideoInfoHeader));
            var offered = sizes.Where(s => s.Width == header.BmiHeader.Width && s.Height == Math.Abs(header.BmiHeader.Height)).ToArray();
            if (offered.Length == 0) return unchecked((int)0x80040200);
            Current = offered[0];
            return 0;
        }

        /// <summary>The size given is that of VIDEO_STREAM_CONFIG_CAPS, which is left as the caller
        /// gives it.</summary>
        public int GetNumberOfCapabilities(out int piCount, out int piSize) { piCount = sizes.Length; piSize = 128; return 0; }

        public int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC)
        {
            ppmt = iIndex >= 0 && iIndex < sizes.Length ? Type(sizes[iIndex]) : null;
            return ppmt == null ? 1 : 0;
        }

        /// <summary>A media type whose format block is allocated with CoTaskMem, for
        /// DsUtils.FreeAMMediaType to free.</summary>
        static AMMediaType Type(Size size)
        {
            var bytes = size.Width * size.Height * 2;
            var header = new VideoInfoHeader
            {
                SrcRect = new DsRect(),
                TargetRect = new DsRect(),
                AvgTimePerFrame = 333333,
                BmiHeader = new BitmapInfoHeader { Size = Marshal.SizeOf(typeof(BitmapInfoHeader)), Width = size.Width, Height = size.Height, Planes = 1, BitCount = 16, Compression = BitConverter.ToInt32(YUY2.ToByteArray(), 0), ImageSize = bytes },
            };
            var type = new AMMediaType { majorType = MediaType.Video, subType = YUY2, fixedSizeSamples = true, sampleSize = bytes, formatType = FormatType.VideoInfo, formatSize = Marshal.SizeOf(typeof(VideoInfoHeader)) };
            type.formatPtr = Marshal.AllocCoTaskMem(type.formatSize);
            Marshal.StructureToPtr(header, type.formatPtr, false);
            return type;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        [MarshalAs(UnmanagedType.Bool)] public bool fixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)] public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr unkPtr;
        public int formatSize;
        public IntPtr formatPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class DsRect { public int left, top, right, bottom; }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, ImageSize, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public DsRect SrcRect;
        public DsRect TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader;
    }

    [Guid("56a86895-0ad4-11ce-b03a-0020af0ba770")] public interface IBaseFilter { }
    [Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770")] public interface IGraphBuilder { }

    [Guid("36b73882-c2c8-11cf-8b46-00805f6cef60")]
    public interface IFilterGraph2 : IGraphBuilder
    {
        [PreserveSig] int AddSourceFilterForMoniker([In] IMoniker pMoniker, [In] IBindCtx pCtx, [In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFilterName, [Out] out IBaseFilter ppFilter);
    }

    [Guid("93E5A4E0-2D50-11d2-ABFA-00A0C9C6E38D")]
    public interface ICaptureGraphBuilder2
    {
        [PreserveSig] int SetFiltergraph([In] IGraphBuilder pfg);
        [PreserveSig] int FindInterface([In, MarshalAs(UnmanagedType.LPStruct)] Guid pCategory, [In, MarshalAs(UnmanagedType.LPStruct)] Guid pType, [In] IBaseFilter pbf, [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid, [Out, MarshalAs(UnmanagedType.IUnknown)] out object ppint);
        [PreserveSig] int RenderStream([In, MarshalAs(UnmanagedType.LPStruct)] Guid PinCategory, [In, MarshalAs(UnmanagedType.LPStruct)] Guid MediaType, [In, MarshalAs(UnmanagedType.IUnknown)] object pSource, [In] IBaseFilter pfCompressor, [In] IBaseFilter pfRenderer);
    }

    [Guid("C6E13340-30AC-11d0-A18C-00A0C9118956")]
    public interface IAMStreamConfig
    {
        [PreserveSig] int SetFormat([In, MarshalAs(UnmanagedType.LPStruct)] AMMediaType pmt);
        [PreserveSig] int GetFormat([Out] out AMMediaType pmt);
        [PreserveSig] int GetNumberOfCapabilities([Out] out int piCount, [Out] out int piSize);
        [PreserveSig] int GetStreamCaps([In] int iIndex, [Out] out AMMediaType ppmt, [In] IntPtr pSCC);
    }

    [Guid("56a868b4-0ad4-11ce-b03a-0020af0ba770")]
    public interface IVideoWindow
    {
        [PreserveSig] int put_WindowStyle([In] WindowStyle WindowStyle);
        [PreserveSig] int put_Visible([In] OABool Visible);
        [PreserveSig] int put_Owner([In] IntPtr hwnd);
        [PreserveSig] int SetWindowPosition([In] int Left, [In] int Top, [In] int Width, [In] int Height);
    }

    [Guid("56a868b5-0ad4-11ce-b03a-0020af0ba770")]
    public interface IBasicVideo
    {
        [PreserveSig] int GetVideoSize([Out] out int pWidth, [Out] out int pHeight);
    }

    [Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770")]
    public interface IMediaControl
    {
        [PreserveSig] int Run();
        [PreserveSig] int Stop();
    }
}
