/*
 * Runs the download center. Packages and lookup entities (categories, subcategories, platforms and
 * vendors) live in the stores on CommServ.Instance. Each package is also mirrored as a JSON
 * document on the IndexServer core named "downloadcenter". Saving and reassociating change only
 * the stores, while deleting and importPackages also update the core. Search asks the core for
 * matching ids and then reads each package back from the store. The version transforms narrow a
 * request before a search and collapse a report's duplicate packages after it. Failures are
 * reported in the returned objects' error fields, with code 1 for invalid input and code 2 for
 * something missing or mismatched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using AppMsg;
using com.pelvevel.biz.downloadCenter;
using DM2ContentIndexingMsg;
using Stubs;

namespace DM2WebDB.DownloadCenter
{
    // Lookup entity types: 1 category, 2 subcategory, 3 platform, 4 vendor.
    public class dbPackage
    {
        public DCPackage getPackage(int packageId, string locale)
        {
            // When the store has no package with this id, the caller gets a placeholder package
            // whose errorDetail holds code 2, never null.
            return CommServ.Instance.Packages.Find(packageId) ?? DownloadCenterHelper.Missing($"Package [{packageId}] does not exist.");
        }

        // The report package with that GUID of the highest engine version up to engineVersion (0 any).
        public DCPackage GetReportPackage(string reportGUID, int engineVersion)
        {
            // Deleted packages are skipped. Among packages of version 1, 2 and 3 for one GUID,
            // engineVersion 2 gives version 2 and engineVersion 0 gives version 3.
            // OrderByDescending is stable, so among equal versions the first one in store order
            // wins.
            return CommServ.Instance.Packages.Where(p => !p.deleted && p.reportGUID == reportGUID && (engineVersion == 0 || p.engineVersion <= engineVersion))
                .OrderByDescending(p => p.engineVersion).FirstOrDefault() ?? DownloadCenterHelper.Missing($"Report [{reportGUID}] has no package for engine version {engineVersion}.");
        }

        public GenericResp ReassociatePackages(int entityType, int oldEntityId, int newEntityId)
        {
            var entities = CommServ.Instance.LookupEntities;
            // An id with no entity gives a null entityType, which never equals an int. So unknown
            // ids fail this check just as ids of the wrong type do, and the request gets code 2
            // before anything changes.
            if (new[] { oldEntityId, newEntityId }.Any(id => entities.Find(id)?.entityType != entityType))
            {
                return new GenericResp { errorCode = 2, errorMessage = $"Entities [{oldEntityId}] and [{newEntityId}] are not both of type {entityType}." };
            }
            // Every package is visited, deleted ones included. Only the field that belongs to
            // entityType is rewritten, and the index is not touched here.
            foreach (var p in CommServ.Instance.Packages)
            {
                if (entityType == 1 && p.categoryId == oldEntityId) p.categoryId = newEntityId;
                if (entityType == 2 && p.subCategoryId == oldEntityId) p.subCategoryId = newEntityId;
                if (entityType == 4 && p.vendorId == oldEntityId) p.vendorId = newEntityId;
                // The type test sits inside the predicate, so for types other than 3 no platform
                // matches. For type 3, every platform entry of the package that has the old id is
                // moved to the new one.
                p.platforms.Where(f => entityType == 3 && f.platformId == oldEntityId).ToList().ForEach(f => f.platformId = newEntityId);
            }
            return new GenericResp();
        }
    }

    public class dbDCLookupEntity
    {
        // New entities (no id) are added, known ones take the given name, parent and properties.
        public DCSaveLookupEntityReq SaveLookupEntities(DCSaveLookupEntityReq req)
        {
            // A null request or a null list is treated as empty, which fails the check below with
            // code 1.
            var entities = req?.entities ?? new List<DCLookupEntity>();
            // The check covers the whole batch before any Put, so one entity with a blank name or
            // a type outside 1 to 4 rejects them all and none is stored.
            if (entities.Count == 0 || entities.Any(e => string.IsNullOrWhiteSpace(e.name) || e.entityType < 1 || e.entityType > 4))
            {
                return new DCSaveLookupEntityReq { errorCode = 1, errorMessage = "Each entity needs a name and a type from 1 to 4." };
            }
            foreach (var entity in entities)
            {
                // Gives every stored entity a dictionary, even when the caller sent none.
                entity.properties ??= new Dictionary<string, string>();
                CommServ.Instance.LookupEntities.Put(entity);
            }
            // Returns the caller's own request object, with its errorCode as it came in; the value
            // that Put returns is not used.
            return req;
        }
    }

    public class dbSubCategory
    {
        public DCSaveLookupEntityReq SaveSubCategories(DCSaveSubCategoriesMsg req)
        {
            // A null request is looked up as id 0. The category must be an entity of type 1, or
            // the request gets code 2.
            if (CommServ.Instance.LookupEntities.Find(req?.categoryId ?? 0)?.entityType != 1)
            {
                return new DCSaveLookupEntityReq { errorCode = 2, errorMessage = $"Category [{req?.categoryId}] does not exist." };
            }
            // Forces every subcategory to type 2 under this category, overriding what the caller
            // sent. A null list stays null and is then rejected as empty with code 1.
            req.subCategories?.ForEach(s => (s.entityType, s.parentId) = (2, req.categoryId));
            return new dbDCLookupEntity().SaveLookupEntities(new DCSaveLookupEntityReq { entities = req.subCategories });
        }
    }
}

namespace com.pelvevel.biz.downloadCenter
{
    public static class PackageMgmt
    {
        /// <summary>
        /// Static, so one value is shared by all callers in the process and starts as true. It is
        /// read and written only through the two methods at the end of this class, with no locking.
        /// </summary>
        private static bool fullImportNeeded = true;

        /// <summary>
        /// Evaluated on every access, so each use calls CreateCore(0, "downloadcenter") again.
        /// </summary>
        internal static Core Engine => IndexServer.Instance.CreateCore(0, "downloadcenter");

        public static DCPackage savePackage(DCPackage dcPackage)
        {
            // On failure the caller gets a new package that carries only the error (code 1), not
            // the package it sent.
            if (string.IsNullOrWhiteSpace(dcPackage.name) || CommServ.Instance.LookupEntities.Find(dcPackage.categoryId)?.entityType != 1)
            {
                return new DCPackage { errorDetail = new GenericResp { errorCode = 1, errorMessage = "A package needs a name and an existing category." } };
            }
            dcPackage.savedTime = DateTime.UtcNow;
            // Fills in null lists so that Document and other loops can walk platforms and files
            // without null checks.
            dcPackage.platforms ??= new List<DCPlatform>();
            dcPackage.platforms.ForEach(p => p.files ??= new List<string>());
            // Only the store is written here; the package reaches the index when it is deleted or
            // when importPackages runs.
            return CommServ.Instance.Packages.Put(dcPackage);
        }

        public static CVDownloadCenterResp deletePackages(List<int> packageIds, bool softDelete, bool isNodeCleanup, bool proceedOnFailure)
        {
            // Each failure is added to errList, and the response's own errorCode stays 0.
            var resp = new CVDownloadCenterResp { errList = new List<Error>() };
            foreach (int id in packageIds)
            {
                var package = CommServ.Instance.Packages.Find(id);
                if (package == null)
                {
                    resp.errList.Add(new Error { errorCode = 2, errLogMessage = $"Package [{id}] does not exist." });
                    // With proceedOnFailure false, the first missing id ends the loop. For ids [5,
                    // 9, 7] with 9 missing, 5 is deleted, 9 gets an error and 7 is left as it was.
                    // With proceedOnFailure true, 7 is deleted as well.
                    if (!proceedOnFailure) break;
                    continue;
                }
                package.deleted = true;
                // A hard delete removes the package from both the store and the index. A soft
                // delete keeps both, with deleted set to true.
                if (!softDelete)
                {
                    CommServ.Instance.Packages.Delete(p => p.packageId == id);
                    Engine.DeleteById(new[] { id.ToString() });
                }
                else
                {
                    // Sends the document again so that its deleted field reads "true" and the
                    // default search filter hides the package.
                    Engine.Update(new[] { Document(package) });
                }
            }
            return resp;
        }

        // Indexes every package on the download center's engine (after emptying it when clear).
        public static GenericResp importPackages(bool clear)
        {
            if (clear)
            {
                // The query "*:*" matches every document, so the core is emptied before the
                // import.
                Engine.DeleteByQuery("*:*");
            }
            // Every stored package, deleted ones included, goes in one update. Without clear,
            // documents whose ids are no longer in the store stay in the core.
            Engine.Update(CommServ.Instance.Packages.Select(Document).ToList());
            return new GenericResp();
        }

        // The package's document on the download center's engine.
        private static JsonObject Document(DCPackage p)
        {
            // An id with no lookup entity gives a null name in the document.
            string Name(int id) => CommServ.Instance.LookupEntities.Find(id)?.name;
            // The engine version is zero-padded to four digits, so 7 becomes "0007" and Search's
            // range filter compares the text in the right order. deleted becomes "true" or "false"
            // in lower case to match the "deleted:false" filter.
            return new JsonObject
            {
                ["id"] = p.packageId.ToString(), ["name"] = p.name, ["description"] = p.description, ["category"] = Name(p.categoryId), ["subcategory"] = Name(p.subCategoryId),
                ["vendor"] = Name(p.vendorId), ["platforms"] = new JsonArray(p.platforms.Select(f => (JsonNode)Name(f.platformId)).ToArray()),
                ["reportGUID"] = p.reportGUID, ["engineVersion"] = p.engineVersion.ToString("D4"), ["deleted"] = p.deleted.ToString().ToLower()
            };
        }

        public static bool IsFullImportNeededPostUpgrade() => fullImportNeeded;

        public static void UpdateFullImportNeededPostUpgrade(bool value) => fullImportNeeded = value;
    }

    public static class DownloadCenterHelper
    {
        public static void AddErrorToGenericResp(GenericResp resp, int errorCode, string errorMessage)
        {
            // Overwrites any code and message already on the response.
            resp.errorCode = errorCode;
            resp.errorMessage = errorMessage;
        }

        // The form of the answer that consoles before release 11 read: the packages as XML text.
        public static CVDownloadCenterResp GetV10EncodedXMLResp(CVDownloadCenterResp resp)
        {
            // Builds one package element per package, with only its id, name and description as
            // attributes; a null name or description becomes an empty attribute. A null list gives
            // an empty root element.
            resp.packagesXml = new XElement("packages", (resp.packages ?? new List<DCPackage>()).Select(p => new XElement("package",
                new XAttribute("packageId", p.packageId), new XAttribute("name", p.name ?? ""), new XAttribute("description", p.description ?? "")))).ToString();
            // Clears the list so that the answer carries the packages only as XML. The same
            // response object is changed and returned.
            resp.packages = null;
            return resp;
        }

        /// <summary>
        /// Code 2 marks a package that was not found; callers get this object in place of null.
        /// </summary>
        internal static DCPackage Missing(string message) => new DCPackage { errorDetail = new GenericResp { errorCode = 2, errorMessage = message } };
    }

    public class SearchImplDownloadCenter
    {
        /// <summary>
        /// The public search, which adds no filter beyond the deleted and version filters.
        /// </summary>
        public CVDownloadCenterResp Search(CVSearchReq clientSearchReq) => Search(clientSearchReq, null);

        // The indexed packages that the keyword finds; deleted ones only in the admin site mode,
        // up to the request's engine version when it has one.
        internal static CVDownloadCenterResp Search(CVSearchReq req, string filter)
        {
            // A blank keyword searches everything, and fl=id makes the core return only ids. A
            // null request starts at 0. A row count of 0 or less, or none at all, becomes 10.
            var parameters = new List<KeyValuePair<string, string>>
            {
                KeyValuePair.Create("q", string.IsNullOrWhiteSpace(req?.keyword) ? "*:*" : req.keyword), KeyValuePair.Create("fl", "id"),
                KeyValuePair.Create("start", (req?.start ?? 0).ToString()), KeyValuePair.Create("rows", (req?.rows > 0 ? req.rows : 10).ToString())
            };
            // The parameters are pairs in a list rather than a dictionary, so several "fq" filters
            // can be sent at once. Every mode except the admin one, and a null request, hides
            // deleted packages.
            if (req?.mode != SiteMode.SITE_DM2_DOWNLOAD_CENTER_ADMIN) parameters.Add(KeyValuePair.Create("fq", "deleted:false"));
            // maxEngineVersion 3 gives "engineVersion:[0000 TO 0003]", which matches the
            // four-digit text that Document writes.
            if (req?.maxEngineVersion > 0) parameters.Add(KeyValuePair.Create("fq", $"engineVersion:[0000 TO {req.maxEngineVersion:D4}]"));
            if (filter != null) parameters.Add(KeyValuePair.Create("fq", filter));
            // Reads numFound and docs from the Solr-style "response" object in the engine's JSON
            // text.
            var answer = JsonNode.Parse(PackageMgmt.Engine.Select(parameters))["response"];
            // totalHits is the core's count, but ids missing from the store are dropped, so
            // packages can hold fewer items than both totalHits and rows.
            return new CVDownloadCenterResp
            {
                errList = new List<Error>(), totalHits = answer["numFound"].GetValue<int>(),
                packages = answer["docs"].AsArray().Select(d => CommServ.Instance.Packages.Find(int.Parse(d["id"].GetValue<string>()))).Where(p => p != null).ToList()
            };
        }

        // Consoles before release 11 run reports of engine version 1.
        public static void ApplyPre11SearchRequestInvariant(CVSearchReq req) => req.maxEngineVersion = 1;

        // A positive transform value is the highest engine version that the console runs.
        public static void ApplyRequestTransformation(CVSearchReq req, int transformValue)
        {
            // Zero or a negative value leaves the request as it came.
            if (transformValue > 0)
            {
                req.maxEngineVersion = transformValue;
            }
        }

        // Unless duplicates are allowed, one package per report: the one of the highest engine version.
        public static void ApplyResponseTransformation(CVDownloadCenterResp resp, int transformValue, bool allowDuplicatePackages)
        {
            if (!allowDuplicatePackages && resp?.packages != null)
            {
                // Packages without a GUID are keyed by their id, so each stands alone. Report G at
                // versions 1 and 2 plus package 8 without a GUID gives [G v2, package 8], in the
                // order each key first appeared. totalHits is not changed.
                resp.packages = resp.packages.GroupBy(p => p.reportGUID ?? p.packageId.ToString()).Select(g => g.OrderByDescending(p => p.engineVersion).First()).ToList();
            }
        }
    }
}

namespace com.pelvevel.biz.search
{
    public class SearchImplSoftwareStore
    {
        // The report store: the packages that are reports.
        public CVDownloadCenterResp SearchCategory(CVSearchReq clientSearchReq) => SearchImplDownloadCenter.Search(clientSearchReq, "reportGUID:*");
    }
}
