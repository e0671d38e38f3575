/*
 * Exposes HTTP endpoints under /{countryCode}/CarouselImages to list, read, create, update and
 * delete carousel image records, and to upload the picture behind a record. Each handler stores
 * and loads records through the injected ImageCarouselManager. The write handlers set
 * ApplicationId to the current application from the base module, so a client cannot move a record
 * to another application. Image URLs change only through the upload route, which stores the
 * original file and two resized copies through ImageFactory and then saves the record; the update
 * route keeps the stored URLs.
 */
namespace Sony.Norraro.AdminAPI.Modules.PublicData
{
	using System;
	using System.Collections.Generic;
	using System.Drawing.Imaging;
	using System.IO;
	using Nancy;
	using Nancy.ModelBinding;
	using Sony.Norraro.Contracts.Abstractions;
	using Sony.Norraro.Contracts.Entities;
	using Sony.Norraro.Core.Factory;
	using Sony.Norraro.Core.ImageCarousel;

	public class CarouselImagesModule : BaseModule
	{
		public CarouselImagesModule(IApplicationInstanceManager applicationInstanceManager, ImageCarouselManager imageCarouselManager, ImageFactory imageFactory)
			: base(applicationInstanceManager, null)
		{
			Get["GetCarouselImages", "/{countryCode}/CarouselImages", true] = async (parameters, cancellationToken) =>
			{
				List<CarouselImage> images = imageCarouselManager.GetImages(CurrentApplication);

				return Response.AsJson(images);
			};

			Get["GetSingleCarouselImage", "/{countryCode}/CarouselImages/{imageId}", true] = async (parameters, cancellationToken) =>
			{
				int imageId = parameters.imageId;
				CarouselImage image = imageCarouselManager.GetImage(imageId);

				if (image == null)
				{
					return HttpStatusCode.NotFound;
				}

				return Response.AsJson(image);
			};

			Post["AddCarouselImage", "/{countryCode}/CarouselImages/", true] = async (parameters, cancellationToken) =>
			{
				CarouselImage image = this.Bind<CarouselImage>();

				// We don't want to allow them to change the application id on the image
				image.ApplicationId = CurrentApplication.ID;

				imageCarouselManager.SaveImage(image);

				return Response.AsJson(image);
			};

			Put["UpdateCarouselImage", "/{countryCode}/CarouselImages/{imageId}", true] = async (parameters, cancellationToken) =>
			{
				int imageId = parameters.imageId;

				CarouselImage existingImage = imageCarouselManager.GetImage(imageId);

				if (existingImage == null)
				{
					return HttpStatusCode.NotFound;
				}

				// Update, delete and upload answer 400 rather than 404 when the record exists but
				// belongs to another application.
				if (existingImage.ApplicationId != CurrentApplication.ID)
				{
					return HttpStatusCode.BadRequest;
				}

				// We don't want them updating the image URLs with this call as they must go through the file chain						
				CarouselImage image = this.Bind<CarouselImage>(new string[] { "originalImageUrl", "mediumImageUrl", "smallImageUrl" });
				// Id comes from the route, not the body. The three URL fields are restored from
				// the stored record because the bind above skipped them, and without this they
				// would be saved unset.
				image.Id = imageId;
				image.ApplicationId = CurrentApplication.ID;
				image.OriginalImageUrl = existingImage.OriginalImageUrl;
				image.MediumImageUrl = existingImage.MediumImageUrl;
				image.SmallImageUrl = existingImage.SmallImageUrl;

				imageCarouselManager.SaveImage(image);

				return Response.AsJson(image);
			};

			Delete["DeleteCarouselImage", "/{countryCode}/CarouselImages/{imageId}", true] = async (parameters, cancellationToken) =>
			{
				int imageId = parameters.imageId;

				CarouselImage existingImage = imageCarouselManager.GetImage(imageId);

				if (existingImage == null)
				{
					return HttpStatusCode.NotFound;
				}

				if (existingImage.ApplicationId != CurrentApplication.ID)
				{
					return HttpStatusCode.BadRequest;
				}

				imageCarouselManager.DeleteImage(existingImage);
				return HttpStatusCode.NoContent;
			};

			Put["UploadCarouselImageImage", "/{countryCode}/CarouselImages/{imageId}/image", true] = async (parameters, cx) =>
			{
				int imageId = parameters.imageId;

				CarouselImage existingImage = imageCarouselManager.GetImage(imageId);

				if (existingImage == null)
				{
					return HttpStatusCode.NotFound;
				}

				if (existingImage.ApplicationId != CurrentApplication.ID)
				{
					return HttpStatusCode.BadRequest;
				}

				System.Drawing.Image image = imageFactory.GetImage(Request.Body);

				// Only JPEG and PNG pass. A null from GetImage or any other format gives 400,
				// which also keeps GetFilename from reaching its exception below.
				if (image == null || (!image.RawFormat.Equals(ImageFormat.Jpeg) && !image.RawFormat.Equals(ImageFormat.Png)))
				{
					return HttpStatusCode.BadRequest;
				}

				// For image 7 uploaded as JPEG this yields carousel-7.jpg, and the copies below
				// become carousel-medium-7.jpg and carousel-small-7.jpg.
				string originalFileName = GetFilename("carousel-{0}.{1}", imageId, image.RawFormat);

				await imageFactory.SaveImageAsync(originalFileName, Request.Body);
				existingImage.OriginalImageUrl = originalFileName;

				// resize and save
				string resizedMediumFilename = GetFilename("carousel-medium-{0}.{1}", imageId, image.RawFormat);
				// The medium copy targets 1440x300 and the small copy 960x200, both in the
				// uploaded format.
				Stream resizedMedium = imageFactory.ResizeImage(image, new System.Drawing.Size(1440, 300), image.RawFormat);
				await imageFactory.SaveImageAsync(resizedMediumFilename, resizedMedium);
				existingImage.MediumImageUrl = resizedMediumFilename;

				string resizedSmallFilename = GetFilename("carousel-small-{0}.{1}", imageId, image.RawFormat);
				Stream resizedThumbnail = imageFactory.ResizeImage(image, new System.Drawing.Size(960, 200), image.RawFormat);
				await imageFactory.SaveImageAsync(resizedSmallFilename, resizedThumbnail);

				existingImage.SmallImageUrl = resizedSmallFilename;

				// The record is saved once, after all three files are written, so a failure during
				// any file save leaves the stored URLs unchanged. The entity returned by SaveImage
				// replaces the local copy for the response.
				existingImage = imageCarouselManager.SaveImage(existingImage);

				return Response.AsJson(existingImage);
			};
		}

		/// <summary>
		/// Fills {0} with the image id and {1} with the extension for the format. Anything other
		/// than JPEG or PNG throws.
		/// </summary>
		private string GetFilename(string filename, int imageId, System.Drawing.Imaging.ImageFormat imageFormat)
		{
			if (imageFormat.Equals(System.Drawing.Imaging.ImageFormat.Jpeg))
			{
				return String.Format(filename, imageId, "jpg");
			}

			if (imageFormat.Equals(System.Drawing.Imaging.ImageFormat.Png))
			{
				return String.Format(filename, imageId, "png");
			}

			throw new Exception("Unknown format");
		}
	}
}
