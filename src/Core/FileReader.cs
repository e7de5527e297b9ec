using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Kickoff.Core
{
    /// <summary>A file's signature, publisher and icon. The signature check is slow, so it is kept per file.</summary>
    public sealed class FileReader(Db db)
    {
        public FileFacts Facts(string path)
        {
            // An unchanged file keeps its answer: the stamp is its size and last write time.
            var info = new FileInfo(path);
            var stamp = $"{info.Length}:{info.LastWriteTimeUtc.Ticks}";
            if (db.GetFile(path, stamp) is { } known) return known;

            var (sign, signer) = Native.Signature(path);
            var version = FileVersionInfo.GetVersionInfo(path);
            var facts = new FileFacts
            {
                Sign = sign,
                Signer = signer,
                Company = version.CompanyName?.Trim() ?? "",
                Description = version.FileDescription?.Trim() ?? "",
            };
            db.PutFile(path, stamp, facts);
            return facts;
        }

        /// <summary>The file's icon, frozen so that the UI thread can show what a background scan read.</summary>
        public FileIcon? Icon(string path)
        {
            try
            {
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (icon == null) return null;
                var image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                image.Freeze();
                return new FileIcon(image);
            }
            catch (Exception ex)
            {
                Log.Write($"Icon of {path}: {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// A file's icon, shown as an ImageSource. The WPF type stays behind this one, so that code which only
    /// passes icons along (Scanner, Demo) can be compiled where WPF is not installed, as in the tests on Linux.
    /// </summary>
    public sealed class FileIcon(ImageSource image)
    {
        readonly ImageSource _image = image;

        public static implicit operator ImageSource?(FileIcon? icon) => icon?._image;
    }
}
