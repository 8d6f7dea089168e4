/*
 * Keeps a disk cache of downloaded revocation lists and a one-line signing setting per
 * certificate, under the folders PathHelper defines. GetCRL tries the cache through GetCacheCrl;
 * on a miss it downloads the list and stores it with CacheCrl. Both of those go through
 * GetPathCrl, which maps the URL to a file inside a folder for the current day and deletes other
 * days' folders on each call. SaveSignXmlConfig and GetSignXmlConfig write and read the setting in
 * a file named after the certificate serial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaldaZo.Model.Config;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.IO;
using TaldaZo.Model.CustomException;

namespace TaldaZo.Helper
{
    public static class FileHelper
    {
        public static void ClearCrlFolder()
        {
            var pathRoot = PathHelper.CurrentFolderCrl;
            var date = DateTime.Now.ToString("ddMMyyyy");
            var path = Path.Combine(pathRoot, date);

            //Tạo foler
            FileInfo fileSaveCrl = new FileInfo(pathRoot);
            // FileInfo(pathRoot).Directory is the parent of the CRL root, so this creates the
            // application folder. The next FileInfo, built on the day path, creates the CRL root
            // itself.
            fileSaveCrl.Directory.Create();

            FileInfo fileSaveCrlOnDate = new FileInfo(path);
            fileSaveCrlOnDate.Directory.Create();

            DirectoryInfo dirCrl = new DirectoryInfo(pathRoot);
            // The day folder is not created above, and every subfolder of the root, today's
            // included, is deleted here.
            foreach (var item in dirCrl.GetDirectories())
            {
                item.Delete(true);
            }
        }

        public static string GetPathCrl(string urlCrl)
        {
            var pathRoot = PathHelper.CurrentFolderCrl;
            var date = DateTime.Now.ToString("ddMMyyyy");
            var path = Path.Combine(pathRoot, date);

            //Tạo foler
            FileInfo fileSaveCrl = new FileInfo(pathRoot);
            fileSaveCrl.Directory.Create();

            FileInfo fileSaveCrlOnDate = new FileInfo(path);
            fileSaveCrlOnDate.Directory.Create();

            //Xóa thư mục k cùng ngày
            DirectoryInfo dirCrl = new DirectoryInfo(pathRoot);
            foreach (var item in dirCrl.GetDirectories())
            {
                // Only the folder named with today's date (format ddMMyyyy) survives, so a cached
                // list is reused at most until the local date changes.
                if (!item.Name.Equals(date))
                {
                    item.Delete(true);
                }
            }

            //Lấy đường dẫn tương
            var uri = new UriBuilder(urlCrl);
            var pathCrlCheck = path + "/" + uri.Host + "/" + uri.Path;

            FileInfo file = new FileInfo(pathCrlCheck);
            // Creates the day folder and every folder below it down to the file's parent, so
            // File.WriteAllBytes in CacheCrl finds its folder.
            file.Directory.Create();

            //Dính đuối mở rộng
            if (string.IsNullOrEmpty(file.Extension))
            {
                pathCrlCheck += ".crl";
            }

            return pathCrlCheck;
        }

        public static byte[] GetCacheCrl(string urlCrl)
        {
            //Lưu vào folder
            var pathCrlCheck = GetPathCrl(urlCrl);

            if (File.Exists(pathCrlCheck))
            {
                return File.ReadAllBytes(pathCrlCheck);
            }
            else
            {
                return null;
            }
        }

        public static void CacheCrl(string urlCrl, byte[] data)
        {
            var pathCrlCheck = GetPathCrl(urlCrl);
            File.WriteAllBytes(pathCrlCheck, data);
        }

        public static byte[] GetCRL(string urlCrl)
        {
            try
            {
                var cache = GetCacheCrl(urlCrl);

                //CRL được cache
                if (cache != null)
                    return cache;

                var crlReq = WebRequest.Create(urlCrl);
                crlReq.Timeout = 10000; // Setting timeout 10 giây cho request
                using (var responseCrlReq = crlReq.GetResponse())
                using (var streamDataCrl = responseCrlReq.GetResponseStream())
                {
                    int bytesRead;
                    byte[] buffer = new byte[16384];
                    using (var memStream = new MemoryStream())
                    {
                        // Copies the response in 16 KB chunks until Read returns 0 at the end of
                        // the stream, without depending on a content length.
                        while ((bytesRead = streamDataCrl.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            memStream.Write(buffer, 0, bytesRead);
                        }
                        cache = memStream.ToArray();
                    }
                }

                CacheCrl(urlCrl, cache);

                return cache;
            }
            catch (Exception ex)
            {
                // Any failure, whether in the cache folders, the download or the cache write,
                // becomes a CustomException holding the URL and the original message text; the
                // original exception is not attached as the inner exception.
                throw new CustomException($"Có lỗi xảy ra khi đọc thông tin crl: {urlCrl} \n {ex.Message}");
            }
        }

        public static void SaveSignXmlConfig(SignXmlConfig config, X509Certificate2 cert)
        {
            var certSerial = StringHelper.KeepLetterAndNumber(cert.SerialNumber).ToUpper();
            var path = PathHelper.CurrentFolderAppSignXmlConfig + "/" + $"{certSerial}" + ".config";
            FileInfo fileSaveConfig = new FileInfo(path);
            fileSaveConfig.Directory.Create();
            // Any earlier file is removed first, so saving a null config leaves no file, and
            // GetSignXmlConfig then returns null for this certificate.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            if (config == null)
            {
                return;
            }
            var lstLine = new List<string>();
            // The file holds exactly one line, the Method value, which is the shape
            // GetSignXmlConfig requires.
            lstLine.Add(config.Method);

            File.WriteAllLines(path, lstLine.ToArray());
        }

        public static SignXmlConfig GetSignXmlConfig(X509Certificate2 cert)
        {
            SignXmlConfig config = null;

            //Nếu có file config tương ứng với cert

            var certSerial = StringHelper.KeepLetterAndNumber(cert.SerialNumber).ToUpper();
            var path = PathHelper.CurrentFolderAppSignXmlConfig + "/" + $"{certSerial}" + ".config";
            if (!File.Exists(path))
            {
                return config;
            }

            var lstLine = File.ReadAllLines(path);

            // A missing file, or a file with any line count other than one, yields null rather
            // than an error.
            if (lstLine.Length != 1)
            {
                return config;
            }

            config = new SignXmlConfig();
            config.Method = lstLine[0];

            return config;
        }
    }

    public class PathHelper
    {
        public PathHelper()
        {

        }

        /// <summary>
        /// The other paths are computed from this one once, when the class initializes, so
        /// assigning CurrentFolderApp later does not move them.
        /// </summary>
        public static string CurrentFolderApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LANDABEX784.5_HoaDon32HotFix");
        public static string CurrentFolderAppTypeSignXml = Path.Combine(CurrentFolderApp, "TypeSignXml");
        public static string CurrentFolderAppSignXmlConfig = Path.Combine(CurrentFolderApp, "SignXmlConfig");
        public static string CurrentFolderAppIsFirstRun = Path.Combine(CurrentFolderApp, "IsFirstRun");
        public static string CurrentFolderCrl = Path.Combine(CurrentFolderApp, "Clr");
    }
}
