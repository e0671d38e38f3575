/*
 * Thin entry point that passes ad statistics uploads straight to the AdStatsFactory given to its
 * constructor.
 */
using System.IO;
using Sony.Norraro.Core.Blacklists;


namespace Sony.Norraro.Core.AdStats
{
    public class AdStatsManager
    {
        private readonly AdStatsFactory _adStatsFactory;

        public AdStatsManager(AdStatsFactory adStatsFactory)
        {
            _adStatsFactory = adStatsFactory;
        }

        public void ImportAdStatsFile(Stream uploadedFileStream, int year, int month)
        {
            _adStatsFactory.ImportAdStatsFile(uploadedFileStream, year, month);
        }
    }
}
