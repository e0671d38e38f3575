/*
 * PetaPoco data access for market translations, where a key is identified by its Key text, Context
 * and ApiConsumerId, and each value adds an ApplicationId. SetTranslation and SetKey look up the
 * existing row first, then either update it with raw SQL or insert a new entity. GetTranslations
 * reads both tables in full and joins them in memory. The delete methods remove rows by the
 * primary key of the passed entity.
 */
using System.Collections.Generic;
using System.Linq;
using PetaPoco;
using PetaPoco.Business;

namespace Sony.Norraro.Globalization.v3
{
    public class MarketGlobalizationFactory
    {
        internal MarketGlobalizationDbValue GetTranslation(string key, string context, int apiConsumerId, int applicationId)
        {
            // SingleOrDefault returns null when no row matches and throws when more than one does;
            // @0 to @3 bind the array elements in order.
            return PetaPocoRepository.Instance.SingleOrDefaultWithSql<MarketGlobalizationDbValue>(
                "WHERE `Key` = @0 AND Context = @1 AND ApiConsumerId = @2 AND ApplicationId = @3",
                new object[]{ key, context, apiConsumerId, applicationId } );
        }

        internal MarketGlobalizationKey GetKey(string key, string context, int apiConsumerId)
        {
            return PetaPocoRepository.Instance.SingleOrDefaultWithSql<MarketGlobalizationKey>(
                "WHERE `Key` = @0 AND Context = @1 AND ApiConsumerId = @2",
                new object[] { key, context, apiConsumerId });
        }

        internal void SetTranslation(string key, string context, int apiConsumerId, int applicationId, string globalizationValue)
        {
            Sql sql;
            // This lookup chooses between overwriting the existing text and inserting a new row,
            // so repeated calls for the same key, context, consumer and application update one row
            // instead of adding more.
            if (this.GetTranslation(key, context, apiConsumerId, applicationId) != null)
            {
                // UPDATE
                sql = Sql.Builder.Append("UPDATE tblMarketGlobalizationValue v SET v.Value = @0 WHERE v.Key = @1 AND v.Context = @2 AND v.ApiConsumerId = @3 AND v.ApplicationId = @4",
                  globalizationValue,
                  key, 
                  context,
                  apiConsumerId,
                  applicationId);

                PetaPocoRepository.Instance.Execute(sql);
            }
            else
            {
                // INSERT
                var value = new MarketGlobalizationDbValue
                {
                    Key = key,
                    Context = context,
                    ApiConsumerId = apiConsumerId,
                    ApplicationId = applicationId,
                    Value = globalizationValue
                };

                PetaPocoRepository.Instance.Insert(value);
            }
        }

        internal Dictionary<MarketGlobalizationKey, Dictionary<int, MarketGlobalizationValue>> GetTranslations()
        {
            var keys = PetaPocoRepository.Instance.Fetch<MarketGlobalizationKey>();
            var values = PetaPocoRepository.Instance.Fetch<MarketGlobalizationDbValue>();

            // Values are matched to a key on Key, Context and ApiConsumerId, then indexed by
            // ApplicationId: a key with rows for applications 1 and 2 maps to {1: ..., 2: ...}.
            // Two value rows for the same application under one key make ToDictionary throw, and
            // value rows with no matching key row are left out.
            var result = keys.ToDictionary(key => key, key => values.Where(val => val.Key == key.Key && val.Context == key.Context && val.ApiConsumerId == key.ApiConsumerId).ToDictionary(val => val.ApplicationId, val => new MarketGlobalizationValue(val)));

            return result;
        }

        internal List<MarketGlobalizationKey> GetKeys(string context = null)
        {
            // A null, empty or whitespace context returns every key.
            if (!string.IsNullOrWhiteSpace(context))
            {
                return PetaPocoRepository.Instance.Fetch<MarketGlobalizationKey>("WHERE Context=@0", context);
            }
            else
            {
                return PetaPocoRepository.Instance.Fetch<MarketGlobalizationKey>();
            }
        }

        internal void SetKey(MarketGlobalizationKey marketGlobalizationKey)
        {
            if (this.GetKey(marketGlobalizationKey.Key, marketGlobalizationKey.Context, marketGlobalizationKey.ApiConsumerId) != null)
            {
                // UPDATE
                var sql = Sql.Builder.Append(
                     "UPDATE tblMarketGlobalizationKey k SET k.DefaultValue = @0, k.Description = @1 WHERE k.Key = @2 AND k.Context = @3 AND k.ApiConsumerId = @4",
                     marketGlobalizationKey.DefaultValue,
                     marketGlobalizationKey.Description,
                     marketGlobalizationKey.Key,
                     marketGlobalizationKey.Context,
                     marketGlobalizationKey.ApiConsumerId);

                PetaPocoRepository.Instance.Execute(sql);

            }
            else
            {
                // INSERT
                PetaPocoRepository.Instance.Insert(marketGlobalizationKey);
            }
        }

        internal void DeleteKey(MarketGlobalizationKey key)
        {
            // PetaPoco builds the DELETE from the primary key Id of the passed object.
            PetaPocoRepository.Instance.Delete<MarketGlobalizationKey>(key);
        }

        internal void DeleteValue(MarketGlobalizationDbValue translation)
        {
            PetaPocoRepository.Instance.Delete<MarketGlobalizationDbValue>(translation);
        }
    }
}
