/*
 * Encodes Direct3D 11 textures into an H.264 file through a Media Foundation sink writer that
 * shares the caller's device via a DXGI device manager. The constructor fixes the output format
 * and negotiates an input format. Write then feeds each texture as a timed sample, and starts the
 * writer on its first call. Write and Finish share one lock and the started/finished flags, so
 * once Finish has run, later writes are ignored.
 */
using System;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.MediaFoundation;
using SharpGen.Runtime;

namespace PririRio.Capture;

internal sealed class Encoder : IDisposable
{
    /// <summary>
    /// Media Foundation attribute keys and format subtypes, declared here under their API names and
    /// used as keys or values on the attribute stores and media types below.
    /// </summary>
    static readonly Guid MF_SINK_WRITER_D3D_MANAGER = new("ec822da2-e1e9-4b29-a0d8-563c719f5269");
    static readonly Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new("a634a91c-822b-41b9-a494-4de4643612b0");
    static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    static readonly Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    static readonly Guid MF_MT_MAX_KEYFRAME_SPACING = new("c16eb52b-73a1-476f-8d62-839d6a020652");
    static readonly Guid CODECAPI_AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    static readonly Guid CODECAPI_AVEncMPVDefaultBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    static readonly Guid CODECAPI_AVLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
    static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00AA00389B71");
    static readonly Guid MFVideoFormat_ARGB32 = new("00000015-0000-0010-8000-00AA00389B71");
    static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00AA00389B71");
    static readonly Guid MFT_FRIENDLY_NAME_Attribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
    static readonly Guid MFT_ENUM_HARDWARE_URL_Attribute = new("2fb866ac-b078-4942-ab6c-003d05cda674");

    private readonly IMFSinkWriter writer;
    private readonly IMFDXGIDeviceManager manager;
    private readonly int stream;
    public readonly int Width, Height;
    public string Name = "unknown";
    private readonly object sync = new();
    private bool started, finished;

    /// <summary>
    /// Packs two 32-bit values into one 64-bit attribute with hi in the upper half, so Pack(1920,
    /// 1080) gives 1920 &lt;&lt; 32 | 1080. Casting through uint stops a negative lo from
    /// sign-extending over the upper half.
    /// </summary>
    static ulong Pack(int hi, int lo) => ((ulong)(uint)hi << 32) | (uint)lo;

    /// <summary>
    /// inWidth and inHeight describe the textures passed to Write, and outWidth and outHeight the
    /// encoded frame size. gop serves both as the maximum keyframe spacing and as the encoder's GOP
    /// size.
    /// </summary>
    public Encoder(string file, ID3D11Device device, int inWidth, int inHeight, int outWidth, int outHeight, int fps, int bitrate, int gop)
    {
        // MFStartup is outside the try, so the Dispose in the catch, which calls MFShutdown, only
        // runs after startup has succeeded.
        MediaFactory.MFStartup(true);
        try
        {
            manager = MediaFactory.MFCreateDXGIDeviceManager();
            // The attributes pass this manager, bound to the caller's device, to the sink writer,
            // so Write can hand it DXGI surfaces from that device.
            manager.ResetDevice(device);
            using var attributes = MediaFactory.MFCreateAttributes(2);
            attributes.Set(MF_SINK_WRITER_D3D_MANAGER, manager);
            attributes.Set(MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1U);
            writer = MediaFactory.MFCreateSinkWriterFromURL(file, null, attributes);
            using var type = MediaFactory.MFCreateMediaType();
            type.Set(MF_MT_MAJOR_TYPE, MFMediaType_Video);
            type.Set(MF_MT_SUBTYPE, MFVideoFormat_H264);
            type.Set(MF_MT_AVG_BITRATE, (uint)bitrate);
            type.Set(MF_MT_INTERLACE_MODE, 2U);
            type.Set(MF_MT_FRAME_SIZE, Pack(outWidth, outHeight));
            type.Set(MF_MT_FRAME_RATE, Pack(fps, 1));
            type.Set(MF_MT_PIXEL_ASPECT_RATIO, Pack(1, 1));
            type.Set(MF_MT_MPEG2_PROFILE, 100U);
            type.Set(MF_MT_MAX_KEYFRAME_SPACING, (uint)gop);
            stream = writer.AddStream(type);

            using var encoding = MediaFactory.MFCreateAttributes(3);
            encoding.Set(CODECAPI_AVEncMPVGOPSize, (uint)gop);
            encoding.Set(CODECAPI_AVEncMPVDefaultBPictureCount, 0U);
            encoding.Set(CODECAPI_AVLowLatencyMode, 0U);
            Exception? last = null;
            // Tries ARGB32 first and RGB32 second. The first type the writer accepts ends the loop
            // with last cleared, so last is still set only when both were rejected, and it then
            // holds the RGB32 failure.
            foreach (Guid input in new[] { MFVideoFormat_ARGB32, MFVideoFormat_RGB32 })
            {
                try
                {
                    using var source = MediaFactory.MFCreateMediaType();
                    source.Set(MF_MT_MAJOR_TYPE, MFMediaType_Video);
                    source.Set(MF_MT_SUBTYPE, input);
                    source.Set(MF_MT_INTERLACE_MODE, 2U);
                    source.Set(MF_MT_FRAME_SIZE, Pack(inWidth, inHeight));
                    source.Set(MF_MT_FRAME_RATE, Pack(fps, 1));
                    source.Set(MF_MT_PIXEL_ASPECT_RATIO, Pack(1, 1));
                    writer.SetInputMediaType(stream, source, encoding);
                    last = null;
                    break;
                }
                catch (Exception e) { last = e; }
            }
            if (last != null) throw new InvalidOperationException("H.264 encoder is unavailable: " + last.Message);
            // Width and Height report the output size and are set only after an input type was
            // accepted.
            Width = outWidth;
            Height = outHeight;
        }
        // A constructor that throws hands no object to the caller, so what it has made is released
        // here; Dispose skips what was never made.
        catch { Dispose(); throw; }
    }

    public void Write(ID3D11Texture2D texture, long ticks, long duration)
    {
        lock (sync) WriteLocked(texture, ticks, duration);
    }

    private void WriteLocked(ID3D11Texture2D texture, long ticks, long duration)
    {
        if (finished) return;
        // BeginWriting is deferred to the first frame, so an encoder that never receives a frame
        // never starts, and Finish then skips Finalize.
        if (!started) { writer.BeginWriting(); started = true; Name = Describe(); Recorder.Note("encoder: " + Name); }
        // Wraps subresource 0 of the texture as a media buffer without copying it to system
        // memory.
        using var buffer = MediaFactory.MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, texture, 0, false);
        // The buffer's current length is set to the contiguous length that IMF2DBuffer reports, so
        // the sample declares the whole surface as valid data.
        using (var two = buffer.QueryInterface<IMF2DBuffer>()) buffer.CurrentLength = two.ContiguousLength;
        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        // ticks and duration pass through unchanged as the sample time and duration, which Media
        // Foundation counts in 100-nanosecond units.
        sample.SampleTime = ticks;
        sample.SampleDuration = duration;
        writer.WriteSample(stream, sample);
    }

    public bool Started => started;

    /// <summary>
    /// Builds a label for the transform chain by asking the writer for transforms 0 to 7 until one
    /// is missing or the query throws. Each transform contributes its friendly name, plus " [GPU]"
    /// when it has a hardware URL, so two transforms give a label like "A &gt; B [GPU]".
    /// </summary>
    string Describe()
    {
        try
        {
            using var extended = writer.QueryInterface<IMFSinkWriterEx>();
            var names = new System.Collections.Generic.List<string>();
            for (int i = 0; i < 8; i++)
            {
                try
                {
                    extended.GetTransformForStream(stream, i, out Guid category, out IMFTransform? transform);
                    if (transform == null) break;
                    using (transform)
                    {
                        string name = "?";
                        try { using var attrs = transform.Attributes; name = attrs.GetString(MFT_FRIENDLY_NAME_Attribute); } catch { }
                        bool hw = false;
                        try { using var attrs = transform.Attributes; hw = !string.IsNullOrEmpty(attrs.GetString(MFT_ENUM_HARDWARE_URL_Attribute)); } catch { }
                        names.Add(name + (hw ? " [GPU]" : ""));
                    }
                }
                catch { break; }
            }
            return names.Count > 0 ? string.Join(" > ", names) : "unknown";
        }
        catch (Exception e) { return "unknown (" + e.Message + ")"; }
    }

    public void Finish()
    {
        lock (sync)
        {
            if (finished) return;
            // finished is set before Finalize, so any Write that gets the lock afterwards returns
            // at once, and a second Finish does nothing.
            finished = true;
            if (started) writer.Finalize();
        }
    }

    /// <summary>
    /// Dispose does not call Finalize, so Finish is the step that completes the file. The null
    /// checks cover a constructor that failed before creating the writer or the manager.
    /// </summary>
    public void Dispose()
    {
        writer?.Dispose();
        manager?.Dispose();
        MediaFactory.MFShutdown();
    }
}
