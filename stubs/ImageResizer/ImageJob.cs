// Stand-in for the ImageResizer library (not served by NuGet): only what TalreVel's HomeController
// calls. Build() really crops and scales with System.Drawing, by the settings width, height,
// mode=crop, scale=both, format (jpg or png) and quality.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace ImageResizer
{
    public class ResizeSettings
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads "key=value" pairs separated by ';' or '&amp;', e.g. "width=260;height=236;format=jpg".</summary>
        public ResizeSettings(string settings)
        {
            foreach (var pair in settings.Split(new[] { ';', '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                Values[parts[0].Trim()] = parts.Length > 1 ? parts[1].Trim() : "";
            }
        }

        internal int Number(string key, int fallback)
        {
            return Values.TryGetValue(key, out var text) ? int.Parse(text) : fallback;
        }
    }

    public class ImageJob
    {
        private readonly string _source;
        private readonly string _destination;
        private readonly ResizeSettings _settings;

        public ImageJob(string source, string destination, ResizeSettings settings)
        {
            _source = source;
            _destination = destination;
            _settings = settings;
        }

        /// <summary>
        /// Scales the source so it covers width x height, cuts the centre out at exactly that size
        /// and writes it to the destination. Throws when the source cannot be read.
        /// </summary>
        public void Build()
        {
            using (var input = File.OpenRead(_source))
            using (var image = Image.FromStream(input))
            {
                int width = _settings.Number("width", image.Width);
                int height = _settings.Number("height", image.Height);
                if (!_settings.Values.TryGetValue("mode", out var mode) || !mode.Equals("crop", StringComparison.OrdinalIgnoreCase)
                    || !_settings.Values.TryGetValue("scale", out var scale) || !scale.Equals("both", StringComparison.OrdinalIgnoreCase))
                {
                    throw new NotSupportedException("This stand-in only supports mode=crop;scale=both.");
                }

                double factor = Math.Max((double)width / image.Width, (double)height / image.Height);
                double cropWidth = width / factor, cropHeight = height / factor;
                var source = new RectangleF((float)((image.Width - cropWidth) / 2), (float)((image.Height - cropHeight) / 2), (float)cropWidth, (float)cropHeight);

                using (var result = new Bitmap(width, height))
                {
                    using (var graphics = Graphics.FromImage(result))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        graphics.DrawImage(image, new RectangleF(0, 0, width, height), source, GraphicsUnit.Pixel);
                    }
                    Save(result);
                }
            }
        }

        private void Save(Bitmap result)
        {
            _settings.Values.TryGetValue("format", out var format);
            bool png = "png".Equals(format, StringComparison.OrdinalIgnoreCase);
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == (png ? ImageFormat.Png : ImageFormat.Jpeg).Guid);
            var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)_settings.Number("quality", 90));
            using (var output = File.Create(_destination))
            {
                result.Save(output, codec, parameters);
            }
        }
    }
}
