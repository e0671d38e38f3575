/*
 * Exposes Facebook user data under a country-code route, either as JSON or as a
 * semicolon-separated CSV download. Both handlers take the culture from CurrentApplication, which
 * may be null, and pass it to FacebookUserManager to fetch the users. The CSV handler flattens
 * each user's nested lists into comma-joined names, cleans every field so it cannot break the row
 * layout, and names the file after the market, or "all" when there is no culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Norraro.Core.FacebookUsers.Data;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses;
using Sony.Norraro.Applications;
using Sony.Norraro.Core.Facebook;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class FacebookModule : BaseModule
    {
        public FacebookModule(FacebookUserManager facebookUserManager, ApplicationInstanceManager applicationInstanceManager)
            : base(applicationInstanceManager)
        {
            Get["GetFacebookUsers", $"/{{countryCode}}/facebookUsers"] = parameters =>
            {
                // When CurrentApplication is null, the null-conditional gives a null culture, and
                // that null is passed on unchanged.
                var cultureInfo = this.CurrentApplication?.CultureInfo;

                var users = facebookUserManager.GetFacebookUsers(cultureInfo);

                return Response.AsJson(users);
            };

            Get["GetFacebookUsersExcel", $"/{{countryCode}}/facebookUsers/excel"] = parameters =>
            {
                var cultureInfo = this.CurrentApplication?.CultureInfo;

                var users = facebookUserManager.GetFacebookUsers(cultureInfo);
                var data = GetFacebookUsersCsv(users);
                // For example, a culture of sv-SE gives "sv-SE", and no current application gives
                // "all".
                string marketText = cultureInfo != null? cultureInfo.ToString() : "all";
                // The date uses server local time and the current culture's short date format, so
                // the file name's date layout depends on the server.
                var filename = $"FBUserExport-{marketText}-{DateTime.Now.ToShortDateString()}.csv";

                // The attachment disposition makes browsers save the text as a file instead of
                // showing it.
                return Response.AsText(data.ToString(), "text/csv").WithHeader("Content-disposition", $"attachment;filename=\"{filename}\"");

            };
        }

        /// <summary>
        /// Builds one header row, then one row per user, with columns in the same order as the
        /// header.
        /// </summary>
        private string GetFacebookUsersCsv(List<NativeFacebookUserInfo> users)
        {
            var csv = new StringBuilder();

            csv.AppendLine("FacebookID;UserName;Name;Email;Gender;Locale;Artists;Education;Athletes;Hometown;Languages;TimeZone;Work");

            foreach (var user in users)
            {
                var languages = this.GetValuesString(user.Languages);
                // A null Education or Work list gives an empty field, and otherwise the names are
                // joined with commas.
                var education = user.Education != null ? string.Join(",", user.Education.Select(e => e.School.Name)) : string.Empty;
                var favoriteAthletes = this.GetValuesString(user.FavoriteAthletes);
                var work = user.Work != null ? string.Join(",", user.Work.Select(w => w.Employer.Name)) : string.Empty;
                var artists = user.Artists != null ? string.Join(",", user.Artists) : string.Empty;
                var hometown = user.HomeTown != null ? user.HomeTown.Name : string.Empty;
                // The invariant culture keeps this value's formatting independent of the server's
                // culture settings.
                var timezone = user.TimeZone.ToString(System.Globalization.CultureInfo.InvariantCulture);

                var values = new List<string>
                    {
                        user.ID,
                        user.UserName,
                        user.Name,
                        user.Email,
                        user.Gender,
                        user.Locale,
                        artists,
                        education,
                        favoriteAthletes,
                        hometown,
                        languages,
                        timezone,
                        work
                    };

                // Semicolons are removed rather than escaped because they separate the fields, and
                // CR/LF become spaces so each user stays on one line. Null values become empty, so
                // "A;B\nC" becomes "AB C".
                var line = string.Join(";", values.Select(v => v?.Replace(";", "").Replace('\n', ' ').Replace('\r', ' ') ?? string.Empty));
                csv.AppendLine(line);
            }

            return csv.ToString();
        }

        /// <summary>
        /// Returns the Name values joined with commas, or an empty string for a null or empty list.
        /// </summary>
        private string GetValuesString(List<InnerObject> list)
        {
            if (list != null && list.Any())
            {
                var result = string.Join(",", list.Select(l => l.Name));
                return result;
            }

            return string.Empty;
        }
    }
}
