/*
 * Exposes create, read, update and delete HTTP routes for API consumer records, passing each to
 * the injected ApiConsumerManager and returning results as JSON. The base module gets no logger
 * here and adds its authentication requirement, so every route refuses unauthenticated callers.
 * Routes that take {id} parse it as an integer and load the stored record first. They answer 400
 * Bad Request both for a non-numeric id and for an id with no record.
 */
using System.Collections.Generic;
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.ApiConsumer;
using Sony.Norraro.Contracts.Abstractions;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class ApiConsumerModule : BaseModule
    {
        public ApiConsumerModule(IApplicationInstanceManager applicationInstanceManager, ApiConsumerManager apiConsumerManager) 
            : base(applicationInstanceManager)
        {
            // Returns the manager's whole list, with no paging or filtering.
            Get["GetApiConsumers", "/ApiConsumers/"] = parameters =>
            {
                List<Sony.Norraro.ApiConsumer.ApiConsumer> apiConsumers = apiConsumerManager.GetApiConsumers();
                return Response.AsJson<List<Sony.Norraro.ApiConsumer.ApiConsumer>>(apiConsumers);
            };

            Post["AddApiConsumers", "/ApiConsumers/"] = parameters =>
            {
                // The "id" argument stops any id in the request body from being bound, so the
                // stored id comes from AddApiConsumer, and its returned object is what gets sent
                // back.
                var apiConsumer = this.Bind<Sony.Norraro.ApiConsumer.ApiConsumer>("id");
                if (apiConsumer == null)
                {
                    return HttpStatusCode.BadRequest;
                }

                apiConsumer = apiConsumerManager.AddApiConsumer(apiConsumer);

                return Response.AsJson<Sony.Norraro.ApiConsumer.ApiConsumer>(apiConsumer);
            };

            Get["GetSingleApiConsumer", "/ApiConsumers/{id}"] = parameters =>
            {
                int id;
                // An id such as "abc" or "1.5" fails TryParse and ends here, before the manager is
                // called.
                if (!int.TryParse((string)parameters.id, out id))
                {
                    return HttpStatusCode.BadRequest;
                }

                var apiConsumer = apiConsumerManager.GetApiConsumer(id);
                if (apiConsumer == null)
                {
                    return HttpStatusCode.BadRequest;
                }

                return Response.AsJson<Sony.Norraro.ApiConsumer.ApiConsumer>(apiConsumer);
            };

            Put["UpdateApiConsumer", "/ApiConsumers/{id}"] = parameters =>
            {
                int id;
                if (!int.TryParse((string)parameters.id, out id))
                {
                    return HttpStatusCode.BadRequest;
                }

                var apiConsumer = apiConsumerManager.GetApiConsumer(id);
                if (apiConsumer == null)
                {
                    return HttpStatusCode.BadRequest;
                }

                // Unlike the POST route, the whole body binds here, including any id. The next
                // line overwrites it with the stored record's id, so a body naming id 7 sent to
                // /ApiConsumers/3 still updates record 3.
                var updatedApiConsumer = this.Bind<Sony.Norraro.ApiConsumer.ApiConsumer>();
                updatedApiConsumer.Id = apiConsumer.Id;

                apiConsumerManager.UpdateApiConsumer(updatedApiConsumer);

                // The bound object is echoed as sent, not reloaded from the manager after the
                // update.
                return Response.AsJson<Sony.Norraro.ApiConsumer.ApiConsumer>(updatedApiConsumer);
            };

            Delete["DeleteApiConsumer", "/ApiConsumers/{id}"] = parameters =>
            {
                int id;
                if (!int.TryParse((string)parameters.id, out id))
                {
                    return HttpStatusCode.BadRequest;
                }

                var apiConsumer = apiConsumerManager.GetApiConsumer(id);
                if (apiConsumer == null)
                {
                    return HttpStatusCode.BadRequest;
                }

                apiConsumerManager.DeleteApiConsumer(apiConsumer);

                // 204 carries no body, so the deleted record is not returned.
                return HttpStatusCode.NoContent;
            };
        }
    }
}
