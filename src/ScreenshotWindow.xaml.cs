/*
 * Shows a captured screen image from a file as a borderless, always-on-top overlay sized to the
 * virtual screen, lets the user drag a rectangle over it, and crops that area into a new PNG. The
 * pointer press, move and release handlers keep _startPoint and _selection in step with the
 * visible SelectionRect. Release only accepts rectangles wider and taller than 10 units, and then
 * shows the save toolbar. Saving crops the file at the stored rectangle, raises ScreenshotTaken
 * with the resulting path and closes the window; cancelling closes it without raising the event.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using WinRT.Interop;

namespace Talrevel.Views;

public sealed partial class ScreenshotWindow : Window
{
    /// <summary>
    /// Raised on save with the path of the cropped PNG, or with the original file's path if
    /// cropping failed.
    /// </summary>
    public event EventHandler<string>? ScreenshotTaken;

    private Windows.Foundation.Point _startPoint;
    private string _tempFilePath;
    /// <summary>
    /// Set only when a large enough drag is released, and read by SaveButton_Click.
    /// </summary>
    private Windows.Foundation.Rect _selection;
    
    public ScreenshotWindow(string filePath)
    {
        this.InitializeComponent();
        _tempFilePath = filePath;
        
        // Any failure in loading or window setup is only logged, so the window is still
        // constructed, possibly without a picture or full-screen placement.
        try {
            LoadImage();
            
            // Full screen & always on top
            this.ExtendsContentIntoTitleBar = true;
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = AppWindow.GetFromWindowId(windowId);
            
            if (appWindow != null)
            {
                 // The overlay gets no border or title bar, stays above other windows, and cannot
                 // be resized, minimized or maximized.
                 var presenter = OverlappedPresenter.Create();
                 presenter.SetBorderAndTitleBar(false, false);
                 presenter.IsAlwaysOnTop = true;
                 presenter.IsMaximizable = false;
                 presenter.IsMinimizable = false;
                 presenter.IsResizable = false;
                 appWindow.SetPresenter(presenter);
                 
                 // Get virtual screen coordinates (spanning all monitors)
                 const int SM_XVIRTUALSCREEN = 76;
                 const int SM_YVIRTUALSCREEN = 77;
                 const int SM_CXVIRTUALSCREEN = 78;
                 const int SM_CYVIRTUALSCREEN = 79;
                 
                 // The virtual screen is the bounding box of all monitors, and its origin can be
                 // negative when a monitor lies left of or above the primary one, e.g. X = -1920
                 // for a 1920-wide monitor on the left.
                 int virtualX = User32.GetSystemMetrics(SM_XVIRTUALSCREEN);
                 int virtualY = User32.GetSystemMetrics(SM_YVIRTUALSCREEN);
                 int virtualWidth = User32.GetSystemMetrics(SM_CXVIRTUALSCREEN);
                 int virtualHeight = User32.GetSystemMetrics(SM_CYVIRTUALSCREEN);
                 
                 // Fallback to primary screen if virtual screen metrics are invalid
                 if (virtualWidth <= 0 || virtualHeight <= 0)
                 {
                     virtualX = 0;
                     virtualY = 0;
                     virtualWidth = User32.GetSystemMetrics(0); // SM_CXSCREEN
                     virtualHeight = User32.GetSystemMetrics(1); // SM_CYSCREEN
                 }
                 
                 // The size is checked again because the primary-screen fallback can also return
                 // zero, and in that case the window keeps its default placement.
                 if (virtualWidth > 0 && virtualHeight > 0)
                 {
                     appWindow.MoveAndResize(new Windows.Graphics.RectInt32(
                         virtualX, 
                         virtualY, 
                         virtualWidth, 
                         virtualHeight));
                 }
            }
        } catch (Exception ex) 
        {
             Debug.WriteLine($"[DEBUG_LOG] ScreenshotWindow constructor error: {ex}");
             System.Diagnostics.Debug.WriteLine($"ScreenshotWindow constructor error: {ex.Message}");
        }
    }

    private void LoadImage()
    {
        try {
            var bitmapImage = new BitmapImage();
            // A missing or unreadable file is only logged, and the background then stays empty.
            using (var fs = File.OpenRead(_tempFilePath))
            {
                bitmapImage.SetSource(fs.AsRandomAccessStream());
            }
            BackgroundImage.Source = bitmapImage;
            // Fill stretches the image to the element's size, so the ratio of BackgroundImage's
            // actual size to the file's pixel size later gives the crop scale factors.
            BackgroundImage.Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill;
        } catch (Exception ex) {
             System.Diagnostics.Debug.WriteLine($"LoadImage error: {ex.Message}");
        }
    }

    private void Canvas_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // The position is relative to SelectionCanvas, the same coordinate space used for
        // _selection and for placing the toolbar.
        _startPoint = e.GetCurrentPoint(SelectionCanvas).Position;
        SelectionRect.Visibility = Visibility.Visible;
        Canvas.SetLeft(SelectionRect, _startPoint.X);
        Canvas.SetTop(SelectionRect, _startPoint.Y);
        SelectionRect.Width = 0;
        SelectionRect.Height = 0;
        // Capturing the pointer keeps move events arriving while the drag leaves the canvas, and
        // the move handler treats an active capture as the sign that a drag is in progress.
        SelectionCanvas.CapturePointer(e.Pointer);
        
        // Hide toolbar during new selection
        if (ToolbarPanel != null) ToolbarPanel.Visibility = Visibility.Collapsed;
    }

    private void Canvas_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (SelectionCanvas.PointerCaptures != null && SelectionCanvas.PointerCaptures.Count > 0)
        {
            var pos = e.GetCurrentPoint(SelectionCanvas).Position;
            // Min and Abs normalize drags in any direction: a start of (100,80) and a current
            // point of (40,120) give x=40, y=80, width 60 and height 40.
            var x = Math.Min(pos.X, _startPoint.X);
            var y = Math.Min(pos.Y, _startPoint.Y);
            var w = Math.Abs(pos.X - _startPoint.X);
            var h = Math.Abs(pos.Y - _startPoint.Y);

            Canvas.SetLeft(SelectionRect, x);
            Canvas.SetTop(SelectionRect, y);
            SelectionRect.Width = w;
            SelectionRect.Height = h;
        }
    }

    private void Canvas_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // The capture is released first so that later moves no longer resize the rectangle.
        SelectionCanvas.ReleasePointerCapture(e.Pointer);
        
        // Finalize selection
        if (SelectionRect.Width > 10 && SelectionRect.Height > 10)
        {
             var x = Canvas.GetLeft(SelectionRect);
             var y = Canvas.GetTop(SelectionRect);
             var h = SelectionRect.Height;
             var w = SelectionRect.Width;

             SaveButton.Visibility = Visibility.Visible;
             
             // Store selection for the save logic
             _selection = new Windows.Foundation.Rect(x, y, w, h);
             
             // Show toolbar near selection (top-right of selection or bottom)
             if (ToolbarPanel != null)
             {
                 // Position toolbar above or below the selection rect
                 // X: align right edge of toolbar with right edge of selection, keeping within bounds
                 double toolbarX = Math.Min(x + w - ToolbarPanel.ActualWidth, SelectionCanvas.ActualWidth - ToolbarPanel.ActualWidth);
                 if (toolbarX < 0) toolbarX = 0;
                 
                 // Y: Place it below selection by default. If it goes off screen, place above.
                 double toolbarY = y + h + 5;
                 // When placing the toolbar below the selection would overflow the canvas, it is
                 // moved above the selection instead.
                 if (toolbarY + ToolbarPanel.ActualHeight > SelectionCanvas.ActualHeight)
                 {
                     toolbarY = y - ToolbarPanel.ActualHeight - 5;
                 }
                 
                 Canvas.SetLeft(ToolbarPanel, toolbarX);
                 Canvas.SetTop(ToolbarPanel, toolbarY);
                 ToolbarPanel.Visibility = Visibility.Visible;
             }
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Crop here and save to a new temp file, then fire event with that path.
        var croppedPath = CropImage(_tempFilePath, _selection);
        // With no subscriber, the cropped file is still written but nobody receives its path.
        ScreenshotTaken?.Invoke(this, croppedPath);
        this.Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    private string CropImage(string originalPath, Windows.Foundation.Rect selection)
    {
        try 
        {
            using (var sourceImage = System.Drawing.Image.FromFile(originalPath))
            {
                // Calculate scale factor between physical pixels and UI coordinates
                double scaleX = sourceImage.Width / BackgroundImage.ActualWidth;
                double scaleY = sourceImage.Height / BackgroundImage.ActualHeight;
                
                // A zero ActualWidth or ActualHeight produces infinity or NaN, and those cases
                // fall back to a 1:1 mapping.
                if (double.IsInfinity(scaleX) || double.IsNaN(scaleX)) scaleX = 1.0;
                if (double.IsInfinity(scaleY) || double.IsNaN(scaleY)) scaleY = 1.0;
                
                // Adjust selection coordinates to match physical screen resolution
                int cropX = (int)(selection.X * scaleX);
                int cropY = (int)(selection.Y * scaleY);
                int cropW = (int)(selection.Width * scaleX);
                int cropH = (int)(selection.Height * scaleY);
                
                // Safety Checks & Clamping
                if (cropX < 0) cropX = 0;
                if (cropY < 0) cropY = 0;
                // Width and height are floored to 1 and then trimmed so the rectangle ends at the
                // image edge: with an image width of 1920 and cropX 1900, a cropW of 50 becomes
                // 20. If cropX lies beyond the image, the trimmed width is zero or negative, the
                // Bitmap constructor throws, and the catch returns the original path.
                if (cropW <= 0) cropW = 1;
                if (cropH <= 0) cropH = 1;
                
                if (cropX + cropW > sourceImage.Width) cropW = sourceImage.Width - cropX;
                if (cropY + cropH > sourceImage.Height) cropH = sourceImage.Height - cropY;

                var source = new System.Drawing.Rectangle(cropX, cropY, cropW, cropH);

                using (var bmp = new System.Drawing.Bitmap(source.Width, source.Height))
                {
                    using (var g = System.Drawing.Graphics.FromImage(bmp))
                    {
                        // Only the source rectangle of the file is drawn into the new bitmap, at
                        // 1:1 pixel size.
                        g.DrawImage(sourceImage, new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), source, System.Drawing.GraphicsUnit.Pixel);
                    }
                    
                    // The crop is saved beside the original file under a name built from the
                    // current tick count, so repeated saves produce separate files.
                    var newPath = Path.Combine(Path.GetDirectoryName(originalPath), "Crop_" + DateTime.Now.Ticks + ".png");
                    bmp.Save(newPath, System.Drawing.Imaging.ImageFormat.Png);
                    return newPath;
                }
            }
        }
        catch (Exception ex)
        {
             System.Diagnostics.Debug.WriteLine($"CropImage error: {ex.Message}");
             // On any failure the caller receives the uncropped file's path, so ScreenshotTaken
             // still fires.
             return originalPath; // Fallback: return full image if crop fails
        }
    }
}
internal partial class User32
{
    /// <summary>
    /// This is a P/Invoke to the Win32 GetSystemMetrics function; the index selects which metric is
    /// returned, and 0 is returned on failure.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImport("User32.dll", ExactSpelling = true)]
    public static extern int GetSystemMetrics(int nIndex);
}
