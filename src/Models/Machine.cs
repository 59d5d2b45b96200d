/*
 * Static platform helpers. They map the running OS to a numeric code, read user and host names
 * from environment variables, and build asset paths relative to the application. They also copy
 * raw 24-bit RGB buffers or System.Drawing images into Avalonia bitmaps through locked pixel
 * memory. ExtractISO and ExtractDirectory unpack an ISO 9660 image into a folder tree, recursing
 * through directories and creating each one with AppendDirectory.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using DiscUtils.Iso9660;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
namespace JalnoVan.Linux.Models
{
    public static class Machine
    {

        /// <summary>
        /// Platforms are checked in order and coded 1 for Linux, 2 for Windows, 3 for macOS and 0
        /// for anything else.
        /// </summary>
        public static uint GetOS()
        {
            // https://stackoverflow.com/questions/5116977/how-to-check-the-os-version-at-runtime-e-g-windows-or-linux-without-using-pre
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return 1;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return 2;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return 3;
            }
            else
            {
                return 0;
            }
        }
        public static string User()
        {
            // USERNAME is tried first and USER second; the result is null when neither is set.
            return Environment.GetEnvironmentVariable("USERNAME") ??
                       Environment.GetEnvironmentVariable("USER");
        }

        public static string Domain()
        {
            // USERDOMAIN is tried first and HOSTNAME second; the result is null when neither is
            // set.
            return Environment.GetEnvironmentVariable("USERDOMAIN") ??
                        Environment.GetEnvironmentVariable("HOSTNAME");
        }

        public static string GetEnv(string env)
        {
            return Environment.GetEnvironmentVariable(env);
        }

        public static string GetDefaultCoverImage()
        {
            Console.WriteLine("enter GetDefaultCoverImage");
            // BaseDirectory normally ends with a separator, so GetDirectoryName returns the base
            // folder itself: "/opt/app/" gives "/opt/app/Assets/cover.jpg".
            return Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), "Assets/cover.jpg");
        }

        public static string GetExecutePath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// The buffer must hold tightly packed rows of width*3 bytes. Each row is copied into a row
        /// padded out to the bitmap's stride; with width 5, rows of 15 bytes land in 16-byte rows
        /// with 1 padding byte. Bytes are copied unchanged, so pixels must already be in the
        /// bitmap's in-memory channel order.
        /// </summary>
        public static Avalonia.Media.Imaging.Bitmap? GetBitmapFromRGBBuffer(byte[] buffer, int width, int height)
        {
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            var rect = new Rectangle();
            rect.Width = width;
            rect.Height = height;
            BitmapData data = bmp.LockBits(rect, ImageLockMode.WriteOnly, bmp.PixelFormat);
            IntPtr pNative = data.Scan0;
            int padding = data.Stride - (width * 3);
            byte[] paddedARGB = new byte[buffer.Length + (padding * height)];
            for (int i = 0; i < height; i++)
            {
                Buffer.BlockCopy(buffer, i * width * 3, paddedARGB, i * ((width * 3) + padding), width * 3);
            }
            Marshal.Copy(paddedARGB, 0, pNative, paddedARGB.Length);
            bmp.UnlockBits(data);

            return ConvertToAvaloniaBitmap(bmp);
        }
        /// <summary>
        /// Locking as 32bpp ARGB gives a memory layout of B, G, R, A on little-endian machines,
        /// which matches the Bgra8888 format handed to Avalonia. The locked copy is unlocked and
        /// disposed only after the Avalonia bitmap has been built.
        /// </summary>
        public static Avalonia.Media.Imaging.Bitmap? ConvertToAvaloniaBitmap(System.Drawing.Image bitmap)
        {
            if (bitmap == null)
                return null;

            // This uses Desktop's Bitmap deliberately. The server's is a pass-through that would just return
            // the passed in bitmap if you were to call ConvertFrom(). However, we need to modify the bitmap, so
            // we need the desktop version, which will return a new bitmap.
            System.Drawing.Bitmap desktopBitmap = new System.Drawing.Bitmap(bitmap);

            var bitmapData = desktopBitmap.LockBits(new System.Drawing.Rectangle(0, 0, desktopBitmap.Width, desktopBitmap.Height),
                ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            var avaloniaBitmap = new Avalonia.Media.Imaging.Bitmap(
                Avalonia.Platform.PixelFormat.Bgra8888,
                AlphaFormat.Unpremul,
                bitmapData.Scan0,
                new Avalonia.PixelSize(bitmapData.Width, bitmapData.Height),
                new Avalonia.Vector(96, 96),
                bitmapData.Stride);

            desktopBitmap.UnlockBits(bitmapData);
            desktopBitmap.Dispose();

            return avaloniaBitmap;
        }
        /// <summary>
        /// Chosen for Bitmap arguments, including the one from GetBitmapFromRGBBuffer. Unlike the
        /// Image overload, it locks and disposes the caller's own bitmap, so that bitmap cannot be
        /// used after this call.
        /// </summary>
        public static Avalonia.Media.Imaging.Bitmap? ConvertToAvaloniaBitmap(System.Drawing.Bitmap bitmap)
        {
            if (bitmap == null)
                return null;

            System.Drawing.Bitmap desktopBitmap = bitmap;



            var bitmapData = desktopBitmap.LockBits(new System.Drawing.Rectangle(0, 0, desktopBitmap.Width, desktopBitmap.Height),
                ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            var avaloniaBitmap = new Avalonia.Media.Imaging.Bitmap(
                Avalonia.Platform.PixelFormat.Bgra8888,
                AlphaFormat.Unpremul,
                bitmapData.Scan0,
                new Avalonia.PixelSize(bitmapData.Width, bitmapData.Height),
                new Avalonia.Vector(96, 96),
                bitmapData.Stride);

            desktopBitmap.UnlockBits(bitmapData);
            desktopBitmap.Dispose();

            return avaloniaBitmap;
        }
        /// <summary>
        /// Output goes to ExtractionPath plus the ISO's base name and a separator, joined by plain
        /// concatenation, so ExtractionPath must already end with a separator.
        /// </summary>
        public static void ExtractISO(string ISOName, string ExtractionPath)
        {
            using (FileStream fs = File.Open(ISOName, FileMode.Open))
            {
                CDReader reader = new CDReader(fs, true, true);
                ExtractDirectory(reader.Root, ExtractionPath + Path.GetFileNameWithoutExtension(ISOName) + Path.DirectorySeparatorChar.ToString(), "");
                reader.Dispose();
            }
        }
        public static void ExtractDirectory(DiscUtils.DiscDirectoryInfo Dinfo, string RootPath, string PathinISO)
        {
            if (!string.IsNullOrWhiteSpace(PathinISO))
                PathinISO += Path.DirectorySeparatorChar.ToString() + Dinfo.Name;
            // Each level appends the directory's own name to RootPath, creates that directory,
            // then recurses into subdirectories before copying files.
            RootPath += Path.DirectorySeparatorChar.ToString() + Dinfo.Name;
            AppendDirectory(RootPath);

            foreach (var dir in Dinfo.GetDirectories())
            {
                // Entries that are empty, "." or "..", contain a separator, or are rooted are
                // skipped, so every joined output path is a direct child of RootPath.
                if (!IsPlainEntryName(dir.Name))
                    continue;
                ExtractDirectory(dir, RootPath, PathinISO);
            }
            foreach (var file in Dinfo.GetFiles())
            {
                if (!IsPlainEntryName(file.Name))
                    continue;
                using (Stream stream = file.OpenRead())
                {
                    using (FileStream fs = File.Create(RootPath + Path.DirectorySeparatorChar.ToString() + file.Name))
                    {
                        stream.CopyTo(fs, 0x1000);
                    }
                }
            }
        }
        private static bool IsPlainEntryName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".." &&
                name.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) < 0 &&
                !Path.IsPathRooted(name);
        }
        /// <summary>
        /// If creation fails because the path is missing or too long, it retries with the parent
        /// directory; in that case the requested directory itself is not created.
        /// </summary>
        static void AppendDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }
            catch (DirectoryNotFoundException)
            {
                AppendDirectory(Path.GetDirectoryName(path));
            }
            catch (PathTooLongException)
            {
                AppendDirectory(Path.GetDirectoryName(path));
            }

        }
    }

}
