/*
 * Creates or updates an application from its view model. A new application is seeded from the
 * fallback application: its genres are copied over, and its translations are copied when its
 * language differs and has no translations yet. Seeding runs only after the save, so the copies
 * can refer to the saved application.
 */
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.Genres;
using Sony.Norraro.Globalization;

using System.Globalization;
using System.Linq;

namespace Sony.Norraro.AdminAPI.BusinessLogic
{
    public class ApplicationsLogic
    {
        private readonly ApplicationInstanceManager _applicationInstanceManager;
        private readonly GenreManager _genreManager;
        private readonly GlobalizationHandler _globalizationHandler;

        public ApplicationsLogic(
            ApplicationInstanceManager applicationInstanceManager,
            GenreManager genreManager,
            GlobalizationHandler globalizationHandler)
        {
            _applicationInstanceManager = applicationInstanceManager;
            _genreManager = genreManager;
            _globalizationHandler = globalizationHandler;
        }

        public Application SaveApplication(AdminAPI.Modules.ApplicationViewModel applicationViewModel)
        {
            Application application;
            bool isNewApplication = false;
            // A null or zero Id means a new application; any other Id loads the existing record
            // and overwrites its fields.
            if (applicationViewModel.Id.HasValue && applicationViewModel.Id.Value != 0)
            {
                application = _applicationInstanceManager.GetApplication(applicationViewModel.Id.Value);
            }
            else
            {
                application = new Application();
                isNewApplication = true;
            }

            application.Name = applicationViewModel.Name;
            // The culture name must be one .NET recognizes; otherwise the CultureInfo constructor
            // throws before anything is saved.
            application.CultureInfo = new CultureInfo(applicationViewModel.CultureInfo);
            // Region codes are stored lowercase, so "GB" and "gb" end up as the same value.
            application.SpotifyRegionCode = applicationViewModel.SpotifyRegionCode.ToLowerInvariant();
            application.GACountryName = applicationViewModel.GACountryName;
            application.Active = applicationViewModel.Active;
            application.WorkoutMarket = applicationViewModel.WorkoutMarket;
            application.IncludeOtherPlaylists = applicationViewModel.IncludeOtherPlaylists;
            application.Services = applicationViewModel.Services;
            application.DefaultService = applicationViewModel.DefaultService;

            // The returned instance replaces the local one, and CopyTags takes its ID for the new
            // genres.
            application = _applicationInstanceManager.SaveApplication(application);

            // Existing applications are never reseeded, so an edit does not duplicate genres or
            // overwrite translations.
            if (isNewApplication)
            {
                CopyTags(application);
                CopyLanguage(application);
            }

            return application;
        }

        /// <summary>
        /// Copies the fallback application's translations into the new application's culture, for
        /// example from an "en" fallback to a new "fr-CA" application when no French text exists
        /// yet.
        /// </summary>
        private void CopyLanguage(Application application)
        {
            Application fallbackApplication = _applicationInstanceManager.GetFallbackApplication();
            string language = application.CultureInfo.TwoLetterISOLanguageName;
            // Matching is by two-letter language only: "en-US" against an "en-GB" fallback returns
            // here and copies nothing.
            if (language == fallbackApplication.CultureInfo.TwoLetterISOLanguageName) return;

            var translations = _globalizationHandler.GetTranslations(application.CultureInfo);
            if (translations.Any(t => !string.IsNullOrEmpty(t.Value)))
            {
                //only copy over translations when there are no data for the given language, as
                //1. a translation may have yet to be uploaded for a specific tag for the culture of the new application
                //2. a language file is stored at application level, wheras the tags are stored on the core application and the country-specific applications
                return;
            }

            var fallbackApplicationTranslations = _globalizationHandler.GetTranslations(fallbackApplication);
            foreach (var translation in fallbackApplicationTranslations)
            {
                _globalizationHandler.SetTranslation(translation.Key, application, translation.Value);
            }
        }

        /// <summary>
        /// Duplicates each fallback genre as a new genre owned by this application. Its Id is not
        /// copied, so each copy is a separate record.
        /// </summary>
        private void CopyTags(Application application)
        {
            var genres = _genreManager.GetGenres(application);
            // An application that already has genres is left as it is.
            if (genres.Any()) return;

            Application coreApplication = _applicationInstanceManager.GetFallbackApplication();
            var coreGenres = _genreManager.GetGenres(coreApplication);
            foreach (var coreGenre in coreGenres)
            {
                var newGenre = new Contracts.Entities.Genre.Genre
                {
                    Name = coreGenre.Name,
                    ApplicationID = application.ID,
                    GenreCategoryID = coreGenre.GenreCategoryID,
                    LastFMTag = coreGenre.LastFMTag,
                    Active = coreGenre.Active
                };
                _genreManager.SaveGenre(newGenre);
            }
        }
    }
}
