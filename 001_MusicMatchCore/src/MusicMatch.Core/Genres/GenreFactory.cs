/*
 * Reads and writes genres and genre categories, mostly through the shared PetaPoco repository;
 * only genre deletion opens its own connection and runs a parameterised DELETE by the genre's ID.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Genre;
using Sony.Norraro.Database;

namespace Sony.Norraro.Core.Genres
{
    public class GenreFactory
    {
        internal void DeleteGenre(Genre genre)
        {
            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = new MySqlCommand("DELETE FROM tblGenre WHERE intID=@intID", conn);
                cmd.Parameters.AddWithValue("@intID", genre.ID);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A null application fetches genres across every application instance; otherwise only rows
        /// whose intApplicationInstanceID equals the application's ID are returned.
        /// </summary>
        internal List<Genre> GetGenres(Application application)
        {
            return application == null
                ? PetaPocoRepository.Instance.Fetch<Genre>()
                : PetaPocoRepository.Instance.Fetch<Genre>("WHERE intApplicationInstanceID=@0", application.ID);
        }

        /// <summary>
        /// The repository's Upsert result is returned to the caller in place of the passed genre.
        /// </summary>
        internal Genre SaveGenre(Genre genre)
        {
            return PetaPocoRepository.Instance.Upsert(genre);
        }

        internal List<GenreCategory> GetGenreCategories()
        {
            // Filters on a fixed intApplicationID of 1 rather than on any argument.
            return PetaPocoRepository.Instance.Fetch<GenreCategory>("WHERE intApplicationID=@0", 1);
        }

        internal GenreCategory SaveGenreCategory(GenreCategory genreCategory)
        {
            return PetaPocoRepository.Instance.Upsert(genreCategory);
        }

        internal void DeleteGenreCategory(GenreCategory genreCategory)
        {
            PetaPocoRepository.Instance.Delete(genreCategory);
        }

        internal GenreCategory GetGenreCategory(int id)
        {
            return PetaPocoRepository.Instance.Single<GenreCategory>(id);
        }
    }
}
