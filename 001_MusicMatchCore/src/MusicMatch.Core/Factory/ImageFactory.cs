/*
 * Stores and fetches editorial images and category icons in object storage through StorageFactory,
 * picking one of three fixed bucket names and prefixing each with the configured bucket prefix
 * when one is set. Uploads either keep the stream as given, or first redraw it with GDI+ to a
 * fixed size and encode it as PNG. The resized copy goes to the thumbnail or icon bucket, and the
 * unchanged input goes to the original bucket. Reads return buffered streams from StorageFactory,
 * or null when the read fails. Helper methods decode a stream to check its format and then rewind
 * it so the same stream can still be uploaded.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Sony.Norraro.Contracts.Abstractions;
using Size = System.Drawing.Size;

namespace Sony.Norraro.Core.Factory
{
    public class ImageFactory : IImageFactory
    {
        /// <summary>
        /// When non-blank, this is joined to every bucket name with a hyphen; when null, empty or
        /// whitespace, bucket names are used unchanged.
        /// </summary>
        private readonly string _bucketPrefix;
        private readonly StorageFactory _storageFactory;
        private const string OriginalBucketName = "sony-editorialimages-original";
        private const string ThumbnailBucketName = "sony-editorialimages";
        private const string IconBucket = "sony-playlistcategoryicon";
        /// <summary>
        /// Thumbnail target of 128 wide by 202 high; images are stretched to exactly this box, not
        /// cropped or padded.
        /// </summary>
        private readonly Size _resizeSize = new Size(128, 202);
        private readonly Size _iconSize = new Size(128, 128);

        public ImageFactory(string bucketPrefix, StorageFactory storageFactory)
        {
            _bucketPrefix = bucketPrefix;
            _storageFactory = storageFactory;
        }

        public Stream GetOriginal(string fileName)
        {
            // StorageFactory.GetObject catches every failure and returns null, so a missing
            // original comes back as null rather than an exception.
            return _storageFactory.GetObject(fileName, GetBucketName(OriginalBucketName));
        }

        private string GetBucketName(string bucketName)
        {
            // Example: prefix "dev" with ThumbnailBucketName gives "dev-" followed by that
            // constant; a blank prefix returns the constant as is.
            if (!string.IsNullOrWhiteSpace(_bucketPrefix))
            {
                return $"{_bucketPrefix}-{bucketName}";
            }

            return bucketName;
        }

        public Stream GetThumbnail(string fileName)
        {
            return _storageFactory.GetObject(fileName, GetBucketName(ThumbnailBucketName));
        }

        public void DeleteImage(string fileName)
        {
            // Thumbnail is deleted before the original; nothing here catches an exception from the
            // first delete, so one would stop the second from running.
            _storageFactory.DeleteObject(fileName, GetBucketName(ThumbnailBucketName));
            _storageFactory.DeleteObject(fileName, GetBucketName(OriginalBucketName));
        }

        /// <summary>
        /// Uploads the stream unchanged to the thumbnail bucket only; unlike
        /// SaveResizedAndOrignalImage, nothing is resized and no original copy is kept.
        /// </summary>
        public async Task SaveImageAsync(string fileName, Stream stream)
        {
            await _storageFactory.PutObjectAsync(fileName, GetBucketName(ThumbnailBucketName), stream);
        }

        public void SaveResizedAndOrignalImage(string fileName, Stream stream)
        {
            // ResizeImage rewinds the input before decoding it, so the resize works even if the
            // caller has already read the stream.
            var resizedStream = this.ResizeImage(stream, _resizeSize);
            _storageFactory.PutObject(fileName, GetBucketName(ThumbnailBucketName), resizedStream);
            _storageFactory.PutObject(fileName, GetBucketName(OriginalBucketName), stream);
        }

        public void SavePlaylistCategoryIcon(string fileName, Stream stream)
        {
            var resizedStream = this.ResizeImage(stream, _iconSize);
            _storageFactory.PutObject(fileName, GetBucketName(IconBucket), resizedStream);
        }



        /// <summary>
        /// This overload takes an Image that is already decoded and does not dispose it, so the
        /// caller keeps ownership; only PNG and JPEG output are supported.
        /// </summary>
        public Stream ResizeImage(Image image, Size size, ImageFormat imageFormat)
        {
            
            Image outputBitmap = new Bitmap(size.Width, size.Height);

            using (var graphics = Graphics.FromImage(outputBitmap))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                // Passing a width and height scales the whole source into that rectangle, so the
                // aspect ratio changes whenever the source proportions differ from the target
                // size.
                graphics.DrawImage(image, 0, 0, size.Width, size.Height);
            }

            Stream outputStream;
            if (imageFormat.Equals(ImageFormat.Png))
            {
                outputStream = GetPNGStream(outputBitmap);
            }
            else if (imageFormat.Equals(ImageFormat.Jpeg))
            {
                outputStream = GetHighQualityJpeg(outputBitmap);
            }
            else
            {
                // Any other format is rejected only after the drawing is done.
                throw new Exception("Unsupported imageFormat");
            }
            outputBitmap.Dispose();
            // The encoder leaves the position at the end of the written data; rewinding lets
            // callers read or upload from the start.
            outputStream.Position = 0;
            return outputStream;
        }

        public Stream ResizeImage(Stream inputStream, Size size)
        {
            inputStream.Position = 0;
            // Decoding reads the stream from position 0, set just above.
            Image sourceBitmap = Image.FromStream(inputStream);

            //format to png
            Image outputBitmap = new Bitmap(size.Width, size.Height);

            using (var graphics = Graphics.FromImage(outputBitmap))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.DrawImage(sourceBitmap, 0, 0, size.Width, size.Height);
            }

            // Output is always PNG, whatever format the input was.
            var outputStream = GetPNGStream(outputBitmap);
            sourceBitmap.Dispose();
            outputBitmap.Dispose();
            outputStream.Position = 0;
            return outputStream;
        }

        private Stream GetPNGStream(Image outputBitmap)
        {
            MemoryStream outMemoryStream = new MemoryStream();
            outputBitmap.Save(outMemoryStream, ImageFormat.Png);
            return outMemoryStream;
        }

        private Stream GetHighQualityJpeg(Image outputBitmap)
        {
            ImageCodecInfo jpgEncoder = GetImageEncoders(ImageFormat.Jpeg);
            Encoder encoderQuality = Encoder.Quality;
            EncoderParameters encoderParameters = new EncoderParameters();
            // The JPEG quality parameter runs from 0 to 100; 90 keeps most detail while still
            // compressing.
            encoderParameters.Param[0] = new EncoderParameter(encoderQuality, 90L);
            MemoryStream outMemoryStream = new MemoryStream();
            outputBitmap.Save(outMemoryStream, jpgEncoder, encoderParameters);
            return outMemoryStream;
        }

        private ImageCodecInfo GetImageEncoders(ImageFormat format)
        {
            var codecs = ImageCodecInfo.GetImageDecoders();
            // Matches the codec whose FormatID equals the format's Guid; FirstOrDefault yields
            // null when no codec matches.
            var jpgCodec = codecs.FirstOrDefault(codec => codec.FormatID == format.Guid);
            return jpgCodec;
        }

        /// <summary>
        /// Returns true only when the content decodes as JPEG or PNG. Only OutOfMemoryException is
        /// caught and leaves the result false; any other decoding exception reaches the caller.
        /// </summary>
        public bool IsValidImageAndAllowedFormat(Stream requestStream)
        {
            bool result = false;
            try
            {
                var image = Image.FromStream(requestStream);
                result = image.RawFormat.Equals(ImageFormat.Jpeg) || image.RawFormat.Equals(ImageFormat.Png);
            }
            catch (OutOfMemoryException)
            {

            }

            // Rewound whether or not decoding succeeded, so the caller can pass the same stream on
            // to resize or upload.
            requestStream.Position = 0;
            return result;
        }

        public Image GetImage(Stream requestStream)
        {
            try
            {
                // Every decoding failure becomes null; on success the caller owns the returned
                // Image and must dispose it.
                return Image.FromStream(requestStream);
            }
            catch (Exception)
            {
                return null;
            }
            
        }
    }
}
