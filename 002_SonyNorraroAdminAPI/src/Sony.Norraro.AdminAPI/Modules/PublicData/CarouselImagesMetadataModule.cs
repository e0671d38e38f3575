/*
 * Supplies Swagger documentation for a market's carousel image routes, with one Describe entry per
 * route name, through Nancy's metadata module support. Each entry is built by the same fluent
 * chain: a description grouped under a shared tag, the path parameters, an optional body model,
 * and the default and error responses. Nothing here handles requests; it only describes them. The
 * keys must therefore match the names given to the routes, and the listed status codes should
 * track what those handlers return.
 */
using Nancy;
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using Sony.Norraro.Contracts.Entities;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.PublicData
{
    public class CarouselImagesMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public CarouselImagesMetadataModule()
        {
            // A single tag groups all six operations together in the generated Swagger output.
            string tag = "Carousel Images";
            Describe["GetCarouselImages"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Get all carousel images in the specified market", tag)
                .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                .WithDefaultResponse<List<CarouselImage>>());

            Describe["GetSingleCarouselImage"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Get the specified carousel image", tag)
                .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                .WithDefaultResponse<CarouselImage>()
                .WithResponse(HttpStatusCode.NotFound, "Carousel image with specified id could not be found"));

            Describe["AddCarouselImage"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Add a new carousel image to the specified market", tag)
                .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                .WithRequestModel<CarouselImage>("body", null, true, "body")
                .WithDefaultResponse<CarouselImage>());

            Describe["UpdateCarouselImage"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Update the specified carousel image", tag)
                .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                .WithRequestParameter("imageId", "string", null, true, "Carousel image id", "path")
                .WithRequestModel<CarouselImage>("body", null, true, "body")
                .WithDefaultResponse<CarouselImage>()
                .WithResponse(HttpStatusCode.NotFound, "If image with specified id can not be found")
                .WithResponse(HttpStatusCode.BadRequest, "If market of image does not match parameter"));

            Describe["DeleteCarouselImage"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Delete the specified carousel image", tag)
                .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                .WithRequestParameter("imageId", "string", null, true, "Carousel image id", "path")
                .WithResponse(HttpStatusCode.NoContent, "Image has been deleted")
                .WithResponse(HttpStatusCode.NotFound, "If image with specified id can not be found"));

            Describe["UploadCarouselImageImage"] = description => new SwaggerRouteMetadata(description)
                .With(c => c.WithDescription("Upload an image to the carousel image entity", tag)
                .WithRequestParameter("countryCode", "string", null, true, "Market id", "path")
                .WithRequestParameter("imageId", "string", null, true, "Carousel image id", "path")
                .WithRequestParameter("image", "string", null, true, "Image stream in jpeg or png format", "body")
                .WithDefaultResponse<CarouselImage>()
                .WithResponse(HttpStatusCode.NotFound, "If image with specified id can not be found")
                .WithResponse(HttpStatusCode.BadRequest, "Invalid image file or format"));
        }
    }
}
