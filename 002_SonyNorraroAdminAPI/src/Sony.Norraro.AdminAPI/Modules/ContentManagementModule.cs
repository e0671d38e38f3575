/*
 * Serves admin HTTP endpoints under /content/{countryCode} to list, read, create, update and
 * delete content pages and content blocks, and to set the blocks of a page. Every handler reads
 * and writes through the injected ContentManager and scopes its work to CurrentApplication, which
 * comes from the base module. Handlers that look up a record by id compare its ApplicationId with
 * CurrentApplication.ID and answer NotFound on a mismatch, so another application's records look
 * the same as missing ones. Request bodies are bound with Nancy model binding, and the server
 * overwrites identity fields before saving. The countryCode segment is not read by these handlers.
 */
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.ContentManagement;
using Newtonsoft.Json;
using System.Collections.Generic;
using Sony.Norraro.ContentManagement.Data;
using System;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class ContentManagementModule : BaseModule
    {
        public ContentManagementModule(IApplicationInstanceManager applicationInstanceManager, ContentManager contentManager) : base(applicationInstanceManager)
        {
            // The service segment is parsed with ignoreCase set to true, so any casing of a
            // ServiceType name is accepted. A name that does not parse gives 404 rather than 400,
            // and the same holds in every page route that checks it.
            Get["GetPages", "/content/{countryCode}/{service}/Pages/"] = parameters =>
            {
                if (!Enum.TryParse(parameters.service, true, out ServiceType service))
                {
                    return HttpStatusCode.NotFound;
                }

                List<ContentPage> pages = contentManager.GetPages(CurrentApplication, service);

                return Response.AsJson(pages, HttpStatusCode.OK);
            };
            Get["GetPage", "/content/{countryCode}/{service}/Pages/{id}"] = parameters =>
            {
                if (!Enum.TryParse(parameters.service, true, out ServiceType service))
                {
                    return HttpStatusCode.NotFound;
                }

                int id = parameters.id;

                ContentPage page = contentManager.GetPage(id);
                // A null page passes this check, so an unknown id reaches the JSON response with
                // status OK rather than NotFound. Only a page that exists under another
                // application is rejected.
                if (page != null && page.ApplicationId != CurrentApplication.ID)
                {
                    return HttpStatusCode.NotFound;
                }

                return Response.AsJson(page, HttpStatusCode.OK);
            };
            // The parsed service here only validates the route. The stored Service comes from the
            // bound body.
            Put["UpdatePage", "/content/{countryCode}/{service}/Pages/{id}"] = parameters =>
            {
                if (!Enum.TryParse(parameters.service, true, out ServiceType service))
                {
                    return HttpStatusCode.NotFound;
                }

                int id = parameters.id;

                ContentPage contentPage = contentManager.GetPage(id);
                if (contentPage == null || contentPage.ApplicationId != CurrentApplication.ID)
                {
                    return HttpStatusCode.NotFound;
                }

                // Id and ApplicationId are copied from the stored page after binding. A body
                // therefore cannot retarget another record or move this page to another
                // application. All other fields are taken from the body as sent.
                ContentPage content = this.Bind();
                content.Id = contentPage.Id;
                content.ApplicationId = contentPage.ApplicationId;

                content = contentManager.SavePage(content);

                return Response.AsJson(content, HttpStatusCode.OK);
            };
            Post["AddPage", "/content/{countryCode}/{service}/Pages"] = parameters =>
            {
                if (!Enum.TryParse(parameters.service, true, out ServiceType service))
                {
                    return HttpStatusCode.NotFound;
                }

                // ApplicationId and Service are forced from the current application and the route,
                // whatever the body says.
                ContentPage content = this.Bind();
                content.ApplicationId = CurrentApplication.ID;
                content.Service = service;

                // PageKey must be unique per application and service, and a duplicate answers 400.
                // A null PageKey skips the check entirely.
                if (content.PageKey != null)
                {
                    ContentPage page = contentManager.GetPage(CurrentApplication, service, content.PageKey);
                    if (page != null)
                    {
                        return HttpStatusCode.BadRequest;
                    }
                }
                
                content = contentManager.SavePage(content);

                return Response.AsJson(content, HttpStatusCode.OK);
            };
            // Unlike the other page routes, this one does not parse the service segment, so any
            // value there is accepted.
            Delete["DeletePage", "/content/{countryCode}/{service}/Pages/{id}"] = parameters =>
            {
                int id = parameters.id;

                ContentPage page = contentManager.GetPage(id);
                if (page == null || page.ApplicationId != CurrentApplication.ID)
                {
                    return HttpStatusCode.NotFound;
                }
                contentManager.RemovePage(page);

                return HttpStatusCode.NoContent;
            };

            Put["SetPageBlocks", "/content/{countryCode}/{service}/Pages/{id}/blocks"] = parameters =>
            {

                int id = parameters.id;

                ContentPage page = contentManager.GetPage(id);
                if (page == null || page.ApplicationId != CurrentApplication.ID)
                {
                    return HttpStatusCode.NotFound;
                }

                // Ids gives the block list to store for the page, in the order sent.
                PageBlockOrderPostObject model = this.Bind();

                if (model.Ids != null)
                {
                    foreach (int blockId in model.Ids)
                    {
                        ContentBlock block = contentManager.GetBlock(blockId);
                        // Only ids that resolve to a block of another application are refused. An
                        // id with no block passes, so [3, 99] with no block 99 still reaches
                        // SetPageBlocks.
                        if (block != null && block.ApplicationId != CurrentApplication.ID)
                        {
                            return HttpStatusCode.BadRequest;
                        }
                    }
                }

                contentManager.SetPageBlocks(page, model.Ids);

                // The page is read again after SetPageBlocks so that the response shows the stored
                // state rather than the state before the change.
                ContentPage content = contentManager.GetPage(id);
                return Response.AsJson(content, HttpStatusCode.OK);
            };

            // Block routes have no service segment and return every block of the current
            // application.
            Get["GetBlocks", "/content/{countryCode}/Blocks/"] = parameters =>
            {
                List<ContentBlock> blocks = contentManager.GetBlocks(CurrentApplication);

                return Response.AsJson(blocks, HttpStatusCode.OK);
            };
            Get["GetBlock", "/content/{countryCode}/Blocks/{id}"] = parameters =>
            {
                int id = parameters.id;

                ContentBlock block = contentManager.GetBlock(id);
                if (block == null || block.ApplicationId != CurrentApplication.ID)
                {
                    return HttpStatusCode.NotFound;
                }

                return Response.AsJson(block, HttpStatusCode.OK);
            };
            Put["UpdateBlock", "/content/{countryCode}/Blocks/{id}"] = parameters =>
            {
                int id = parameters.id;

                ContentBlock block = contentManager.GetBlock(id);
                if (block == null || block.ApplicationId != CurrentApplication.ID)
                {
                    return HttpStatusCode.NotFound;
                }

                // As with pages, the stored Id and ApplicationId override whatever the body
                // supplied.
                ContentBlock content = this.Bind();
                content.Id = block.Id;
                content.ApplicationId = block.ApplicationId;

                content = contentManager.SaveBlock(content);

                return Response.AsJson(content, HttpStatusCode.OK);
            };
            Post["AddBlock", "/content/{countryCode}/Blocks/"] = parameters =>
            {
                // The "id" argument excludes that property from binding, and Id is then set to 0
                // explicitly, so a new block never takes its id from the request.
                ContentBlock content = this.Bind("id");
                content.Id = 0;
                content.ApplicationId = CurrentApplication.ID;

                content = contentManager.SaveBlock(content);

                return Response.AsJson(content, HttpStatusCode.OK);
            };
            Delete["DeleteBlock", "/content/{countryCode}/Blocks/{id}"] = parameters =>
            {
                int id = parameters.id;

                ContentBlock block = contentManager.GetBlock(id);
                if (block == null || block.ApplicationId != CurrentApplication.ID)
                {
                    return HttpStatusCode.NotFound;
                }
                contentManager.RemoveBlock(block);

                return HttpStatusCode.NoContent;
            };
        }

        /// <summary>
        /// Request body for SetPageBlocks, where the order of Ids is passed on unchanged.
        /// </summary>
        public class PageBlockOrderPostObject
        {
            public List<int> Ids { get; set; }
        }
    }
}
