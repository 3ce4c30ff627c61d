/*
 * Message shapes of the download center: packages with their platforms and files, lookup entities,
 * repositories, and search answers, including their XML form. The fields are public and unchecked
 * here; PackageMgmt fills defaults such as empty platform and file lists.
 */
using System;
using System.Collections.Generic;
using CvEntitiesMsg;

namespace AppMsg
{
    public enum Permissiontype
    {
        DOWNLOAD_CENTER_ADMIN
    }

    public enum AppCategory
    {
        NONE,
        SCRIPT
    }

    public class DCPackage
    {
        public int packageId;
        public string name;
        public string description;
        /// <summary>
        /// categoryId, subCategoryId and vendorId name lookup entities of types 1, 2 and 4.
        /// </summary>
        public int categoryId;
        public int subCategoryId;
        public int vendorId;
        public string reportGUID;
        /// <summary>
        /// Indexed as zero-padded four-digit text and compared by range in searches.
        /// </summary>
        public int engineVersion;
        public List<DCPlatform> platforms;
        public DCExtraProps extraPropContainer;
        public int savedBy;
        public DateTime savedTime;
        /// <summary>
        /// Set by a soft delete; searches hide such packages except in the admin mode.
        /// </summary>
        public bool deleted;
        public int downloadCount;
        /// <summary>
        /// Set only on placeholder packages that stand for a missing or invalid one; their other
        /// fields keep their defaults.
        /// </summary>
        public GenericResp errorDetail;
    }

    public class DCPlatform
    {
        /// <summary>
        /// Names a lookup entity of type 3.
        /// </summary>
        public int platformId;
        public int repositoryId;
        public List<string> files;
        public string readme;
    }

    public class DCExtraProps
    {
        public DCCustomScriptDescription customScriptDescription;
    }

    public class DCCustomScriptDescription
    {
        public AppCategory appCategory;
    }

    public class DCPackageRepository : GenericResp
    {
        public int repositoryId;
        public string name;
        public string path;
        public bool isLocal;
    }

    public class DCLookupEntity
    {
        public int entityId;
        /// <summary>
        /// One of 1 category, 2 subcategory, 3 platform, 4 vendor.
        /// </summary>
        public int entityType;
        public string name;
        /// <summary>
        /// For subcategories, the id of their category.
        /// </summary>
        public int parentId;
        public Dictionary<string, string> properties;
    }

    public class DCSaveLookupEntityReq : GenericResp
    {
        public List<DCLookupEntity> entities;
    }

    public class DCSaveSubCategoriesMsg
    {
        public int categoryId;
        public List<DCLookupEntity> subCategories;
    }

    public class DCGetDataToCreatePackageReq
    {
        public int categoryId;
    }

    public class DCLookupDataResp
    {
        public List<DCLookupEntity> entities;
        public List<DCPackageRepository> repositories;
    }

    public class DCBrowseEntry
    {
        public string name;
        public bool isFolder;
        public long size;
    }

    public class CVDownloadCenterResp : GenericResp
    {
        public List<Error> errList;
        /// <summary>
        /// The index's count, which can exceed the number of packages.
        /// </summary>
        public int totalHits;
        public List<DCPackage> packages;
        /// <summary>
        /// Filled by GetV10EncodedXMLResp, which then sets packages to null.
        /// </summary>
        public string packagesXml;
    }

    public class MachineBrowseResp : GenericResp
    {
        public List<DCPackage> packages;
    }

    public class GetDownloadPackagesReq
    {
        public UserEntity user;
    }
}
