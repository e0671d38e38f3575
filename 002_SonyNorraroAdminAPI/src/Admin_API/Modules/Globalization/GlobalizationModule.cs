/*
 * HTTP endpoints for managing translation keys and per-culture translation values, plus a list of
 * the cultures .NET knows about. Requests go to GlobalizationHandler2, which stores keys and
 * translations: keys are added, listed and deleted by numeric id, and values are read or written
 * per culture. A translation write resolves each key id through the handler before setting the
 * value, then returns the culture's whole translation list so the caller sees the stored state.
 */
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.Applications;
using Sony.Norraro.Globalization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Sony.Norraro.AdminAPI.Modules.Globalization
{
    public class GlobalizationModule : BaseModule
    {
        public GlobalizationModule(GlobalizationHandler2 globalizationHandler, ApplicationInstanceManager applicationInstanceManager) : base(applicationInstanceManager, null)
        {
            Get["GetGlobalizationLanguages", "/globalization/Languages"] = parameters =>
            {
                // AllCultures yields neutral and specific cultures, so the list holds both "en"
                // and "en-US" style names.
                CultureInfo[] languages = CultureInfo.GetCultures(CultureTypes.AllCultures);
                // Projected into anonymous objects so the JSON carries only a display name and the
                // culture name used by the value routes.
                var languagesDescriptions =
                    languages.Select(c => new { Description = c.DisplayName, Value = c.Name })
                    .ToList();

                return Response.AsJson(languagesDescriptions);
            };

            Get["GetGlobalizationKeys", "/globalization/Keys"] = parameters =>
            {
                var keys = globalizationHandler.GetKeys();

                return Response.AsJson(keys);
            };

            Post["AddGlobalizationKey", "/globalization/Keys/"] = parameters =>
            {
                // The key is read as the raw request body text, not as JSON, so a client must send
                // the bare key string.
                var key = new StreamReader(Request.Body).ReadToEnd();

                if (string.IsNullOrWhiteSpace(key))
                    return HttpStatusCode.BadRequest;

                // The duplicate check uses StringComparison.InvariantCulture, which compares
                // linguistically rather than ordinally; an existing key answers 400 instead of a
                // second copy.
                GlobalizationKey exists = globalizationHandler.GetKeys().FirstOrDefault(k => k.Key.Equals(key, StringComparison.InvariantCulture));

                if (exists != null)
                    return HttpStatusCode.BadRequest;

                GlobalizationKey addedKey = globalizationHandler.AddKey(key);

                return Response.AsJson(addedKey);
            };

            Delete["DeleteGlobalizationKey", "/globalization/Keys/{keyId}"] = parameters =>
            {
                // keyId is the numeric key id from the route, not the key text.
                int keyId = int.Parse(parameters.keyId);

                GlobalizationKey keyToDelete = globalizationHandler.GetKey(keyId);

                globalizationHandler.DeleteKey(keyToDelete);

                // Answers 202 Accepted with no body.
                return HttpStatusCode.Accepted;
            };

            Get["GetGlobalizationValues", "/globalization/{cultureValue}/Values"] = parameters =>
            {
                string cultureValue = (string)parameters.cultureValue;

                if (string.IsNullOrWhiteSpace(cultureValue))
                    return HttpStatusCode.BadRequest;

                // The route segment is a culture name such as "fr-FR", turned into a cached
                // CultureInfo for the handler.
                CultureInfo cultureInfo = CultureInfo.GetCultureInfo(cultureValue);

                var translations = globalizationHandler.GetTranslations(cultureInfo);

                return Response.AsJson(translations);
            };

            Post["AddGlobalizationValues", "/globalization/{cultureValue}/Values"] = parameters =>
            {
                string cultureValue = (string)parameters.cultureValue;

                if (string.IsNullOrWhiteSpace(cultureValue))
                    return HttpStatusCode.BadRequest;

                CultureInfo cultureInfo = CultureInfo.GetCultureInfo(cultureValue);

                // Binds the request body, e.g. {"Values":[{"KeyId":3,"Value":"Bonjour"}]}, into
                // the nested GlobalizationValues type.
                var globalizationKeyValues = this.Bind<GlobalizationValues>();

                // A missing body, a missing list or an empty list all answer 400 before anything
                // is written.
                if (globalizationKeyValues == null ||
                    globalizationKeyValues.Values == null ||
                    !globalizationKeyValues.Values.Any())
                    return HttpStatusCode.BadRequest;

                // Pairs are written one at a time, so a later pair can be stored after an earlier
                // one.
                foreach (var pair in globalizationKeyValues.Values)
                {
                    GlobalizationKey key = globalizationHandler.GetKey(pair.KeyId);

                    globalizationHandler.SetTranslation(key, cultureInfo, pair.Value);
                }

                return Response.AsJson(globalizationHandler.GetTranslations(cultureInfo));
            };
        }

        /// <summary>
        /// Request body shape for the value-setting route: a list of key id and translation pairs.
        /// </summary>
        public class GlobalizationValues
        {
            public List<GlobalizationValue> Values { get; set; }
        }

        /// <summary>
        /// One translation: KeyId refers to an existing key's numeric id and Value is the text for
        /// the route's culture.
        /// </summary>
        public class GlobalizationValue
        {
            public int KeyId { get; set; }
            public string Value { get; set; }
        }
    }
}
