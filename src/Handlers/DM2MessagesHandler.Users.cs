/*
 * Answers a web handler's queries about users, domains, clients, subclient settings, commands,
 * work areas, preferences and request signatures, all from the shared CommServe singleton and the
 * session user Me. User and client look-ups feed UserClients, which uses the container Rights
 * check to limit a user to the clients of cases they can see. Every work-area call goes through
 * WorkArea, which finds a site by guid and applies an optional change to it in place. Because of
 * this, changes need no separate save call. A guid with no site gives back an error object rather
 * than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AppMsg;
using com.pelvevel.biz.commands;
using CvEntitiesMsg;
using DM2ContentIndexingDataContract;
using JobManagerMsg;
using Microsoft.AspNetCore.Http;
using Stubs;

namespace GALLANIX.WebServer.Handlers.DM2
{
    public partial class DM2MessagesHandler
    {
        #region Users and domains

        /// <summary>
        /// Lists "CommCell" first, then each directory domain's name in the directory's own order.
        /// </summary>
        public List<string> getActiveDirectoryAndCommCellDomains() => ActiveDirectory.Instance.Domains.Select(d => d.domainName).Prepend("CommCell").ToList();

        public Dictionary<string, object> GetComplianceUsersAndGroups(GetAllUserAndGroupListReq request)
        {
            // A null request or null pattern becomes an empty string, and Contains("") is true, so
            // every user and group matches.
            bool Matches(string name) => name.Contains(request?.namePattern ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            return new Dictionary<string, object>
            {
                ["users"] = CommServe.Users.Where(u => Matches(u.name)).Select(u => new CvEventUser { userId = u.id, userName = u.name, email = u.email, userGuid = u.guid.ToString() }).ToList(),
                ["groups"] = CommServe.UserGroups.Where(g => Matches(g.name)).Select(g => g.name).ToList()
            };
        }

        // The SMTP addresses of the CommServe's users and of the directory's accounts that hold name.
        public List<string> GetSMTPSuggestions(string name, int offset, int pageSize)
        {
            // Gathers user e-mails and directory account SMTP addresses into one sequence, which
            // may hold nulls and duplicates until the next step filters them.
            var addresses = CommServe.Users.Select(u => u.email).Concat(ActiveDirectory.Instance.Domains.SelectMany(d => d.accounts.Select(a => a.smtp)));
            // Matching ignores case, but Distinct does not, so "A@x" and "a@x" both stay. Paging
            // happens after sorting: offset 20 with pageSize 10 gives the 21st to 30th addresses.
            // A pageSize of 0 or less returns all addresses from offset on.
            return addresses.Where(a => !string.IsNullOrEmpty(a) && a.Contains(name ?? string.Empty, StringComparison.OrdinalIgnoreCase)).Distinct().OrderBy(a => a)
                .Skip(offset).Take(pageSize > 0 ? pageSize : int.MaxValue).ToList();
        }

        /// <summary>
        /// Accepts either a bare name or "domain\name". If neither matches, the user is null and
        /// UserClients returns an empty list.
        /// </summary>
        public List<CloudClient> GetClientList(string userName, string domain, int siteMode) => UserClients(CommServe.Users.FirstOrDefault(u => u.name == userName || u.name == $"{domain}\\{userName}"));

        /// <summary>
        /// Compares the guid's default string form, so the given guid must be in the same
        /// lower-case, hyphenated form.
        /// </summary>
        public List<CloudClient> GetClientListFromGuid(string userguid, int siteMode) => UserClients(CommServe.Users.FirstOrDefault(u => u.guid.ToString() == userguid));

        // Every client for a user with every capability, else the clients of the cases the user may see.
        private static List<CloudClient> UserClients(CommServ.User user)
        {
            // The == true comparison turns a null user into false, so the code skips to the case
            // filter below.
            if (user?.capabilities.Contains("*") == true)
            {
                // For a user with the "*" capability, every client on the CommServe is returned,
                // whatever the cases say.
                return Clients(CommServe.Clients.Select(c => c.id));
            }
            // A null user gets 0 from Rights on every case, so the result is empty. Clients shared
            // by several visible cases are listed once.
            return Clients(CommServe.Containers.Where(c => c.containerType == DM2EntityType.ET_EDISCOVERY_CASE && Rights(c, user) > 0).SelectMany(c => c.clients).Distinct());
        }

        #endregion

        #region Database look-ups

        /// <summary>
        /// Pass-throughs to the CommServe's own values, with no check on the session user.
        /// </summary>
        public int GetPublicSharingUserId() => CommServe.PublicSharingUserId;

        public List<int> GetGroupIdsOfUser(int userId) => CommServe.GroupsOf(userId).Select(g => g.id).ToList();

        public string GetIndexingClientType(int subclientId) => SubclientProperty(subclientId, "indexingClientType");

        public string GetEnablePermissionCheck(int subclientId) => SubclientProperty(subclientId, "enablePermissionCheck");

        public string GetDelimiter(int subclientId) => SubclientProperty(subclientId, "delimiter");

        public string GetCaseSensitivity(int subclientId) => SubclientProperty(subclientId, "caseSensitivity");

        public string GetVMDetails(int subclientId) => SubclientProperty(subclientId, "vmDetails");

        public string GetBulkDeleteThreshold(int subclientId) => SubclientProperty(subclientId, "bulkDeleteThreshold");

        /// <summary>
        /// A null request looks up subclient 0, which goes through the same not-found path as any
        /// unknown id.
        /// </summary>
        public string GetCIServer(CIServerReq request) => SubclientProperty(request?.subclientId ?? 0, "ciServer");

        private static string SubclientProperty(int subclientId, string name)
        {
            // An unknown subclient is reported by throwing HandlerException with HTTP 404, not by
            // returning an error value.
            var subclient = CommServe.Subclients.Find(subclientId) ?? throw new HandlerException(HttpStatusCode.NotFound, $"Subclient [{subclientId}] does not exist.", 2);
            // A property the subclient does not hold gives null, not an error.
            return subclient.properties.GetValueOrDefault(name);
        }

        #endregion

        #region Commands

        public List<CommServ.Command> ViewCommands(int start, int pagesize, string orderBy, bool viewAll)
        {
            // orderBy is used as a public field name of Command. An unknown or null name falls
            // back to sorting by id.
            var field = typeof(CommServ.Command).GetField(orderBy ?? string.Empty) ?? typeof(CommServ.Command).GetField("id");
            // A field value that is not IComparable becomes null in the sort key. Without viewAll,
            // only commands the session user may run are listed. A pagesize of 0 or less means no
            // limit.
            return CommServe.Commands.Where(c => viewAll || Commands.MayRun(Me, c)).OrderBy(c => field.GetValue(c) as IComparable).Skip(start).Take(pagesize > 0 ? pagesize : int.MaxValue).ToList();
        }

        public JobStartResp ExecuteCommand(string Id)
        {
            // A non-numeric Id is looked up as id 0.
            var command = CommServe.Commands.Find(int.TryParse(Id, out var id) ? id : 0);
            // A missing command and one the user may not run both get errorCode 2, so the reply
            // does not show which case it was.
            return command == null || !Commands.MayRun(Me, command) ? new JobStartResp { errorCode = 2, errorMessage = $"Command [{Id}] does not exist or may not be run by the user." }
                : new JobStartResp { jobId = CommServe.RunJob("Command", command.name, j => { }).id };
        }

        public List<CommServ.Command> GetOutlookCommands() => new Commands().GetCommands(new DM2CmdRequest { entityType = "outlook" }, Me.name);

        #endregion

        #region Work areas

        public WARegisterSiteData RegisterWASite(WARegisterSiteData siteData)
        {
            // The ?. makes a null siteData fail here with errorCode 1, so the lines below can
            // dereference it.
            if (string.IsNullOrWhiteSpace(siteData?.title) || string.IsNullOrWhiteSpace(siteData.email))
            {
                return new WARegisterSiteData { errorCode = 1, errorMessage = "A work area needs a title and an e-mail address." };
            }
            // Any id and guid sent by the caller are replaced, so a guid for later look-ups is
            // always created here.
            siteData.id = 0;
            siteData.guid = Guid.NewGuid().ToString();
            // The lists start empty rather than null, because addWAViewOnlyUser and DeleteWAView
            // call Union and Except on the stored list.
            siteData.domains ??= new List<string>();
            siteData.viewOnlyUsers ??= new List<string>();
            siteData.reports ??= new List<string>();
            return CommServe.WorkAreas.Insert(siteData);
        }

        public WARegisterSiteData UpdateRegisteredWASite(WARegisterSiteData siteData)
        {
            return WorkArea(siteData?.guid, site =>
            {
                // Null fields keep their stored values. viewOnlyUsers and data are not changed
                // here; they have their own calls.
                site.title = siteData.title ?? site.title;
                site.email = siteData.email ?? site.email;
                site.domains = siteData.domains ?? site.domains;
                site.reports = siteData.reports ?? site.reports;
            });
        }

        // The body is a work area's guid with its data.
        public WARegisterSiteData addWAData(Stream requestMsg)
        {
            // Unreadable JSON gives null. The null guid then makes WorkArea return its not-found
            // error object.
            var given = ReadWorkArea(requestMsg);
            return WorkArea(given?.guid, site => site.data = given.data);
        }

        public WARegisterSiteData addWAViewOnlyUser(WARegisterSiteData requestMsg)
        {
            // Union adds only names not yet listed, so sending an existing user again changes
            // nothing.
            return WorkArea(requestMsg?.guid, site => site.viewOnlyUsers = site.viewOnlyUsers.Union(requestMsg.viewOnlyUsers ?? new List<string>()).ToList());
        }

        public WARegisterSiteData DeleteWASite(WARegisterSiteData siteData)
        {
            // The site object is returned after it has been removed, so the caller sees its last
            // state.
            return WorkArea(siteData?.guid, site => CommServe.WorkAreas.Delete(w => w.guid == site.guid));
        }

        public WARegisterSiteData DeleteWAView(WARegisterSiteData siteData)
        {
            // Except also drops duplicate names from what is left of the list.
            return WorkArea(siteData?.guid, site => site.viewOnlyUsers = site.viewOnlyUsers.Except(siteData.viewOnlyUsers ?? new List<string>()).ToList());
        }

        /// <summary>
        /// These getters return a field of whatever WorkArea returns, so an unknown guid yields
        /// that field of the error object.
        /// </summary>
        public List<string> GetWADomains(string WAGUID) => WorkArea(WAGUID, null).domains;

        public string GetWASiteData(string WAGUID) => WorkArea(WAGUID, null).data;

        /// <summary>
        /// An id of 0 lists all of the e-mail's work areas; any other id narrows it to that one.
        /// </summary>
        public List<WARegisterSiteData> GetWASites(string email, int id) => CommServe.WorkAreas.Where(w => w.email == email && (id == 0 || w.id == id)).ToList();

        public string GetWASiteTitle(string WAGUID, string email, int id)
        {
            // Without a guid, the site is found by e-mail and id together, and no match gives a
            // null title.
            return (WAGUID == null ? CommServe.WorkAreas.FirstOrDefault(w => w.email == email && w.id == id) : WorkArea(WAGUID, null))?.title;
        }

        public List<string> GetWAViewOnlyUser(string WAGUID) => WorkArea(WAGUID, null).viewOnlyUsers;

        // The body is a work area's guid.
        public List<string> GetWAReports(Stream body) => WorkArea(ReadWorkArea(body)?.guid, null).reports;

        private static WARegisterSiteData ReadWorkArea(Stream body)
        {
            try
            {
                // IncludeFields lets JSON bind to public fields as well as properties. Names match
                // whatever their case. The stream is read to its end synchronously.
                return JsonSerializer.Deserialize<WARegisterSiteData>(new StreamReader(body).ReadToEndAsync().GetAwaiter().GetResult(), new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true });
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static WARegisterSiteData WorkArea(string guid, Action<WARegisterSiteData> change)
        {
            var site = CommServe.WorkAreas.FirstOrDefault(w => w.guid == guid);
            if (site == null)
            {
                return new WARegisterSiteData { errorCode = 2, errorMessage = $"Work area [{guid}] does not exist." };
            }
            change?.Invoke(site);
            return site;
        }

        #endregion

        #region Settings and lists

        public Dictionary<string, string> setUserPref(GetAdminPrefOperReq reqMsg)
        {
            // Each given key overwrites the user's stored value. Keys not sent are kept, and the
            // whole map is returned.
            foreach (var pref in reqMsg?.prefs ?? new Dictionary<string, string>())
            {
                Me.prefs[pref.Key] = pref.Value;
            }
            return Me.prefs;
        }

        /// <summary>
        /// Ids come from the time zones known to the host this server runs on.
        /// </summary>
        public List<string> GetCommServTimeZones() => TimeZoneInfo.GetSystemTimeZones().Select(z => z.Id).ToList();

        public string[] GetAllCIStates() => Enum.GetNames(typeof(CIState));

        public List<int> GetAllowedAppTypesForAdminDelete() => CommServe.AdminDeleteAppTypes;

        // Whether the request's signature parameter is the base64 HMAC-SHA256 of stringToSign under
        // the user's secret key.
        public bool isAwsSignatureValid(string userName, string stringToSign, string clientIP)
        {
            // An unknown user or one without a secret key gives a null key, and the check below
            // returns false.
            string key = CommServe.Users.FirstOrDefault(u => u.name == userName)?.secretKey;
            // The signature is read from the query string of the current HTTP request. With no
            // request in scope it is null, so the result is false.
            string signature = new HttpContextAccessor().HttpContext?.Request.Query["signature"];
            return key != null && signature != null && stringToSign != null
                && Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(stringToSign))) == signature;
        }

        #endregion
    }
}
