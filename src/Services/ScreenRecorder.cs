/*
 * Records a capture item into an MP4 file through a MediaStreamSource that MediaTranscoder pulls
 * samples from. StartAsync wires the frame pool, the audio devices and the transcoder, then waits
 * in TranscodeAsync. Frames from the pool's thread and the sample requests meet in fields guarded
 * by _lock. Video and audio samples are stamped with the time since capture began. Completing
 * _stop makes both sample producers return null, which ends the stream; StopAsync then waits for
 * _finished, which StartAsync sets in its finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace Talrevel.Services;

/// <summary>
/// Records a capture item's video, with the chosen microphone and the sound the computer plays,
/// into an MP4 file: frames from Windows.Graphics.Capture and the audio mixed by NAudio are handed
/// to a MediaStreamSource that MediaTranscoder encodes.
/// </summary>
public sealed class ScreenRecorder
{
    /// <summary>
    /// At 48000 Hz, 960 frames take 20 ms; one stereo float block is 960 × 2 × 4 = 7680 bytes.
    /// </summary>
    private const int SampleRate = 48000, Channels = 2, AudioBlock = 960; // 20 ms of audio a sample

    private readonly GraphicsCaptureItem _item;
    private readonly object _lock = new();
    /// <summary>
    /// Completed by StopAsync or by the item closing; asynchronous continuations keep waiters from
    /// running inside the caller of TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _stop = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Replaced under _lock each time a frame is taken, so a waiter only wakes for a frame newer
    /// than the last one sent.
    /// </summary>
    private TaskCompletionSource _frameArrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Direct3D11CaptureFrame? _newFrame;
    /// <summary>
    /// Kept until a newer frame takes its place, because the last video sample was built on its
    /// surface and it is sent again when nothing new arrives.
    /// </summary>
    private Direct3D11CaptureFrame? _sentFrame;
    private MixingSampleProvider? _mixer;
    /// <summary>
    /// _audioFrames counts stereo frames handed out and sets the next audio timestamp.
    /// </summary>
    private long _start, _audioFrames;
    /// <summary>
    /// Starting below zero lets a first video time of zero pass the increasing-time check.
    /// </summary>
    private TimeSpan _lastVideoTime = TimeSpan.FromTicks(-1);

    public ScreenRecorder(GraphicsCaptureItem item)
    {
        _item = item;
    }

    /// <summary>"NONE", "DEFAULT" or a device id of Windows.Devices.Enumeration.</summary>
    public string MicrophoneDeviceId { get; set; } = "NONE";
    public string? MicrophoneDeviceName { get; set; }
    /// <summary>The output whose sound is recorded: "NONE", "DEFAULT" or a device id.</summary>
    public string SystemAudioDeviceId { get; set; } = "NONE";

    /// <summary>Something the user should know while the recording goes on, such as a device that could not be opened.</summary>
    public event EventHandler<string>? RecordingWarning;

    public ulong TotalBytesWritten { get; private set; }
    public long TotalFramesWritten { get; private set; }
    public bool HadErrors { get; private set; }

    private static long Now => Stopwatch.GetTimestamp();
    private TimeSpan SinceStart => TimeSpan.FromSeconds((double)(Now - _start) / Stopwatch.Frequency);

    /// <summary>Records into the file until <see cref="StopAsync"/> or until the item closes; a failure sets <see cref="HadErrors"/>.</summary>
    public async Task StartAsync(StorageFile file)
    {
        // Declared outside the try so the finally disposes every device that was opened, even
        // after a later failure.
        var captures = new List<IWaveIn>();
        try
        {
            var size = _item.Size;
            // Two buffers let one frame stay held as _sentFrame while the next arrives.
            using var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(Direct3D11Helper.CreateDevice(), DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
            using var session = pool.CreateCaptureSession(_item);
            pool.FrameArrived += (sender, _) => OnFrameArrived(sender.TryGetNextFrame());
            _item.Closed += (_, _) => _stop.TrySetResult();

            // OpenAudio sets _mixer only when a device opens, so it must run before the audio
            // stream and profile are chosen.
            captures.AddRange(OpenAudio());
            var video = new VideoStreamDescriptor(VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, (uint)size.Width, (uint)size.Height));
            var audioProperties = AudioEncodingProperties.CreatePcm(SampleRate, Channels, 32);
            audioProperties.Subtype = MediaEncodingSubtypes.Float;
            var source = _mixer == null ? new MediaStreamSource(video) : new MediaStreamSource(video, new AudioStreamDescriptor(audioProperties));
            // No buffering ahead: each request is answered with the newest data.
            source.BufferTime = TimeSpan.Zero;
            source.SampleRequested += OnSampleRequested;

            // Encoders take even sizes only.
            var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
            // An odd size is rounded down, e.g. 1365 × 767 becomes 1364 × 766.
            profile.Video.Width = (uint)(size.Width / 2 * 2);
            profile.Video.Height = (uint)(size.Height / 2 * 2);
            // With no audio device the profile drops audio to match the video-only source.
            if (_mixer == null) profile.Audio = null;

            using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
            var prepared = await new MediaTranscoder { HardwareAccelerationEnabled = true }.PrepareMediaStreamSourceTranscodeAsync(source, stream, profile);
            if (!prepared.CanTranscode) throw new InvalidOperationException($"The recording cannot be encoded: {prepared.FailureReason}");

            // Set just before capture begins, so both streams' timestamps start near zero.
            _start = Now;
            session.StartCapture();
            captures.ForEach(c => c.StartRecording());
            // Returns once both streams have ended with a null sample.
            await prepared.TranscodeAsync();
            TotalBytesWritten = stream.Size;
        }
        catch (Exception ex)
        {
            // The exception is not rethrown; callers learn of it through HadErrors.
            HadErrors = true;
            AppLog.Error("Screen recording failed:", ex);
        }
        finally
        {
            captures.ForEach(c => c.Dispose());
            // Held frames are disposed under the same lock the frame callback uses.
            lock (_lock)
            {
                _newFrame?.Dispose();
                _sentFrame?.Dispose();
            }
            // Set even after a failure, so StopAsync does not wait forever once StartAsync has
            // run.
            _finished.TrySetResult();
        }
    }

    /// <summary>Ends the recording and waits until the file is written.</summary>
    public async Task StopAsync()
    {
        _stop.TrySetResult();
        await _finished.Task;
    }

    /// <summary>Opens the chosen microphone and the loopback of the chosen output into one 48 kHz stereo mix.</summary>
    private List<IWaveIn> OpenAudio()
    {
        // Devices that fail to open are left out with a warning; the others still record.
        var captures = new List<IWaveIn>();
        using var devices = new MMDeviceEnumerator();
        void Open(string id, DataFlow flow, string what)
        {
            if (id == "NONE") return;
            try
            {
                // A Windows.Devices.Enumeration id holds the endpoint id: \\?\SWD#MMDEVAPI#{endpoint}#{interface}
                var device = id == "DEFAULT" ? devices.GetDefaultAudioEndpoint(flow, Role.Multimedia)
                    : devices.GetDevice(id.Contains("MMDEVAPI#") ? id.Split('#')[2] : id);
                // A capture device records input; a render device is recorded through WASAPI
                // loopback.
                IWaveIn capture = flow == DataFlow.Capture ? new WasapiCapture(device) : new WasapiLoopbackCapture(device);
                // Overflowing data is dropped, and a short buffer reads as silence, so reads never
                // block the mix.
                var buffer = new BufferedWaveProvider(capture.WaveFormat) { DiscardOnBufferOverflow = true, ReadFully = true };
                capture.DataAvailable += (_, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
                ISampleProvider input = buffer.ToSampleProvider();
                // Mono is copied to both sides; otherwise the multiplexer maps output channels 0
                // and 1 from the first two input channels.
                input = input.WaveFormat.Channels == 1 ? new MonoToStereoSampleProvider(input) : new MultiplexingSampleProvider(new[] { input }, Channels);
                // A device at 44100 Hz, for example, is resampled to 48000 Hz to match the mix.
                if (input.WaveFormat.SampleRate != SampleRate) input = new WdlResamplingSampleProvider(input, SampleRate);
                // The mixer is made by the first device that opens; ReadFully fills gaps with
                // silence.
                _mixer ??= new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels)) { ReadFully = true };
                _mixer.AddMixerInput(input);
                captures.Add(capture);
            }
            catch (Exception ex)
            {
                AppLog.Error($"{what} could not be opened:", ex);
                RecordingWarning?.Invoke(this, $"{what} could not be opened; the recording goes on without it.");
            }
        }
        // TrimEnd drops the trailing space when no name is set.
        Open(MicrophoneDeviceId, DataFlow.Capture, $"The microphone {MicrophoneDeviceName}".TrimEnd());
        Open(SystemAudioDeviceId, DataFlow.Render, "The system audio");
        return captures;
    }

    private void OnFrameArrived(Direct3D11CaptureFrame frame)
    {
        lock (_lock)
        {
            // An unsent older frame is dropped at once, so only the newest is kept.
            _newFrame?.Dispose();
            _newFrame = frame;
            _frameArrived.TrySetResult();
        }
    }

    private async void OnSampleRequested(MediaStreamSource sender, MediaStreamSourceSampleRequestedEventArgs args)
    {
        // The deferral keeps the request open across the awaits; it is completed in every case.
        var deferral = args.Request.GetDeferral();
        try
        {
            // A null sample ends the stream, and the transcoder finishes the file.
            args.Request.Sample = args.Request.StreamDescriptor is VideoStreamDescriptor ? await NextVideoSampleAsync() : await NextAudioSampleAsync();
        }
        catch (Exception ex)
        {
            HadErrors = true;
            AppLog.Error("A recording sample failed:", ex);
            // A null sample after a failure ends that stream, and the transcoder finishes the
            // file.
            args.Request.Sample = null;
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>The newest frame; when nothing moved for 100 ms, the last frame again, so the video keeps pace with the audio.</summary>
    private async Task<MediaStreamSample?> NextVideoSampleAsync()
    {
        while (true)
        {
            Task arrived;
            // Read under the lock because the task is replaced when a frame is taken; the wait
            // ends on a new frame, after 100 ms, or on stop.
            lock (_lock) arrived = _frameArrived.Task;
            await Task.WhenAny(arrived, Task.Delay(100), _stop.Task);
            lock (_lock)
            {
                if (_stop.Task.IsCompleted) return null;
                if (_newFrame != null)
                {
                    _sentFrame?.Dispose();
                    (_sentFrame, _newFrame) = (_newFrame, null);
                    _frameArrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                }
                if (_sentFrame == null) continue;
                // Times strictly increase: if the clock has not moved past the last time, one tick
                // is added.
                var time = SinceStart > _lastVideoTime ? SinceStart : _lastVideoTime + TimeSpan.FromTicks(1);
                _lastVideoTime = time;
                TotalFramesWritten++;
                return MediaStreamSample.CreateFromDirect3D11Surface(_sentFrame.Surface, time);
            }
        }
    }

    /// <summary>The next 20 ms of the mix, handed out no faster than it is recorded.</summary>
    private async Task<MediaStreamSample?> NextAudioSampleAsync()
    {
        // After 50 blocks, 48000 frames give a time of 1 s.
        var time = TimeSpan.FromSeconds((double)_audioFrames / SampleRate);
        var wait = time - SinceStart;
        // A block stamped 1.00 s but requested at 0.98 s waits 20 ms, or less if stop comes first.
        if (wait > TimeSpan.Zero) await Task.WhenAny(Task.Delay(wait), _stop.Task);
        if (_stop.Task.IsCompleted) return null;

        var samples = new float[AudioBlock * Channels];
        // ReadFully makes the mixer fill the whole block, with silence where inputs lack data.
        _mixer!.Read(samples, 0, samples.Length);
        var bytes = new byte[samples.Length * sizeof(float)];
        // The floats are copied byte for byte into the buffer the float PCM stream expects.
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        _audioFrames += AudioBlock;
        var sample = MediaStreamSample.CreateFromBuffer(bytes.AsBuffer(), time);
        sample.Duration = TimeSpan.FromSeconds((double)AudioBlock / SampleRate);
        return sample;
    }
}
