/*
 * Covers two parts of the Apple Music integration: signing the developer token and saving a song
 * chart to the database. The token test makes a throwaway P-256 key pair, has the generator sign
 * with it, and then checks the header, the payload and the signature on its own with BouncyCastle.
 * The chart test writes its rows under a random storefront, so it can pick its own chart out of
 * the overview of all storefronts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Sony.Norraro.AppleMusic;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.AppleMusic.Models;
using Sony.Norraro.Database;
using Xunit;

namespace Norraro.Tests
{
    public class AppleMusicTests
    {
        [Fact]
        public void DeveloperTokenIsAnEs256JwtThatVerifies()
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(X962NamedCurves.GetOid("prime256v1"), new SecureRandom()));
            var keys = generator.GenerateKeyPair();
            // The private key is passed as base64 of the PKCS#8 DER encoding that
            // PrivateKeyInfoFactory produces.
            var privateKey = Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(keys.Private).GetEncoded());

            var token = new AppleMusicTokenGenerator(privateKey, "KID123", "TEAM456").GetJwtToken();

            // A compact JWT has three base64url parts: header, payload and signature.
            var parts = token.Split('.');
            Assert.Equal("ES256", (string)JObject.Parse(Encoding.UTF8.GetString(Jose.Base64Url.Decode(parts[0])))["alg"]);
            Assert.Equal("TEAM456", (string)JObject.Parse(Encoding.UTF8.GetString(Jose.Base64Url.Decode(parts[1])))["iss"]);
            // JWT ES256 signatures are the raw concatenation of r and s, not DER, so the
            // PLAIN-ECDSA verifier is needed; a DER-based verifier would reject a valid token.
            var verifier = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            verifier.Init(false, keys.Public);
            // The signed input is the header and payload parts joined by a dot, exactly as they
            // appear in the token.
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            verifier.BlockUpdate(signed, 0, signed.Length);
            Assert.True(verifier.VerifySignature(Jose.Base64Url.Decode(parts[2])));
        }

        [Fact]
        public async Task SongChartIsSavedInPositionOrderWithIsrcs()
        {
            var manager = Services.Get<AppleMusicChartManager>();
            var storefront = Guid.NewGuid().ToString("N").Substring(0, 8);
            long chartId;
            using (var connection = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // Only song 11 is seeded with an ISRC, so only the first chart entry is checked
                // for one.
                new MySqlCommand($"INSERT INTO tblAppleMusicSong (Id, Storefront, Isrc) VALUES (11, '{storefront}', 'SEAAA0000011')", connection).ExecuteNonQuery();
                // The chart row is saved before the transaction opens, so only the song entries go
                // through the transaction below.
                chartId = await manager.SaveChartAsync(connection, storefront, null, ChartType.MostPlayed, "most-played");
                using (var transaction = connection.BeginTransaction())
                {
                    // Entries are expected to get positions 1 and 2 in list order.
                    await manager.SaveSongChartAsync(connection, transaction, chartId, new List<ChartSongData>
                    {
                        new ChartSongData { id = 11, attributes = new ChartSongAttributes { name = "First", artistName = "O'Brien" } },
                        new ChartSongData { id = 12, attributes = new ChartSongAttributes { name = "Second", artistName = "B" } }
                    });
                    transaction.Commit();
                }
            }

            var entries = manager.GetSongChartEntries((int)chartId).OrderBy(e => e.Position).ToList();
            Assert.Equal(new[] { 1, 2 }, entries.Select(e => e.Position));
            Assert.Equal("O'Brien", entries[0].ArtistName);
            Assert.Equal("SEAAA0000011", entries[0].ISRC);
            // With one chart saved today for this storefront, the overview shows today as the
            // latest date and no previous date.
            var overview = (await manager.GetAvailableChartsOverviewAsync(ChartType.Songs, "most-played")).Single(c => c.Storefront == storefront);
            Assert.Equal(DateTime.Today, overview.LatestDate);
            Assert.Null(overview.PreviousDate);
        }
    }
}
