/*
 * Turns image files already stored under the site folder into lossy WebP files under Upload, and
 * returns each new file's site-relative URL as JSON. Every image action resolves the caller's name
 * through SitePath and builds an output folder from today's date. It writes its output there and
 * answers with an empty JSON string when the WebP step fails. The resize and thumbnail actions
 * first crop to JPEG with ImageResizer, then re-encode those JPEGs to WebP and delete them.
 */
using ImageResizer;
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Web.Mvc;
using WebPWrapper;

namespace TalreVel.Controllers
{
    /// <summary>
    /// MVC controller whose three page actions only render their views, while the image actions
    /// write files and answer GET requests with JSON.
    /// </summary>
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }

        public ActionResult About()
        {
            ViewBag.Message = "Your application description page.";

            return View();
        }

        public ActionResult Contact()
        {
            ViewBag.Message = "Your contact page.";

            return View();
        }

        /// <summary>
        /// Encodes the named file as WebP at quality 60 without resizing and returns a URL of the
        /// form /Upload/&lt;ddMMyyyy&gt;/&lt;two GUID characters&gt;/&lt;GUID&gt;.webp. A name
        /// outside the site, an unreadable image or a write failure all land in the catch and give
        /// an empty string.
        /// </summary>
        public ActionResult GetPathImage(string fileName)
        {
            byte[] result;
            string Domain = System.Configuration.ConfigurationManager.AppSettings["Domain"];
            // The slashes in this format stand for the culture's date separator, so a dot
            // separator is turned into a slash before splitting. The day, month and four-digit
            // year are then joined into an eight-digit ddMMyyyy folder name.
            string sPath = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss").Replace('.', '/');
            var dateAndTime = sPath.Split(' ');
            var dateParts = dateAndTime[0].Split('/');
            sPath = dateParts[0] + dateParts[1] + dateParts[2];

            var idFolder = Guid.NewGuid().ToString();
            // The first two characters of a GUID string are hex digits, so one day's files spread
            // over at most 256 subfolders; the full GUID then names the file.
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Upload\\" + sPath + "\\" + idFolder.Substring(0, 2));
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            Bitmap bitImage = null;
            try
            {
                bitImage = (Bitmap)Bitmap.FromFile(SitePath(fileName));
                var fileNameUpdate = idFolder + ".webp";
                string saveLocationNew = System.IO.Path.Combine(path, fileNameUpdate);
                using (WebP webPWriter = new WebP())
                {
                    result = webPWriter.EncodeLossy(bitImage, 60);
                }
              
                System.IO.File.WriteAllBytes(saveLocationNew, result);
                bitImage.Dispose();
                return Json("/Upload/" + sPath + "/" + idFolder.Substring(0, 2) + "/" + fileNameUpdate, JsonRequestBehavior.AllowGet);
              

            }
            catch (Exception ex)
            {
                bitImage?.Dispose();
                return Json(string.Empty, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Crops the named file to three fixed sizes and returns their WebP URLs joined by ';' in
        /// the order 260x236, 535x486, 918x550. Only the WebP stage is inside the try, so a name
        /// refused by SitePath or a failing crop throws out of the action instead of returning an
        /// empty string.
        /// </summary>
        public ActionResult GetPathThumbImage(string fileName)
        {
            //Cắt thumb
            string Domain = System.Configuration.ConfigurationManager.AppSettings["Domain"];
            string sPath = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss").Replace('.', '/');
            var dateAndTime = sPath.Split(' ');
            var dateParts = dateAndTime[0].Split('/');
            sPath = dateParts[0] + dateParts[1] + dateParts[2];

            // All three outputs share this one subfolder, while in GetPathImage the file's own
            // GUID also supplies the folder.
            var subFolder = Guid.NewGuid().ToString().Substring(0,2);
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Upload", sPath, subFolder);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            string fileNameResultThumb1 = path + "/" + Guid.NewGuid().ToString() + ".jpg";
            string fileNameResultThumb2 = path + "/" + Guid.NewGuid().ToString() + ".jpg";
            string fileNameResultThumb3 = path + "/" + Guid.NewGuid().ToString() + ".jpg";

            fileName = SitePath(fileName);
            // In ImageResizer, mode=crop fills the exact box and trims the overflow, and
            // scale=both lets a smaller source be enlarged to reach it. Each job writes a JPEG
            // that the try block below converts.
            var job = new ImageJob(fileName, fileNameResultThumb1, new ResizeSettings("width=260;height=236;format=jpg;mode=crop;quality=60;scale=both"));
            job.Build();

            job = new ImageJob(fileName, fileNameResultThumb2, new ResizeSettings("width=535;height=486;format=jpg;mode=crop;quality=60;scale=both"));
            job.Build();

            job = new ImageJob(fileName, fileNameResultThumb3, new ResizeSettings("width=918;height=550;format=jpg;mode=crop;quality=60;scale=both"));
            job.Build();



            byte[] result;
            Bitmap bitImage = null;
            try
            {
                string ResultString = string.Empty;
                bitImage = (Bitmap)Bitmap.FromFile(fileNameResultThumb1);
                var fileNameUpdate = Guid.NewGuid().ToString() + ".webp";
                string saveLocationNew = System.IO.Path.Combine(path, fileNameUpdate);
                using (WebP webPWriter = new WebP())
                {
                    result = webPWriter.EncodeLossy(bitImage, 60);
                }

                System.IO.File.WriteAllBytes(saveLocationNew, result);
                ResultString += "/Upload/" + sPath + "/" + subFolder + "/" + fileNameUpdate;
                bitImage.Dispose();
                // Each intermediate JPEG is deleted only after its bitmap is disposed, because a
                // Bitmap loaded with FromFile keeps its file open until then.
                System.IO.File.Delete(fileNameResultThumb1);


                 bitImage = (Bitmap)Bitmap.FromFile(fileNameResultThumb2);
                 fileNameUpdate = Guid.NewGuid().ToString() + ".webp";
                 saveLocationNew = System.IO.Path.Combine(path, fileNameUpdate);
                using (WebP webPWriter = new WebP())
                {
                    result = webPWriter.EncodeLossy(bitImage, 60);
                }

                System.IO.File.WriteAllBytes(saveLocationNew, result);
                ResultString += ";" + "/Upload/" + sPath + "/" + subFolder + "/" + fileNameUpdate;
                bitImage.Dispose();
                System.IO.File.Delete(fileNameResultThumb2);

                bitImage = (Bitmap)Bitmap.FromFile(fileNameResultThumb3);
                fileNameUpdate = Guid.NewGuid().ToString() + ".webp";
                saveLocationNew = System.IO.Path.Combine(path, fileNameUpdate);
                using (WebP webPWriter = new WebP())
                {
                    result = webPWriter.EncodeLossy(bitImage, 60);
                }

                System.IO.File.WriteAllBytes(saveLocationNew, result);
                ResultString += ";" + "/Upload/" + sPath + "/" + subFolder + "/" + fileNameUpdate;
                bitImage.Dispose();
                System.IO.File.Delete(fileNameResultThumb3);





                return Json(ResultString, JsonRequestBehavior.AllowGet);
                

            }
            catch (Exception ex)
            {
                bitImage?.Dispose();
                // File.Delete does not throw for a missing file, so all three JPEGs can be removed
                // whichever step failed.
                System.IO.File.Delete(fileNameResultThumb1);
                System.IO.File.Delete(fileNameResultThumb2);
                System.IO.File.Delete(fileNameResultThumb3);
                return Json(string.Empty, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Crops to the caller's width and height with otherwise the same settings as the
        /// thumbnails, and returns /Upload/&lt;ddMMyyyy&gt;/&lt;GUID&gt;.webp with no GUID
        /// subfolder.
        /// </summary>
        public ActionResult GetPathImageResize(string fileName, int width, int height)
        {
            byte[] result;
            string Domain = System.Configuration.ConfigurationManager.AppSettings["Domain"];
            string sPath = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss").Replace('.', '/');
            var dateAndTime = sPath.Split(' ');
            var dateParts = dateAndTime[0].Split('/');
            sPath = dateParts[0] + dateParts[1] + dateParts[2];

            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Upload", sPath);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            string fileNameResult = path + Guid.NewGuid().ToString() + ".jpg";
            fileName = SitePath(fileName);
            // The sizes go straight into the settings string; for example, 300 and 200 give
            // "width=300;height=200;format=jpg;...".
            var job = new ImageJob(fileName, fileNameResult, new ResizeSettings("width=" + width.ToString() + ";height=" + height.ToString() + ";format=jpg;mode=crop;quality=60;scale=both"));
            job.Build();
            Bitmap bitImage = null;
            try
            {
                bitImage = (Bitmap)Bitmap.FromFile(fileNameResult);
                var fileNameUpdate = Guid.NewGuid().ToString() + ".webp";
                string saveLocationNew = System.IO.Path.Combine(path, fileNameUpdate);
                using (WebP webPWriter = new WebP())
                {
                    result = webPWriter.EncodeLossy(bitImage, 60);
                }

                System.IO.File.WriteAllBytes(saveLocationNew, result);
                bitImage.Dispose();
                System.IO.File.Delete(fileNameResult);
               
                return Json("/Upload/" + sPath + "/" + fileNameUpdate, JsonRequestBehavior.AllowGet);


            }
            catch (Exception ex)
            {
                bitImage?.Dispose();
                System.IO.File.Delete(fileNameResult);
                return Json(string.Empty, JsonRequestBehavior.AllowGet);
            }
        }

        // The full path of fileName, which must name a file inside the site's folder (by a path
        // relative to it, or a full one); a path outside it is refused.
        private static string SitePath(string fileName)
        {
            // The trailing separator makes the prefix check below match whole folder names, so a
            // sibling such as "site2" does not pass as inside "site".
            string site = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments, so "..\x.jpg" ends up beside the site folder and
            // fails the check. A rooted fileName replaces the site part in Combine and is then
            // checked as it stands.
            string fullName = Path.GetFullPath(Path.Combine(site, fileName.Replace('\\', '/')));
            // The comparison ignores case, matching Windows paths where the same folder can be
            // spelled with different capitals.
            if (!fullName.StartsWith(site, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("The file is outside the site: " + fileName);
            }
            return fullName;
        }
    }
}
