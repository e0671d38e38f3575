/*
 * Image operations keyed by file name: reading originals and thumbnails, saving, deleting,
 * resizing with System.Drawing, and checking uploaded streams.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;

namespace Sony.Norraro.Contracts.Abstractions
{
    public interface IImageFactory
    {
        Stream GetOriginal(string fileName);

        Stream GetThumbnail(string fileName);

        void DeleteImage(string fileName);

        Task SaveImageAsync(string fileName, Stream stream);

        void SaveResizedAndOrignalImage(string fileName, Stream stream);

        void SavePlaylistCategoryIcon(string fileName, Stream stream);
        /// <summary>
        /// One overload takes a loaded Image and an explicit output format; the other takes a raw
        /// stream.
        /// </summary>
        Stream ResizeImage(Image image, Size size, ImageFormat imageFormat);
        Stream ResizeImage(Stream inputStream, Size size);
        bool IsValidImageAndAllowedFormat(Stream requestStream);
        Image GetImage(Stream requestStream);
    }
}
