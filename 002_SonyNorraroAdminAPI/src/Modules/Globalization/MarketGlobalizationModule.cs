/*
 * Exposes Nancy HTTP routes that manage globalization keys and per-application translation values
 * by delegating to MarketGlobalizationHandler. Key routes work on key definitions alone, while
 * value routes also need the CurrentApplication supplied by BaseModule and answer 400 without it.
 * Every write route replaces a missing or zero ApiConsumerId with 1 before calling the handler,
 * and returns 202 Accepted once the handler call returns.
 */
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Globalization.v3;
using System;
using System.Collections.Generic;
using System.Linq;
using Sony.Norraro.ErrorLogging;

namespace Sony.Norraro.AdminAPI.Modules.Globalization
{
  public class MarketGlobalizationModule : BaseModule
  {
    /// <summary>
    /// Substituted whenever a request leaves the consumer id at 0 or omits it, because a bound int
    /// property defaults to 0.
    /// </summary>
    private const int DefaultApiConsumerId = 1;

    /// <summary>
    /// One serialized row joining a key's metadata with the current application's translation for
    /// it.
    /// </summary>
    public class GlobalizationResult
    {
      public string Key { get; set; }
      public string Context { get; set; }
      public string DefaultValue { get; set; }
      public string Description { get; set; }
      public string Value { get; set; }
      public string CountryCode { get; set; }
      public int ApiConsumerId { get; set; } 
    }

    /// <summary>
    /// Request body for value writes; a null Value means delete in the batch route but is passed
    /// straight to SetTranslation in the single route.
    /// </summary>
    public class GlobalizationUpdate
    {
      public string Key { get; set; }
      public string Context { get; set; }
      public Int32 ApiConsumerId { get; set; }
      public string Value { get; set; }
    }

    public class GlobalizationUpdates
    {
      public List<GlobalizationUpdate> Values { get; set; } 
    }

    public MarketGlobalizationModule(MarketGlobalizationHandler globalizationHandler, IApplicationInstanceManager applicationInstanceManager) 
      : base(applicationInstanceManager)
    {
      Get["GetMarketGlobalizationKeys", "/marketglobalization/Keys"] = _ =>
      {
        List<MarketGlobalizationKey> keys = globalizationHandler.GetKeys();
        return Response.AsJson(keys);
      };

      Post["AddMarketGlobalizationKey", "/marketglobalization/Keys/"] = _ =>
      {
        MarketGlobalizationKey key = this.Bind<MarketGlobalizationKey>();
        // An omitted apiConsumerId in the body binds as 0, so it becomes 1 here.
        if (key.ApiConsumerId == 0) key.ApiConsumerId = DefaultApiConsumerId;
        globalizationHandler.SetKey(key);
        return HttpStatusCode.Accepted;
      };

      Delete["DeleteMarketGlobalizationKey", "/marketglobalization/Keys/"] = _ =>
      {
        // Request.Query yields dynamic values, so the null, blank and zero checks below are
        // resolved at runtime.
        var key = Request.Query.key;
        var context = Request.Query.context;
        var apiConsumerId = Request.Query.apiConsumerId;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(context)) return HttpStatusCode.BadRequest;
        // An absent query parameter is null; both that case and 0 fall back to 1.
        if (apiConsumerId == null || apiConsumerId == 0)
        {
          apiConsumerId = DefaultApiConsumerId;
        }
        globalizationHandler.DeleteKey(key,context, apiConsumerId);
        return HttpStatusCode.Accepted;
      };

      Get["GetMarketGlobalizationValues", "/marketglobalization/{countryCode}/Values"] = _ =>
      {
        if (CurrentApplication == null) return HttpStatusCode.BadRequest;
        Dictionary<MarketGlobalizationKey, MarketGlobalizationValue> resultSet = globalizationHandler.GetTranslations(CurrentApplication.ID);
        // Value is null when the handler pairs a key with no translation, and CountryCode comes
        // from the current application's region code, not from the route segment.
        var result = resultSet.Select(kvp => new GlobalizationResult
        {
          Key = kvp.Key.Key,
          Context = kvp.Key.Context,
          Description = kvp.Key.Description,
          DefaultValue = kvp.Key.DefaultValue,
          Value = kvp.Value != null ? kvp.Value.Value : null,
          CountryCode = CurrentApplication.SpotifyRegionCode,
          ApiConsumerId = kvp.Key.ApiConsumerId
        });
        return Response.AsJson(result);
      };

      Post["AddMarketGlobalizationValue", "/marketglobalization/{countryCode}/Value"] = _ =>
      {
        GlobalizationUpdate g = this.Bind<GlobalizationUpdate>();
        if (CurrentApplication == null || g == null || g.Key == null || g.Context == null)
        {
          return HttpStatusCode.BadRequest;
        }

        if (g.ApiConsumerId == 0) g.ApiConsumerId = DefaultApiConsumerId;
        globalizationHandler.SetTranslation(g.Key, g.Context, g.ApiConsumerId, CurrentApplication.ID, g.Value);
        return HttpStatusCode.Accepted;
      };

      Post["AddMarketGlobalizationValues", "/marketglobalization/{countryCode}/Values"] = _ =>
      {
        GlobalizationUpdates updates = this.Bind<GlobalizationUpdates>();
        
        if (CurrentApplication == null || updates == null || updates.Values == null)
        {
          return HttpStatusCode.BadRequest;
        }

        // Items are applied one by one in order, so a batch holding {Key "a", Value "x"} and {Key
        // "b", Value null} sets "a" and then deletes "b"'s value.
        foreach (GlobalizationUpdate g in updates.Values)
        {
          if (g.ApiConsumerId == 0) g.ApiConsumerId = DefaultApiConsumerId;
          if (g.Value != null)
          {
            globalizationHandler.SetTranslation(g.Key, g.Context, g.ApiConsumerId, CurrentApplication.ID, g.Value);
          }
          else
          {
            globalizationHandler.DeleteValue(g.Key, g.Context, g.ApiConsumerId, CurrentApplication.ID);
          }
        }
        return HttpStatusCode.Accepted;
      };

      Delete["DeleteMarketGlobalizationValues", "/marketglobalization/{countryCode}/Values"] = _ =>
      {
        var key = Request.Query.key;
        var context = Request.Query.context;
        var apiConsumerId = Request.Query.apiConsumerId;

        // Unlike the key delete route, this one also needs a current application, because values
        // are stored per application id.
        if (CurrentApplication == null || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(context))
        {
          return HttpStatusCode.BadRequest;
        }
        if (apiConsumerId == null || apiConsumerId == 0)
        {
          apiConsumerId = DefaultApiConsumerId;
        }
        // Removes only this application's translation; the key definition stays, so the key is
        // still returned with a null Value.
        globalizationHandler.DeleteValue(key, context, apiConsumerId, CurrentApplication.ID);
        return HttpStatusCode.Accepted;
      };

    }


  }
}
