/*
 * Tests the home controller's page actions and its image actions, which take a local file path and
 * answer JSON holding a site-relative URL, or semicolon-separated URLs, of WebP output. Each image
 * test draws a 1200 by 800 bitmap into a file, passes its path to the controller, then reads the
 * written WebP header back to check the size. Missing files and files outside the test base folder
 * cover the error paths, where the plain converter answers an empty string while thumbnail and
 * resize throw.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Web.Mvc;
using TalreVel.Controllers;
using Xunit;

namespace TalreVel.Tests
{
    public class HomeControllerTests
    {
        private readonly HomeController _controller = new HomeController();

        /// <summary>Writes an image in the site's folder (here the tests' own), or in the folder given.</summary>
        private static string MakeImage(ImageFormat format, string extension, string folder = null)
        {
            // A fresh GUID name keeps files from separate tests from colliding; a null folder
            // falls back to the base folder, which the tests treat as the site root.
            var path = Path.Combine(folder ?? AppDomain.CurrentDomain.BaseDirectory, Guid.NewGuid() + extension);
            using (var bitmap = new Bitmap(1200, 800))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.SkyBlue);
                    graphics.FillEllipse(Brushes.Red, 100, 100, 600, 500);
                }
                bitmap.Save(path, format);
            }
            return path;
        }

        private static readonly string Missing = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "no-such-image.png");

        private static string Answer(ActionResult result)
        {
            // IsType fails the test unless the action answered JsonResult, and the cast then
            // requires its data to be a string.
            return (string)Assert.IsType<JsonResult>(result).Data;
        }

        /// <summary>Reads the file an answered URL names and returns the size in its WebP (VP8) header.</summary>
        private static Size WebPSize(string url)
        {
            // The answered URL starts with a slash, so it is trimmed first; a rooted second
            // argument would make Path.Combine drop the base folder.
            var bytes = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, url.TrimStart('/')));
            Assert.Equal("RIFF", Encoding.ASCII.GetString(bytes, 0, 4));
            Assert.Equal("WEBPVP8 ", Encoding.ASCII.GetString(bytes, 8, 8));
            // In a simple lossy VP8 chunk, width and height are little-endian 16-bit values at
            // offsets 26 and 28, whose top two bits hold a scale field that 0x3fff masks off.
            return new Size(BitConverter.ToUInt16(bytes, 26) & 0x3fff, BitConverter.ToUInt16(bytes, 28) & 0x3fff);
        }

        [Fact]
        public void HomePagesAnswerTheirViews()
        {
            Assert.IsType<ViewResult>(_controller.Index());
            Assert.Equal("Your application description page.", ((ViewResult)_controller.About()).ViewBag.Message);
            Assert.Equal("Your contact page.", ((ViewResult)_controller.Contact()).ViewBag.Message);
        }

        [Fact]
        public void GetPathImageWritesAWebPOfTheSameSizeUnderTodaysFolder()
        {
            var url = Answer(_controller.GetPathImage(MakeImage(ImageFormat.Png, ".png")));

            // Expected layout: a folder named by today's date as ddMMyyyy digits, a two-hex-digit
            // subfolder, then a 36-character GUID name.
            Assert.Matches("^/Upload/" + DateTime.Now.ToString("ddMMyyyy") + "/[0-9a-f]{2}/[0-9a-f-]{36}\\.webp$", url);
            Assert.Equal(new Size(1200, 800), WebPSize(url));
        }

        [Fact]
        public void GetPathImageAnswersEmptyForAMissingFile()
        {
            Assert.Equal(string.Empty, Answer(_controller.GetPathImage(Missing)));
        }

        [Fact]
        public void GetPathThumbImageWritesThreeCroppedThumbnails()
        {
            var urls = Answer(_controller.GetPathThumbImage(MakeImage(ImageFormat.Jpeg, ".jpg"))).Split(';');

            Assert.Equal(3, urls.Length);
            Assert.Equal(new Size(260, 236), WebPSize(urls[0]));
            Assert.Equal(new Size(535, 486), WebPSize(urls[1]));
            Assert.Equal(new Size(918, 550), WebPSize(urls[2]));
            // Checks that no .jpg file is left beside the written thumbnails.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, urls[0].TrimStart('/'))), "*.jpg"));
        }

        [Fact]
        public void GetPathImageResizeWritesOneCroppedWebP()
        {
            var url = Answer(_controller.GetPathImageResize(MakeImage(ImageFormat.Jpeg, ".jpg"), 300, 100));

            // A 300 by 100 box from a 3:2 source can only be met exactly by cropping, not by
            // scaling alone.
            Assert.Equal(new Size(300, 100), WebPSize(url));
        }

        [Fact]
        public void ThumbnailAndResizeThrowOutsideTheirTryForAMissingFile()
        {
            Assert.Throws<FileNotFoundException>(() => _controller.GetPathThumbImage(Missing));
            Assert.Throws<FileNotFoundException>(() => _controller.GetPathImageResize(Missing, 10, 10));
        }

        [Fact]
        public void ImagesOutsideTheSiteAreRefused()
        {
            // The temp folder lies outside the base folder, so each action must refuse this path.
            var outside = MakeImage(ImageFormat.Png, ".png", Path.GetTempPath());

            Assert.Equal(string.Empty, Answer(_controller.GetPathImage(outside)));
            Assert.Throws<UnauthorizedAccessException>(() => _controller.GetPathThumbImage(outside));
            Assert.Throws<UnauthorizedAccessException>(() => _controller.GetPathImageResize(outside, 10, 10));
        }
    }
}
