/*
 * Serves genres and genre categories from GenreFactory behind a distributed cache. Reads use
 * cache-aside: try the cache key, and on a miss load from the factory and store the result. Every
 * genre write follows the same order: persist through the factory, set the last-modified date for
 * the Genre entity type, then remove every cache key the entity can appear under, so the next read
 * reloads. Matching compares scored tags with each genre's LastFMTag, ignoring case. MatchGenres
 * returns at most one match per tag, while MatchTags returns one ranked item for each tag and
 * genre pair that matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Genre;
using Sony.Norraro.Core.Factory;
using Sony.Norraro.DistributedCaching;

namespace Sony.Norraro.Core.Genres
{
    public class GenreManager
    {
        private readonly GenreFactory _genreFactory;
        private readonly DistributedCacheHandler _cacheHandler;
        private readonly LastModified.LastModifiedManager _lastModifiedManager;

        public GenreManager(GenreFactory factory, DistributedCacheHandler cacheHandler, LastModified.LastModifiedManager lastModifiedManager)
        {
            _genreFactory = factory;
            _cacheHandler = cacheHandler;
            _lastModifiedManager = lastModifiedManager;
        }

        public Genre SaveGenre(Genre genre)
        {
            // ClearCache is given the genre returned by the factory, not the argument, so eviction
            // uses the ID as the factory reports it.
            var createdGenre = _genreFactory.SaveGenre(genre);

            _lastModifiedManager.SetLastModifyDate(genre.ApplicationID, EntityType.Genre);

            ClearCache(createdGenre);

            return createdGenre;
        }

        public void DeleteGenre(Genre genre)
        {
            _genreFactory.DeleteGenre(genre);

            _lastModifiedManager.SetLastModifyDate(genre.ApplicationID, EntityType.Genre);

            ClearCache(genre);
        }
        
        /// <summary>
        /// The lookup must use lowercase keys, because each tag name is lower-cased before the
        /// check; the Application overload builds it that way. A null or empty tag list or lookup
        /// returns an empty list.
        /// </summary>
        public IEnumerable<GenreMatch> MatchGenres(ILookup<string, Genre> genres, List<Tag> tags)
        {
            var result = new List<GenreMatch>();

            if (tags == null || !tags.Any())
                return result;

            if (genres == null || !genres.Any())
                return result;

            //only get tags with a score greater than 0. Any less and it cannot be a genre
            tags = tags.Where(t => t.Score > 0).ToList();

            foreach (var tag in tags)
            {
                var key = tag.Name.ToLower();
                // Example: tag "Rock" with score 80 becomes key "rock"; a genre whose LastFMTag is
                // "ROCK" is found and added with score 80. A tag that appears twice produces two
                // matches.
                if (genres.Contains(key))
                {
                    //get the first genre since we can't know for sure which application it is for.
                    //The assumption is made that the genres for different applications will be the same or that
                    //it is okay if the genres are different for each application.
                    var genre = genres[key].First();
                    result.Add(new GenreMatch(genre.Name, (int)tag.Score));
                }
            }

            return result;
        }

        public IEnumerable<GenreMatch> MatchGenres(Application application, List<Tag> tags)
        {
            // Lower-casing the LastFMTag here matches the ToLower on tag names in the overload
            // above.
            var genres = GetGenres(application).ToLookup(g => g.LastFMTag.ToLower());
            return MatchGenres(genres, tags);
        }

        public List<RankedItem<Genre>> MatchTags(IEnumerable<Genre> genres, List<Tag> tags)
        {
            //only get tags with a score greater than 0. Any less and it cannot be a genre
            tags = tags.Where(t => t.Score > 0).ToList();

            // An inner join: tags with no matching genre are dropped, and a tag that matches
            // several genres, for example from different applications, yields one RankedItem for
            // each.
            var matches = tags.Join(genres,
                tag => tag.Name,
                applicationTag => applicationTag.LastFMTag,
                (tag, genre) => new RankedItem<Genre>(genre, (int)tag.Score),
                StringComparer.InvariantCultureIgnoreCase);

            return matches.ToList();
        }

        public List<RankedItem<Genre>> MatchTags(Application application, List<Tag> tags)
        {
            return MatchTags(GetGenres(application), tags);
        }

        public List<Genre> GetGenres(Application application)
        {
            var cacheKey = GetCacheKeyGenres(application);
            // The direct cast means the entry under this key must be a List<Genre>; a missing
            // entry reads as null and triggers a load.
            var genres = (List<Genre>)_cacheHandler.Get(cacheKey);

            if (genres == null)
            {
                genres = _genreFactory.GetGenres(application);
                // ToList stores a new list, so the cache and the caller on this first load do not
                // share the same list instance.
                _cacheHandler.Put(cacheKey, genres.ToList());
            }

            return genres;
        }

        public Genre GetGenre(Application application, string genreName)
        {
            // Returns null when no genre name matches; the comparison uses the current culture and
            // ignores case.
            return GetGenres(application).FirstOrDefault(g => g.Name.Equals(genreName, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Removes the single-genre key, the global genres key and the per-application key. The
        /// Application here carries only the ID, which is all GetCacheKeyGenres(Application) reads.
        /// </summary>
        public void ClearCache(Genre genre)
        {
            _cacheHandler.Remove(GetCacheKeySingleGenre(genre.ID));
            _cacheHandler.Remove(GetCacheKeyGenres());
            _cacheHandler.Remove(GetCacheKeyGenres(new Application { ID = genre.ApplicationID }));
        }

        #region Cache Keys
        private string GetCacheKeySingleGenre(int genreID)
        {
            return $"Norraro.Genre:1.1:{typeof(Genre)}:{genreID}";
        }

        private static string GetCacheKeyGenres()
        {
            return $"Norraro.Genres-1.2{typeof(Genre)}";
        }

        private static string GetCacheKeyGenres(Application application)
        {
            // A null application gets the suffix "null", so it has its own cache entry, separate
            // from every application ID.
            string applicationIDText = application != null ? application.ID.ToString() : "null";
            return $"Norraro.LocalGenres-1.2:{typeof(Genre)}{applicationIDText}";
        }
        #endregion
        
        #region Genre Categories
        public List<GenreCategory> GetGenreCategories()
        {
            var cacheKey = GetCacheKeyGenreCategories();
            // The as cast turns a cache entry of another type into a miss instead of an exception.
            var genreCategories = _cacheHandler.Get(cacheKey) as List<GenreCategory>;

            if (genreCategories == null)
            {
                genreCategories = _genreFactory.GetGenreCategories();
                _cacheHandler.Put(cacheKey, genreCategories);
            }

            return genreCategories;
        }

        public GenreCategory SaveGenreCategory(GenreCategory genreCategory)
        {
            genreCategory = _genreFactory.SaveGenreCategory(genreCategory);
            // The null is cast to Application so the call resolves to that overload; it marks
            // genres modified with no specific application.
            _lastModifiedManager.SetLastModifyDate((Application)null, EntityType.Genre);
            ClearCache(genreCategory);
            return genreCategory;
        }

        public GenreCategory GetGenreCategory(int id)
        {
            var cacheKey = GetCacheKeyGenreCategory(id);
            var genreCategory = _cacheHandler.Get(cacheKey) as GenreCategory;
            if (genreCategory == null)
            {
                genreCategory = _genreFactory.GetGenreCategory(id);
                // A null from the factory for an unknown id is also passed to Put; the next read
                // again sees null and asks the factory.
                _cacheHandler.Put(cacheKey, genreCategory);
            }

            return genreCategory;
        }

        public void DeleteGenreCategory(GenreCategory genreCategory)
        {
            _genreFactory.DeleteGenreCategory(genreCategory);
            ClearCache(genreCategory);
        }

        /// <summary>
        /// Removes both the category list and the single category entry, so neither can go stale
        /// after a save or delete.
        /// </summary>
        public void ClearCache(GenreCategory genreCategory)
        {
            _cacheHandler.Remove(GetCacheKeyGenreCategories());
            _cacheHandler.Remove(GetCacheKeyGenreCategory(genreCategory.ID));
        }

        #region Cache Keys
        private string GetCacheKeyGenreCategory(int id)
        {
            // Category keys are separate from the genre keys above, so removing one set leaves the
            // other untouched.
            return $"GenreCategory:{typeof(GenreCategory)}:1:{id}";
        }

        private string GetCacheKeyGenreCategories()
        {
            return $"GenreCategories:{typeof(GenreCategory)}:1";
        }
        #endregion
        #endregion
    }
}
