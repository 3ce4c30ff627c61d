/*
 * Handles download-center requests by reading and changing the shared collections of the CommServ
 * singleton: packages, lookup entities, repositories and download audits. Package and lookup
 * queries filter those collections in memory, and saves write into the objects that the lookups
 * return. Every file operation resolves its path through RepositoryPath, which keeps a caller's
 * path inside the named repository's folder, so upload, browse and file metadata all share one
 * boundary check. DownloadCenterOperations reuses the handler's capability check to hide packages
 * in restricted categories from users who lack the admin capability.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AppMsg;
using com.pelvevel.biz.downloadCenter;
using CvEntitiesMsg;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Http;
using Stubs;

namespace GALLANIX.WebServer.Handlers
{
    public class DownloadCenterMessagesHandler
    {
        /// <summary>
        /// This is an expression-bodied property, so each use reads CommServ.Instance again rather
        /// than holding a copy taken at construction.
        /// </summary>
        private static CommServ CommServe => CommServ.Instance;

        public UserEntity GetLoggedInUserAndCheckCapability(Permissiontype capability, ref bool hasCapability)
        {
            var user = WebSessionInfo.CurrentUser;
            // A "*" entry grants every capability; otherwise the enum member's name must appear as
            // text, e.g. DOWNLOAD_CENTER_ADMIN matches the entry "DOWNLOAD_CENTER_ADMIN". With no
            // session user the flag is false.
            hasCapability = user != null && (user.capabilities.Contains("*") || user.capabilities.Contains(capability.ToString()));
            // Returns a new UserEntity built from the session user, with the guid rendered as a
            // string, or null when nobody is logged in.
            return user == null ? null : new UserEntity { userId = user.id, userName = user.name, userGUID = user.guid.ToString() };
        }

        public GenericResp MethodNotAllowed(UserEntity loggedInUser)
        {
            // A null user still gets a message, with empty brackets, because the null-conditional
            // yields null and null interpolates as empty.
            return new GenericResp { errorCode = 3012, errorMessage = $"Method not allowed for user [{loggedInUser?.userName}]" };
        }

        #region Packages and readme

        /// <summary>
        /// Unlike the other package reads here, this one goes through dbPackage instead of
        /// CommServe.Packages.
        /// </summary>
        public DCPackage getDownloadCenterPackage(int packageId) => new DM2WebDB.DownloadCenter.dbPackage().getPackage(packageId, null);

        public List<DCPackage> GetRelatedDownloadCenterPackages(string category, string subcategory, int packageId)
        {
            // An empty filter matches any id. Otherwise the value matches either the id as text or
            // the name of the lookup entity with that id, so category "7" and the name of entity 7
            // both select categoryId 7.
            bool Is(int entityId, string value) => string.IsNullOrEmpty(value) || entityId.ToString() == value || CommServe.LookupEntities.Find(entityId)?.name == value;
            // The requested package and deleted packages are left out of the related list.
            return CommServe.Packages.Where(p => !p.deleted && p.packageId != packageId && Is(p.categoryId, category) && Is(p.subCategoryId, subcategory)).ToList();
        }

        public string GetReadmePreview(int packageId, int platformId, string locale)
        {
            // A platformId of 0 takes the package's first platform. An unknown package or platform
            // gives an empty string, not null.
            return CommServe.Packages.Find(packageId)?.platforms.FirstOrDefault(p => platformId == 0 || p.platformId == platformId)?.readme ?? string.Empty;
        }

        // The readme of each platform that the body gives, on the stored package.
        public DCPackage SaveReadmeContent(DCPackage dCPackage)
        {
            // A null body looks up id 0, so it takes the missing-package path below.
            var package = CommServe.Packages.Find(dCPackage?.packageId ?? 0);
            if (package == null)
            {
                return DownloadCenterHelper.Missing($"Package [{dCPackage?.packageId}] does not exist.");
            }
            // Body platforms with no matching platform on the stored package are ignored. If the
            // body repeats a platformId, the last readme given for it wins.
            foreach (var given in dCPackage.platforms ?? new List<DCPlatform>())
            {
                package.platforms.Where(p => p.platformId == given.platformId).ToList().ForEach(p => p.readme = given.readme);
            }
            // Returns the stored package, so the caller sees its state after the readmes are
            // applied.
            return package;
        }

        #endregion

        #region Engine

        public GenericResp SyncDownloadCenterPackagesWithSearchServer(bool force)
        {
            // The import runs first, and its response is returned no matter what the cleanup below
            // does.
            var resp = PackageMgmt.importPackages(force);
            // The ids come from all packages, including those flagged deleted, so deleted packages
            // are not removed from the index by this step.
            var ids = CommServe.Packages.Select(p => p.packageId.ToString()).ToList();
            // Deletes every index document whose id is not a current package. With ids 3 and 5 the
            // query is "*:* -id:(3 OR 5)". With no packages, "*:*" clears the whole index.
            PackageMgmt.Engine.DeleteByQuery(ids.Count == 0 ? "*:*" : "*:* -id:(" + string.Join(" OR ", ids) + ")");
            return resp;
        }

        // Sets up the local repository on the first call.
        public Dictionary<string, object> GetDownloadCenterStatusAndInit()
        {
            // This call inserts the local repository when none exists, which is what performs the
            // first-call setup.
            var local = this.GetLocalPackageRepository();
            // "isSetUp" means at least one lookup entity of type 1 exists. "packages" counts only
            // non-deleted packages, while "indexed" is the search engine's own document count.
            return new Dictionary<string, object>
            {
                ["isSetUp"] = CommServe.LookupEntities.Any(e => e.entityType == 1), ["localRepository"] = local.path, ["packages"] = CommServe.Packages.Count(p => !p.deleted),
                ["indexed"] = PackageMgmt.Engine.NumDocs, ["fullImportNeeded"] = PackageMgmt.IsFullImportNeededPostUpgrade()
            };
        }

        #endregion

        #region Lookup entities and properties

        public DCLookupDataResp getDownloadCenterLookupData(DCGetDataToCreatePackageReq request)
        {
            // A null request or a categoryId of 0 means no category filter.
            int category = request?.categoryId ?? 0;
            return new DCLookupDataResp
            {
                entities = CommServe.LookupEntities.Where(e => e.entityType != 2 || category == 0 || e.parentId == category).ToList(),
                repositories = this.GetConfiguredRepositories()
            };
        }

        public Dictionary<int, string> GetEntityProperties(int entityType, string propName)
        {
            // Entities that lack the property are skipped rather than given an empty value. The
            // result is keyed by entityId.
            return CommServe.LookupEntities.Where(e => e.entityType == entityType && e.properties.ContainsKey(propName)).ToDictionary(e => e.entityId, e => e.properties[propName]);
        }

        public Dictionary<int, Dictionary<string, string>> GetAllEntityProperties(int entityType, int entityId)
        {
            // An entityId of 0 returns every entity of the type. The values are the entities' own
            // property dictionaries, not copies made here.
            return CommServe.LookupEntities.Where(e => e.entityType == entityType && (entityId == 0 || e.entityId == entityId)).ToDictionary(e => e.entityId, e => e.properties);
        }

        // The given properties set on known entities.
        public GenericResp SaveEntityProperties(DCSaveLookupEntityReq saveDCEntityReq)
        {
            // All given ids are checked before anything is written, so one unknown id leaves every
            // entity unchanged.
            var missing = (saveDCEntityReq?.entities ?? new List<DCLookupEntity>()).Where(e => CommServe.LookupEntities.Find(e.entityId) == null).Select(e => e.entityId).ToList();
            // A null entity list is also refused; its message then lists no ids.
            if (missing.Count > 0 || saveDCEntityReq?.entities == null)
            {
                return new GenericResp { errorCode = 2, errorMessage = $"Entities [{string.Join(", ", missing)}] do not exist." };
            }
            foreach (var given in saveDCEntityReq.entities)
            {
                var entity = CommServe.LookupEntities.Find(given.entityId);
                foreach (var property in given.properties ?? new Dictionary<string, string>())
                {
                    // Properties are merged: given keys are overwritten or added, and keys the
                    // request omits stay as they were. Nothing is removed.
                    entity.properties[property.Key] = property.Value;
                }
            }
            return new GenericResp();
        }

        // The entities whose "anonymous" property is "true".
        public List<DCLookupEntity> GetDownloadCenterAnonymousEntities()
        {
            // A missing property reads as null, and the comparison is case-sensitive, so "True"
            // does not count.
            return CommServe.LookupEntities.Where(e => e.properties.GetValueOrDefault("anonymous") == "true").ToList();
        }

        #endregion

        #region Repositories

        public DCPackageRepository AddPackageRepository(DCPackageRepository repository)
        {
            // The path must pass the write probe before the name is checked.
            var valid = this.ValidateNetworkShareRepository(repository);
            if (valid.errorCode != 0 || string.IsNullOrWhiteSpace(repository.name))
            {
                // The error code comes from the path check, or is 1 when only the name failed. The
                // name message is used when the check gave no message.
                return new DCPackageRepository { errorCode = valid.errorCode > 0 ? valid.errorCode : 1, errorMessage = valid.errorMessage ?? "A repository needs a name." };
            }
            // Any id the caller sent is discarded before the insert.
            repository.repositoryId = 0;
            return CommServe.Repositories.Insert(repository);
        }

        public List<DCPackageRepository> GetConfiguredRepositories() => CommServe.Repositories.ToList();

        /// <summary>
        /// Leaves out repositories whose folder does not exist right now.
        /// </summary>
        public List<DCPackageRepository> GetAvailablePackageRepositories() => CommServe.Repositories.Where(r => Directory.Exists(r.path)).ToList();

        public DCPackageRepository GetLocalPackageRepository()
        {
            // The lock makes the find-or-insert a single step for callers of this method, so two
            // first calls cannot both add a local repository.
            lock (CommServe.Repositories)
            {
                // Creates <DataFolder>/packages if it is missing (an existing folder is kept) and
                // stores its full path.
                return CommServe.Repositories.FirstOrDefault(r => r.isLocal) ?? CommServe.Repositories.Insert(new DCPackageRepository
                {
                    name = "Local", isLocal = true, path = Directory.CreateDirectory(Path.Combine(WebServerSettings.DataFolder, "packages")).FullName
                });
            }
        }

        // Whether the path can be reached and written.
        public GenericResp ValidateNetworkShareRepository(DCPackageRepository req)
        {
            try
            {
                // A random file name means concurrent probes cannot collide and no existing file
                // is overwritten.
                string probe = Path.Combine(req.path, ".write-check-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, string.Empty);
                // The probe is removed again, so a successful check leaves the folder unchanged.
                File.Delete(probe);
                return new GenericResp();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NullReferenceException)
            {
                return new GenericResp { errorCode = 2, errorMessage = $"Path [{req?.path}] can't be reached or written: {e.Message}" };
            }
        }

        public GenericResp DCLoginContentStore(int packageRepositoryId)
        {
            var repository = CommServe.Repositories.Find(packageRepositoryId);
            // A known repository goes through the same write probe as a new one.
            return repository == null ? new GenericResp { errorCode = 2, errorMessage = $"Repository [{packageRepositoryId}] does not exist." } : this.ValidateNetworkShareRepository(repository);
        }

        #endregion

        #region Files

        public GenericResp UploadToDC(byte[] payload, string repositoryId, string browsePath, bool waitForCopy)
        {
            // This is null when the repository id is unknown or the path climbs out of the
            // repository's folder.
            string file = RepositoryPath(repositoryId, browsePath);
            // A path ending in a separator, or resolving to the root itself, has no file name and
            // is refused.
            if (file == null || string.IsNullOrEmpty(Path.GetFileName(file)))
            {
                return new GenericResp { errorCode = 2, errorMessage = $"[{browsePath}] is not a file path in repository [{repositoryId}]." };
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, payload);
            return new GenericResp();
        }

        // The folders and files under the path of the repository that serverId names.
        public List<DCBrowseEntry> DownloadCenterBrowse(int serverType, string browsePath, int serverId)
        {
            // When the path does not resolve, a fresh random temp folder name stands in. That
            // folder does not exist, so the caller gets an empty list instead of an exception.
            var folder = new DirectoryInfo(RepositoryPath(serverId.ToString(), browsePath) ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            // Entries are sorted by name. Folders report size 0.
            return !folder.Exists ? new List<DCBrowseEntry>() : folder.GetFileSystemInfos().OrderBy(i => i.Name)
                .Select(i => new DCBrowseEntry { name = i.Name, isFolder = i is DirectoryInfo, size = (i as FileInfo)?.Length ?? 0 }).ToList();
        }

        public GenericResp auditFileDownload(string server, string client, string filePath, string packageId, string platformId, string packageDownloadType)
        {
            // A package id that is not numeric becomes 0 and is reported as missing.
            var package = CommServe.Packages.Find(int.TryParse(packageId, out var id) ? id : 0);
            if (package == null)
            {
                return new GenericResp { errorCode = 2, errorMessage = $"Package [{packageId}] does not exist." };
            }
            package.downloadCount++;
            // The download count is raised before this audit row, which records the session user's
            // id with the request's details.
            CommServe.DownloadAudits.Insert(new CommServ.DownloadAudit { userId = WebSessionInfo.CurrentUser.id, server = server, client = client, filePath = filePath, packageId = packageId, platformId = platformId, downloadType = packageDownloadType });
            return new GenericResp();
        }

        // The files of the package that the result item names, with their sizes.
        public List<DCBrowseEntry> GetResultItemsMetaData(string aFileId, string aFileOffset, string resultItemID, int commcellNo)
        {
            // resultItemID wins when it is given; aFileId is used only when resultItemID is empty.
            var package = CommServe.Packages.Find(int.TryParse(string.IsNullOrEmpty(resultItemID) ? aFileId : resultItemID, out var id) ? id : 0);
            // Each platform file is resolved inside its platform's repository. When that fails,
            // the raw file string is used as the path. Files that do not exist are listed with
            // size 0.
            return (package?.platforms ?? new List<DCPlatform>()).SelectMany(p => p.files.Select(f => new FileInfo(RepositoryPath(p.repositoryId.ToString(), f) ?? f)))
                .Select(f => new DCBrowseEntry { name = f.Name, size = f.Exists ? f.Length : 0 }).ToList();
        }

        // The full path of a path inside a repository, or null when it is outside of it.
        internal static string RepositoryPath(string repositoryId, string path)
        {
            // An id that is not numeric looks up repository 0.
            var repository = CommServe.Repositories.Find(int.TryParse(repositoryId, out var id) ? id : 0);
            string root = repository == null ? null : Path.GetFullPath(repository.path);
            // Leading slashes are trimmed because Path.Combine would otherwise return a rooted
            // second part unchanged. GetFullPath then collapses any "..".
            string full = root == null ? null : Path.GetFullPath(Path.Combine(root, (path ?? string.Empty).TrimStart('/', '\\')));
            // The separator is appended to both sides so that a sibling such as "packages2" is not
            // taken as inside "packages", while the root itself passes. With root /data/packages,
            // "../x" becomes /data/x and yields null.
            return full != null && (full + Path.DirectorySeparatorChar).StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar) ? full : null;
        }

        #endregion
    }

    public class DownloadCenterOperations
    {
        // The web console that serves the repository's files: this server.
        public string GetWebconsoleUrl(int repositoryId)
        {
            // A new HttpContextAccessor still sees the current request, since ASP.NET Core keeps
            // the context in shared async-local storage. Outside a request, HttpContext is null.
            var request = new HttpContextAccessor().HttpContext.Request;
            // The repository id only decides between an empty string and this server's scheme and
            // host with a trailing slash; the URL itself does not depend on the repository.
            return CommServ.Instance.Repositories.Find(repositoryId) == null ? string.Empty : $"{request.Scheme}://{request.Host}/";
        }

        // The packages that are not deleted; a user without the download center capability does not
        // get those of categories whose "restricted" property is "true".
        public MachineBrowseResp GetDownloadPackages(GetDownloadPackagesReq req)
        {
            bool admin = false;
            // Only the admin flag is used; the returned user is discarded.
            new DownloadCenterMessagesHandler().GetLoggedInUserAndCheckCapability(Permissiontype.DOWNLOAD_CENTER_ADMIN, ref admin);
            // Restricted ids are collected from lookup entities of any type and then compared with
            // each package's categoryId.
            var restricted = CommServ.Instance.LookupEntities.Where(e => e.properties.GetValueOrDefault("restricted") == "true").Select(e => e.entityId).ToList();
            return new MachineBrowseResp { packages = CommServ.Instance.Packages.Where(p => !p.deleted && (admin || !restricted.Contains(p.categoryId))).ToList() };
        }
    }
}
