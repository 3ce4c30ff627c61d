/*
 * Gives controllers and handlers the user that the sign-in middleware stored in HttpContext.Items.
 * An instance captures that user once, when it is constructed; the static members read it from the
 * current request. When there is no user, as on /uns paths, the getters give zero, Guid.Empty or
 * null rather than throwing.
 */
using System;
using CvEntitiesMsg;
using Microsoft.AspNetCore.Http;
using Stubs;

namespace GALLANIX.WebServer.Services
{
    public class WebSessionInfo
    {
        private readonly CommServ.User user;

        public WebSessionInfo(HttpContext context)
        {
            this.user = UserOf(context);
        }

        public int LocaleId => this.user?.localeId ?? 0;

        // The logged-in user of the request being served, for the handlers that the controllers make with new.
        public static CommServ.User CurrentUser => UserOf(new HttpContextAccessor().HttpContext);

        // The user that the sign-in found for the request.
        public static CommServ.User UserOf(HttpContext context) => context?.Items[nameof(WebSessionInfo)] as CommServ.User;

        public void GetLoggedInUserInfo(out Guid userGuid, out int userId, out string userName)
        {
            userGuid = this.user?.guid ?? Guid.Empty;
            userId = this.user?.id ?? 0;
            userName = this.user?.name;
        }

        public void GetLoggedInUserInfo(ref UserEntity loggedInUser)
        {
            // Replaces the caller's variable with a new UserEntity, or with null when there is no
            // user; the guid is stored as its string form.
            loggedInUser = this.user == null ? null : new UserEntity { userId = this.user.id, userName = this.user.name, userGUID = this.user.guid.ToString() };
        }

        public void GetLoggedInUserInfo(out string userName, out int userType, out string userGuid)
        {
            userName = this.user?.name;
            userType = this.user?.userType ?? 0;
            userGuid = this.user?.guid.ToString();
        }
    }
}
