/*
 * Tests core services taken from the container: application records, market translations, the
 * distributed cache for lists, and error logging. Each test writes through a service and reads
 * back through a service resolved again or straight from the database. The values checked
 * therefore have to come from storage.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Applications;
using Sony.Norraro.Database;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.Globalization.v3;
using Xunit;

namespace Norraro.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void ApplicationRoundTripsThroughNorraroMapperAndFallsBack()
        {
            var manager = Services.Get<ApplicationInstanceManager>();
            var saved = manager.SaveApplication(new Application { Name = "Chile", CultureInfo = new CultureInfo("es-CL"), SpotifyRegionCode = "CL", Active = true, Services = new List<string> { "spotify", "deezer" } });
            manager.SaveApplication(new Application { Name = "Latin", CultureInfo = new CultureInfo("es-MX"), SpotifyRegionCode = "Latin", Active = true });
            manager.SaveApplication(new Application { Name = "Global", CultureInfo = new CultureInfo("en-US"), SpotifyRegionCode = "GLOBAL", Active = true, FallbackApplication = true });

            // Reads go through a manager resolved again from the container.
            var fresh = Services.Get<ApplicationInstanceManager>();
            var chile = fresh.GetApplication(saved.ID);
            Assert.Equal("es-CL", chile.CultureInfo.Name);
            Assert.Equal(new[] { "spotify", "deezer" }, chile.Services);
            // PE has no application of its own, and the special fallback is expected to return the
            // Latin application.
            Assert.Equal("Latin", fresh.GetRegularApplicationByCountrySpecialFallback("PE").Name);
            // SE has no application either, so the plain lookup falls back to the one flagged
            // FallbackApplication. With fallback off it returns null.
            Assert.Equal("Global", fresh.GetApplicationByCountry("SE").Name);
            Assert.Null(fresh.GetApplicationByCountry("SE", fallback: false));
        }

        [Fact]
        public void MarketTranslationIsStoredThenUpdated()
        {
            var handler = Services.Get<MarketGlobalizationHandler>();
            handler.SetKey(new MarketGlobalizationKey { Key = "title", Context = "home", ApiConsumerId = 7, DefaultValue = "Hello" });
            handler.SetTranslation("title", "home", 7, 3, "Hola");
            Assert.Equal("Hola", handler.GetTranslation("title", "home", 3).Value);

            // Setting the same key, context and ids again replaces the stored value instead of
            // adding a second one.
            handler.SetTranslation("title", "home", 7, 3, "Buenas");
            Assert.Equal("Buenas", handler.GetTranslation("title", "home", 3).Value);
            // A lookup with a different last argument finds no translation and returns null.
            Assert.Null(handler.GetTranslation("title", "home", 4));
            Assert.Equal("Hello", handler.GetKey("title", "home", 7).DefaultValue);
        }

        [Fact]
        public void LongListIsCachedInChunksAndLostWithAnyChunk()
        {
            var cache = Services.Get<DistributedCacheHandler>();
            var key = "tracks" + System.Guid.NewGuid();
            // 123 items are written as a list that is stored in chunks.
            var items = Enumerable.Range(1, 123).Select(i => "track" + i).ToList();
            cache.PutList(key, items);
            Assert.Equal(items, cache.GetList<string>(key));

            // Removing just the chunk keyed Range:{key}|1 makes the whole list read as null, not
            // as a partial list.
            cache.Remove($"Range:{key}|1");
            Assert.Null(cache.GetList<string>(key));
            Assert.Null(cache.GetList<string>("missing"));
        }

        [Fact]
        public void ErrorOutsideAWebRequestIsLoggedToTheDatabase()
        {
            var message = "playlist import failed " + System.Guid.NewGuid();
            // Setting the application name first lets the query below find this exact row, and the
            // GUID in the message makes the count exactly 1.
            ErrorLoggingManager.Instance.CurrentApplicationName = "FoundationTests";
            ErrorLoggingManager.Instance.LogError(message);

            using (var connection = DatabaseHandler.GetOpenConnection())
            {
                var command = new MySqlCommand("SELECT COUNT(*) FROM elmah_error WHERE Application = 'FoundationTests' AND Message = @message", connection);
                command.Parameters.AddWithValue("@message", message);
                Assert.Equal(1L, (long)command.ExecuteScalar());
            }
        }
    }
}
