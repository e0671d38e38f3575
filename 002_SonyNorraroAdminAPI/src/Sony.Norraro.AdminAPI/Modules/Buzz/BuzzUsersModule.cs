/*
 * Nancy module that serves list, create, read, update and delete routes for Buzz import users
 * under a country-code prefix, scoped to the application that BaseModule resolves as
 * CurrentApplication. The single-user routes accept either a numeric ID or a name. They answer 404
 * both when no record is found and when the record belongs to another application. Create and
 * update first save the import user through BuzzManager and then call
 * EnsureBuzzAccountExistsAsync. That call creates a Spotify-type BuzzUser with no category
 * whenever no account exists for the import user's SpotifyUserName. Delete removes only the import
 * record and leaves any Buzz account in place.
 */
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Authentication.Stateless;
using Nancy.ModelBinding;
using Nancy.Security;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using AutoMapper;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Buzz;
using Sony.Norraro.Core.Buzz;

namespace Sony.Norraro.AdminAPI.Modules.Buzz
{
    public class BuzzUsersModule : BaseModule
    {
        /// <summary>
        /// Used only by EnsureBuzzAccountExistsAsync, to look up and create accounts for saved
        /// import users.
        /// </summary>
        private readonly BuzzAccountManager _buzzAccountManager;

        public BuzzUsersModule(BuzzManager buzzManager, ApplicationInstanceManager applicationInstanceManager, BuzzAccountManager buzzAccountManager) : base(applicationInstanceManager)
        {
            _buzzAccountManager = buzzAccountManager;

            Get["GetBuzzUsers", "/{countryCode}/buzz/users"] = parameters =>
            {
                // The manager call is passed CurrentApplication, and every record it returns is
                // mapped to a BuzzImportUserViewModel before being serialised.
                List<BuzzImportUser> users = buzzManager.GetBuzzImportUsers(CurrentApplication);

                return Response.AsJson(users.Select(AutoMapper.Mapper.Map<BuzzImportUserViewModel>), Nancy.HttpStatusCode.OK);
            };

            Post["AddBuzzUser", "/{countryCode}/buzz/users", true] = async (parameters, cx) =>
            {
                // ApplicationID and ID are excluded from binding, so values for them in the
                // request body are ignored. ApplicationID is then set from the current
                // application.
                var buzzImportUser = this.Bind<BuzzImportUser>(x => x.ApplicationID, x => x.ID);

                if (buzzImportUser == null)
                {
                    return HttpStatusCode.BadRequest;
                }

                buzzImportUser.ApplicationID = CurrentApplication.ID;
                buzzManager.SaveBuzzImportUser(buzzImportUser);

                // The account check runs only after the save, using the bound SpotifyUserName.
                await EnsureBuzzAccountExistsAsync(buzzImportUser);

                return Response.AsJson(AutoMapper.Mapper.Map<BuzzImportUserViewModel>(buzzImportUser), Nancy.HttpStatusCode.OK);
            };

            Get["GetSingleBuzzUser", "/{countryCode}/buzz/users/{id}", true] = async (parameters, cx) =>
            {
                if (string.IsNullOrWhiteSpace(parameters.id))
                {
                    return HttpStatusCode.BadRequest;
                }

                BuzzImportUser buzzImportUser;

                // A numeric id is parsed and turned back into a string, so "042" is looked up as
                // "42". A non-numeric id such as "abc" goes to the name lookup instead.
                if (int.TryParse((string)parameters.id, out int importUserId))
                {
                    List<BuzzImportUser> buzzImportUsers = await buzzManager.GetBuzzImportUsersById(importUserId.ToString());

                    buzzImportUser = buzzImportUsers.FirstOrDefault();
                }
                else
                {
                    buzzImportUser = await buzzManager.GetBuzzImportUserByName(parameters.id);
                }

                // Records owned by other applications are treated exactly like missing ones, so
                // callers cannot tell them apart.
                if (buzzImportUser == null || buzzImportUser.ApplicationID != CurrentApplication.ID)
                {
                    return HttpStatusCode.NotFound;
                }

                return Response.AsJson(AutoMapper.Mapper.Map<BuzzImportUserViewModel>(buzzImportUser), Nancy.HttpStatusCode.OK);
            };

            Put["UpdateBuzzUser", "/{countryCode}/buzz/users/{id}", true] = async (parameters, cx) =>
            {
                if (string.IsNullOrWhiteSpace(parameters.id))
                {
                    return HttpStatusCode.BadRequest;
                }

                BuzzImportUser buzzImportUser;

                if (int.TryParse((string)parameters.id, out int importUserId))
                {
                    var buzzImportUsers = await buzzManager.GetBuzzImportUsersById(importUserId.ToString());

                    buzzImportUser = buzzImportUsers.FirstOrDefault();
                }
                else
                {
                    buzzImportUser = await buzzManager.GetBuzzImportUserByName(parameters.id);
                }

                if (buzzImportUser == null || buzzImportUser.ApplicationID != CurrentApplication.ID)
                {
                    return HttpStatusCode.NotFound;
                }

                // The body is bound only after the lookup succeeds. An unknown id therefore gives
                // 404 even when the body is also invalid.
                var updatedOnBuzzImportUser = this.Bind<BuzzImportUser>(x => x.ApplicationID, x => x.ID);

                if (updatedOnBuzzImportUser == null)
                {
                    return HttpStatusCode.BadRequest;
                }

                // ID comes from the looked-up record and ApplicationID from the current
                // application, so the saved object keeps the stored record's identity whatever the
                // body contains.
                updatedOnBuzzImportUser.ID = buzzImportUser.ID;
                updatedOnBuzzImportUser.ApplicationID = CurrentApplication.ID;
                buzzManager.SaveBuzzImportUser(updatedOnBuzzImportUser);

                await EnsureBuzzAccountExistsAsync(updatedOnBuzzImportUser);

                return Response.AsJson(AutoMapper.Mapper.Map<BuzzImportUserViewModel>(updatedOnBuzzImportUser), Nancy.HttpStatusCode.OK);
            };

            Delete["DeleteBuzzUser", "/{countryCode}/buzz/users/{id}", true] = async (parameters, cx) =>
            {
                if (string.IsNullOrWhiteSpace(parameters.id))
                {
                    return HttpStatusCode.BadRequest;
                }

                BuzzImportUser buzzImportUser;

                if (int.TryParse((string)parameters.id, out int importUserId))
                {
                    var buzzImportUsers = await buzzManager.GetBuzzImportUsersById(importUserId.ToString());

                    buzzImportUser = buzzImportUsers.FirstOrDefault();
                }
                else
                {
                    buzzImportUser = await buzzManager.GetBuzzImportUserByName(parameters.id);
                }

                if (buzzImportUser == null || buzzImportUser.ApplicationID != CurrentApplication.ID)
                {
                    return HttpStatusCode.NotFound;
                }

                // Only the import record is deleted; the Spotify account created on add or update
                // is not touched.
                buzzManager.DeleteBuzzImportUser(buzzImportUser);

                return HttpStatusCode.OK;
            };
        }

        /// <summary>
        /// Looks up a BuzzUser by the import user's SpotifyUserName with ServiceType.Spotify and
        /// adds one only when that lookup returns null. Repeated saves of the same user therefore
        /// create no duplicate account.
        /// </summary>
        private async Task EnsureBuzzAccountExistsAsync(BuzzImportUser buzzImportUser)
        {
            BuzzUser existingBuzzAccount = await _buzzAccountManager.GetBuzzUserAsync(buzzImportUser.SpotifyUserName, Contracts.Definitions.ServiceType.Spotify);

            if (existingBuzzAccount == null)
            {
                await _buzzAccountManager.AddBuzzUserAsync(new BuzzUser()
                {
                    BuzzCategoryId = null,
                    ServiceType = Contracts.Definitions.ServiceType.Spotify,
                    Username = buzzImportUser.SpotifyUserName
                });
            }
        }
    }
}
