/*
 * Reads and writes Application rows through the shared PetaPocoRepository instance: it loads every
 * row, inserts, updates a fixed set of columns, deletes by ID, and reads the region strings linked
 * to one application from tblMarketRegion.
 */
namespace Sony.Norraro.Applications
{
    using System.Collections.Generic;
    using Sony.Norraro.Contracts.Entities;
    using PetaPoco.Business;

    public class ApplicationFactory
    {
        public List<Application> GetApplications()
        {
            return PetaPocoRepository.Instance.Fetch<Application>();
        }

        internal void UpdateApplication(Application app)
        {
            // Only these named columns are written by the update, so any column missing from this
            // list keeps its stored value even if the property changed on app.
            IEnumerable<string> updateFields = new List<string>
            {
                "strLanguageID",
                "strSpotifyRegionID",
                "strName",
                "blnActive",
                "strGACountryName",
                "blnWorkout",
                "blnIncludeOtherPlaylists",
                "strDefaultService",
                "strServiceList"
            };
            PetaPoco.Business.PetaPocoRepository.Instance.Update(app, updateFields);
        }

        internal Application InsertApplication(Application app)
        {
            var newId = PetaPocoRepository.Instance.Insert(app);
            // The key returned by Insert is copied onto the same instance, which is returned so
            // callers can use the stored ID.
            app.ID = newId;

            return app;
        }

        internal void RemoveApplication(Application app)
        {
            PetaPocoRepository.Instance.Delete<Application>(app.ID);
        }

        internal List<string> GetApplicationMarkets(Application app)
        {
            // Yields one string per matching row, so an application with no linked rows gives an
            // empty list.
            return PetaPocoRepository.Instance.Fetch<string>("SELECT Region FROM tblMarketRegion WHERE ApplicationInstanceId = @0", app.ID);
        }
    }
}
