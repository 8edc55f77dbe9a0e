#pragma warning disable 1591

namespace Talrevel.Views
{
    public sealed partial class ScreenshotWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
    }
}

#pragma warning restore 1591
