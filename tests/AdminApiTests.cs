/*
 * Exercises the admin HTTP API end to end: it starts the API in-process on a free loopback port
 * and sends real requests through one shared client that already carries the auth header. Because
 * the client is lazy, the first test to use it starts the server, and later tests reuse the same
 * server and port. Each test makes its own data under random keys or region codes built from
 * GUIDs. That lets tests share one server and database without tripping the duplicate checks the
 * tests themselves assert. Responses are parsed as JSON, and the tests check status codes, stored
 * values, ordering and the shape of error bodies.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Sony.Norraro.AdminApi;
using Xunit;

namespace Norraro.Tests
{
    public class AdminApiTests
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode runs the factory once even when tests in this class
        /// call it at the same time, so only one server is started.
        /// </summary>
        private static readonly Lazy<HttpClient> _client = new Lazy<HttpClient>(() =>
        {
            // Binding to port 0 lets the operating system pick a free port; the listener is
            // stopped right away so the server can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = new Uri($"http://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/");
            listener.Stop();
            // The server is started on the chosen URL before the client that talks to it is built.
            Program.Start(url);
            var client = new HttpClient { BaseAddress = url };
            // Every request sent through this client carries the NorraroAuthentication header; the
            // anonymous client in the last test lacks it and gets 401.
            client.DefaultRequestHeaders.Add("NorraroAuthentication", "<NORRARO_API_KEY>");
            return client;
        });

        /// <summary>
        /// Sends one request and returns the status code together with the body parsed as JSON, or
        /// null when the body is empty. A body that isn't JSON makes JToken.Parse throw. With json
        /// set to false, a raw string is sent as text/plain, which is how the globalization key
        /// endpoint is called.
        /// </summary>
        private static async Task<(HttpStatusCode Status, JToken Body)> SendAsync(HttpMethod method, string path, string body = null, bool json = true)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, json ? "application/json" : "text/plain");
            }
            var response = await _client.Value.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // Empty bodies give null rather than a parse error, so callers must check before
            // indexing Body.
            return (response.StatusCode, string.IsNullOrEmpty(text) ? null : JToken.Parse(text));
        }

        [Fact]
        public async Task GlobalizationKeyAndItsTranslationAreStoredAndListed()
        {
            // The GUID suffix makes the key new on every run, so the first add succeeds and only
            // the deliberate repeat below is refused.
            var key = "home.title." + Guid.NewGuid().ToString("N");
            var added = await SendAsync(HttpMethod.Post, "/globalization/Keys/", key, json: false);
            Assert.Equal(HttpStatusCode.OK, added.Status);
            Assert.Contains((await SendAsync(HttpMethod.Get, "/globalization/Keys")).Body, k => (string)k["key"] == key);

            // The translation points at the key through the id returned by the add, inside a
            // values array.
            var translation = new JObject { ["values"] = new JArray(new JObject { ["keyId"] = added.Body["id"], ["value"] = "Hej" }) };
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, "/globalization/sv-SE/Values", translation.ToString())).Status);
            Assert.Contains("Hej", (await SendAsync(HttpMethod.Get, "/globalization/sv-SE/Values")).Body.ToString());

            // Adding the same key a second time must fail with 400 and the generic JSON message
            // body.
            var again = await SendAsync(HttpMethod.Post, "/globalization/Keys/", key, json: false);
            Assert.Equal(HttpStatusCode.BadRequest, again.Status);
            Assert.Equal("Bad request", (string)again.Body["message"]);
        }

        [Fact]
        public async Task MarketPostedAsJsonIsBoundSavedAndReadBack()
        {
            // The first six hex characters of a GUID give a region code that other tests and
            // earlier runs are unlikely to have used.
            var region = Guid.NewGuid().ToString("N").Substring(0, 6);
            var market = new JObject { ["name"] = "Sweden", ["cultureInfo"] = "sv-SE", ["spotifyRegionCode"] = region, ["active"] = true, ["services"] = new JArray("spotify", "deezer") };
            var saved = await SendAsync(HttpMethod.Post, "/Markets/", market.ToString());
            Assert.Equal(HttpStatusCode.OK, saved.Status);

            // The market is read back by the id the save returned, and the checks below show the
            // JSON fields were bound and stored.
            var read = (await SendAsync(HttpMethod.Get, "/Markets/" + saved.Body["id"])).Body;
            Assert.Equal("sv-SE", (string)read["cultureInfo"]);
            Assert.Equal(region, (string)read["spotifyRegionCode"]);
            // The services list must come back in the order it was posted.
            Assert.Equal(new[] { "spotify", "deezer" }, read["services"].Select(s => (string)s));
        }

        [Fact]
        public async Task BuzzUserIsAddedToTheMarketOfItsPath()
        {
            var region = Guid.NewGuid().ToString("N").Substring(0, 6);
            var market = new JObject { ["name"] = "Chile", ["cultureInfo"] = "es-CL", ["spotifyRegionCode"] = region, ["active"] = true };
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, "/Markets/", market.ToString())).Status);

            var user = new JObject { ["companyName"] = "Label", ["spotifyUserName"] = "label_" + region };
            // The region code doubles as the path segment of the buzz users route, so the user is
            // added to the market created just above.
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, $"/{region}/buzz/users", user.ToString())).Status);
            Assert.Contains((await SendAsync(HttpMethod.Get, $"/{region}/buzz/users")).Body, u => (string)u["spotifyUserName"] == "label_" + region);
        }

        [Fact]
        public async Task ContentPageKeepsItsBlocksInTheOrderGiven()
        {
            var region = Guid.NewGuid().ToString("N").Substring(0, 6);
            var market = new JObject { ["name"] = "Peru", ["cultureInfo"] = "es-PE", ["spotifyRegionCode"] = region, ["active"] = true };
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, "/Markets/", market.ToString())).Status);
            // Only the first block carries nested dynamic content, so the test can check that this
            // content survives the reorder.
            var first = (await SendAsync(HttpMethod.Post, $"/content/{region}/Blocks/", new JObject { ["heading"] = "First", ["dynamicContent"] = new JObject { ["link"] = "x" } }.ToString())).Body["id"];
            var second = (await SendAsync(HttpMethod.Post, $"/content/{region}/Blocks/", new JObject { ["heading"] = "Second" }.ToString())).Body["id"];
            var page = new JObject { ["pageKey"] = "home", ["pageName"] = "Home" };
            var pageId = (await SendAsync(HttpMethod.Post, $"/content/{region}/spotify/Pages", page.ToString())).Body["id"];

            // The PUT sends the block ids in reverse creation order, and the returned page must
            // list its blocks in exactly that order.
            var ordered = await SendAsync(HttpMethod.Put, $"/content/{region}/spotify/Pages/{pageId}/blocks", new JObject { ["ids"] = new JArray(second, first) }.ToString());
            Assert.Equal(new[] { "Second", "First" }, ordered.Body["contentBlocks"].Select(b => (string)b["heading"]));
            // After the reorder, index 1 holds the first block, whose nested link must still be x.
            Assert.Equal("x", (string)ordered.Body["contentBlocks"][1]["dynamicContent"]["link"]);
            // Posting a page with the same pageKey in this market again is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, $"/content/{region}/spotify/Pages", page.ToString())).Status);
        }

        [Fact]
        public async Task TagCategoryIsAddedOnceAndAnIdIsRefused()
        {
            var name = "Moods " + Guid.NewGuid().ToString("N");
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, "/tagCategories", new JObject { ["name"] = name }.ToString())).Status);
            Assert.Contains((await SendAsync(HttpMethod.Get, "/tagCategories")).Body, c => (string)c["name"] == name);
            // A body that sets an id is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, "/tagCategories", new JObject { ["id"] = 5, ["name"] = name }.ToString())).Status);
        }

        [Fact]
        public async Task RequestsWithoutTheKeyAreRefusedAndUnknownRoutesAreShaped()
        {
            // This client has the same base address but no auth header. Reading _client.Value here
            // also makes sure the server is started if this test runs first.
            var anonymous = new HttpClient { BaseAddress = _client.Value.BaseAddress };
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/globalization/Keys")).StatusCode);

            // An unknown route must still give a JSON body, a 404 whose message field holds the
            // fixed text.
            var missing = await SendAsync(HttpMethod.Get, "/no/such/route");
            Assert.Equal(HttpStatusCode.NotFound, missing.Status);
            Assert.Equal("Resource not found.", (string)missing.Body["message"]);
        }
    }
}
