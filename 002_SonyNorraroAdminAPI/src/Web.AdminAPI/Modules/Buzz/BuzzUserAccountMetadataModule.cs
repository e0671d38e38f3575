/*
 * Supplies Swagger documentation for the Buzz user account routes, keyed by route name so that
 * Nancy can attach each entry to the matching route in the paired module. Every entry wraps the
 * route description in SwaggerRouteMetadata and tags it "Buzz User Accounts", which groups these
 * routes together in the generated docs. Several routes name nested types from
 * BuzzUserAccountModule as their request or response models. Changing those types therefore
 * changes the published schema as well.
 */
using Nancy.Metadata.Modules;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Fluent;
using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Modules.Buzz
{
    public class BuzzUserAccountMetadataModule : MetadataModule<SwaggerRouteMetadata>
    {
        public BuzzUserAccountMetadataModule()
        {
            // Lists categories with no parameters. The entity type comes from the Contracts
            // namespace rather than from Core.
            Describe["BuzzUserAccountListCategories"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("List all available buzz categories", "Buzz User Accounts")
                    .WithDefaultResponse<List<Contracts.Entities.Buzz.BuzzCategory>>()
                );

            // All four filters are optional query parameters. Limit and offset are declared as
            // strings even though they hold numbers.
            Describe["BuzzUserAccountGetUsers"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Get the users in the specified category and service", "Buzz User Accounts")
                    .WithRequestParameter("buzzCategoryId", "string", null, false, "Filter by the specified category. It is possible to specify multiple categories.", "query")
                    .WithRequestParameter("serviceType", "string", null, false, "Filter by serviceType.", "query")
                    .WithRequestParameter("limit", "string", null, false, "Limit", "query")
                    .WithRequestParameter("offset", "string", null, false, "offset", "query")
                    .WithDefaultResponse<Contracts.Entities.PaginatedContent<Contracts.Entities.Buzz.BuzzUser>>()
                    .WithResponse(Nancy.HttpStatusCode.NotFound, "If the specified category is not available")
                );

            // userId is required and declared as a string, unlike the integer ids in the artist
            // routes.
            Describe["BuzzUserAccountGetUser"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Get the user with the specified id", "Buzz User Accounts")
                    .WithRequestParameter("userId", "string", null, true, "Id of the buzz user account")
                    .WithDefaultResponse<Contracts.Entities.Buzz.BuzzUser>()
                    .WithResponse(Nancy.HttpStatusCode.NotFound, "The specified user can not be found")
                );

            // The date bounds are optional query strings. The result is the nested
            // BuzzUserAccountHistoryExport type, not a plain entity list.
            Describe["BuzzUserAccountGetUserHistory"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Get history of subscribers and playlist subscribers for user with the specified id", "Buzz User Accounts")
                    .WithRequestParameter("userId", "string", null, true, "Id of the buzz user account")
                    .WithRequestParameter("startDate", "string", null, false, "Only include values after this date", "query")
                    .WithRequestParameter("endDate", "string", null, false, "Only include values before this date", "query")
                    .WithDefaultResponse<BuzzUserAccountModule.BuzzUserAccountHistoryExport>()
                    .WithResponse(Nancy.HttpStatusCode.NotFound, "The specified user can not be found")
                );

            // WithRequestModel is called with no name, description or location, so every setting
            // falls to the library's defaults.
            Describe["BuzzUserAccountAddUser"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Add a new user in the specified category.", "Buzz User Accounts")
                    .WithRequestModel<BuzzUserAccountModule.BuzzUserPostObject>()
                    .WithDefaultResponse<Contracts.Entities.Buzz.BuzzUser>()
                    .WithResponse(Nancy.HttpStatusCode.BadRequest, "If no valid request parameter or if user does not exist at Spotify")
                );

            // Takes the user id in the path and a full BuzzUser as the body. Its success body is
            // the same type.
            Describe["BuzzUserAccountUpdateUser"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Update an existing user.", "Buzz User Accounts")
                    .WithRequestParameter("userId", "string", null, true, "Id of user")
                    .WithRequestModel<Contracts.Entities.Buzz.BuzzUser>()
                    .WithDefaultResponse<Contracts.Entities.Buzz.BuzzUser>()
                    .WithResponse(Nancy.HttpStatusCode.BadRequest, "If no valid request parameter or if user does not exist at Spotify")
                    .WithResponse(Nancy.HttpStatusCode.NotFound, "User with id could not be found")
                );

            // No response model is attached. Success is documented as 202 Accepted, while the
            // artist delete uses 204.
            Describe["BuzzUserAccountDeleteUser"] = description => new SwaggerRouteMetadata(description)
                .With(c => c
                    .WithDescription("Delete an existing user.", "Buzz User Accounts")
                    .WithRequestParameter("userId", "string", null, true, "Id of user")
                    .WithResponse(Nancy.HttpStatusCode.Accepted, "User has been removed")
                    .WithResponse(Nancy.HttpStatusCode.BadRequest, "If no valid request parameter")
                    .WithResponse(Nancy.HttpStatusCode.NotFound, "User with id could not be found")
                );
        }
    }
}
