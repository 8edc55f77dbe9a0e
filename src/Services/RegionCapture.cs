using System;
using System.IO;
using System.Threading.Tasks;
using Talrevel.Views;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace Talrevel.Services;

/// <summary>A screenshot of a capture item, cut to the region the user chooses in a <see cref="ScreenshotWindow"/>.</summary>
public static class RegionCapture
{
    /// <summary>
    /// Takes one frame of the item, shows it full screen for the user to select a region, and writes
    /// that region to <paramref name="path"/> as a JPEG. Cancelling writes nothing. Call it on the UI
    /// thread: it opens the window.
    /// </summary>
    public static async Task CaptureAsync(GraphicsCaptureItem item, string path)
    {
        var frameFile = Path.Combine(Path.GetTempPath(), $"capture_{Guid.NewGuid()}.png");
        await SaveFrameAsync(item, frameFile);

        var chosen = new TaskCompletionSource<string?>();
        var window = new ScreenshotWindow(frameFile);
        window.ScreenshotTaken += (_, croppedPath) => chosen.TrySetResult(croppedPath);
        window.Closed += (_, _) => chosen.TrySetResult(null);
        window.Activate();
        var cropped = await chosen.Task;

        if (cropped != null)
        {
            using (var image = System.Drawing.Image.FromFile(cropped))
            {
                image.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            if (cropped != frameFile) File.Delete(cropped);
        }
        File.Delete(frameFile);
    }

    private static async Task SaveFrameAsync(GraphicsCaptureItem item, string file)
    {
        using var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(Direct3D11Helper.CreateDevice(), DirectXPixelFormat.B8G8R8A8UIntNormalized, 1, item.Size);
        using var session = pool.CreateCaptureSession(item);
        var arrived = new TaskCompletionSource<Direct3D11CaptureFrame>();
        pool.FrameArrived += (sender, _) => arrived.TrySetResult(sender.TryGetNextFrame());
        session.StartCapture();

        using var frame = await arrived.Task;
        using var bitmap = await SoftwareBitmap.CreateCopyFromSurfaceAsync(frame.Surface, BitmapAlphaMode.Premultiplied);
        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(file));
        var output = await folder.CreateFileAsync(Path.GetFileName(file), CreationCollisionOption.ReplaceExisting);
        using var stream = await output.OpenAsync(FileAccessMode.ReadWrite);
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetSoftwareBitmap(bitmap);
        await encoder.FlushAsync();
    }
}
