/*
 * Reads and edits the carousel images that belong to an application. After every save or delete it
 * records a last-modified stamp for the CarouselImage entity type through LastModifiedManager, so
 * modification checks see the change.
 */
using System.Collections.Generic;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.LastModified;

namespace Sony.Norraro.Core.ImageCarousel
{
    public class ImageCarouselManager
    {
        private readonly LastModifiedManager _lastModifiedManager;

        public ImageCarouselManager(LastModifiedManager lastModifiedManager)
        {
            _lastModifiedManager = lastModifiedManager;
        }

        public List<CarouselImage> GetImages(Application application)
        {
            // Order is quoted with backticks because ORDER is a reserved word in MySQL; images
            // come back in their display order.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<CarouselImage>("WHERE ApplicationId=@0 ORDER BY `Order`", application.ID);
        }

        public CarouselImage GetImage(int imageId)
        {
            return PetaPocoRepository.ReadOnlyInstance.SingleOrDefault<CarouselImage>(imageId);
        }

        public CarouselImage SaveImage(CarouselImage image)
        {
            // An Id of 0 marks a new image: the value returned by Insert is stored as its Id, and
            // any other Id is treated as an update.
            if (image.Id == 0)
            {
                image.Id = PetaPocoRepository.Instance.Insert(image);
            }
            else
            {
                PetaPocoRepository.Instance.Update(image);
            }

            // The stamp is written after the insert or update, under the image's own
            // ApplicationId.
            _lastModifiedManager.SetLastModifyDate(image.ApplicationId, EntityType.CarouselImage);
            return image;
        }

        public void DeleteImage(CarouselImage image)
        {
            PetaPocoRepository.Instance.Delete(image);
            _lastModifiedManager.SetLastModifyDate(image.ApplicationId, EntityType.CarouselImage);
        }
    }
}
