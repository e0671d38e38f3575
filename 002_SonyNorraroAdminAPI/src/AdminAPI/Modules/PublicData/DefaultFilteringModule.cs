/*
 * Reads and writes the default track search filter bounds, which are stored as double settings on
 * the global push application through SettingsManager. Both routes walk the same fixed key list,
 * so only those ten keys are read or written.
 */
namespace Sony.Norraro.AdminAPI.Modules.PublicData
{
	using System.Collections.Generic;
	using Nancy;
	using Nancy.ModelBinding;
	using Sony.Norraro.Applications;
	using Sony.Norraro.Core.Settings;
	using Sony.Norraro.Utility;

    public class DefaultFilteringModule : BaseModule
	{
		/// <summary>
		/// Whitelist of setting keys. Adding a name here makes GET return it and lets PUT write it.
		/// </summary>
		readonly List<string> _settableValues = new List<string>
		{
			"minTempo",
			"maxTempo",
			"minDanceability",
			"maxDanceability",
			"minEnergy",
			"maxEnergy",
			"minHotness",
			"maxHotness",
			"minDuration",
			"maxDuration"

		};

		public DefaultFilteringModule(SettingsManager settingsManager, ApplicationInstanceManager applicationInstanceManager)
			: base(applicationInstanceManager, null)
		{
			Get["GetDefaultFiltering","/defaultFilteringSettings"] = parameters =>
			{
				Dictionary<string, double> defaultSettings = new Dictionary<string, double>();

				foreach (string key in _settableValues)
				{
					double value = settingsManager.GetDoubleSetting(key, applicationInstanceManager.GetGlobalPushApplication());
					defaultSettings.Add(key, value);
				}

				return Response.AsJson(new DefaultFilteringSettingsViewModel { DefaultSettings = defaultSettings }, HttpStatusCode.OK);
			};

			Put["UpdateDefaultFiltering","/defaultFilteringSettings"] = parameters =>
			{
				var filteringSettings = this.Bind<DefaultFilteringSettingsViewModel>();

				if (filteringSettings == null || filteringSettings.DefaultSettings == null)
				{
					return HttpStatusCode.BadRequest;
				}

				// Keys outside the list are ignored, and listed keys missing from the body keep
				// their stored value. For example, a body holding only maxTempo changes that one
				// setting.
				foreach (string key in _settableValues)
				{
					if (filteringSettings.DefaultSettings.ContainsKey(key))
					{
						settingsManager.SetDoubleSetting(key, filteringSettings.DefaultSettings[key], applicationInstanceManager.GetGlobalPushApplication());
					}
				}


				// The response echoes the bound body, not the stored settings, so it can contain
				// ignored keys and values that were never saved.
				return Response.AsJson(filteringSettings, HttpStatusCode.OK);
			};
		}
    }

	public class DefaultFilteringSettingsViewModel
	{
		public Dictionary<string, double> DefaultSettings { get; set; }
	}

}
