/*
 * Messages for search engine data sources: connections, data sources with schema fields, handlers,
 * federated searches over handlers, saved search views, exports, tagging, entities and analytics
 * jobs. A namespace at the end holds the data cube's key-value search request. The CommServ stub
 * keeps SEDataSource, SEHandler, SEConnectionProperty, SEFederated, SESearchView, EntityDetails
 * and AnalyticsJobRequest in tables keyed by their own id fields (datasourceId, handlerId and so
 * on), so those fields identify a stored row. Field initializers run whenever one of these is
 * constructed, including by JSON deserialization, so their defaults hold for any field the input
 * leaves out.
 */
using System.Collections.Generic;
using AppMsg;
using GALLANIX.WebServer.Models;

namespace com.pelvevel.biz.sea
{
    public class SchemaField
    {
        /// <summary>
        /// type defaults to text_general when none is given; name has no default.
        /// </summary>
        public string name, type = "text_general";
        /// <summary>
        /// indexed and stored default to true and multiValued to false, so a field that gives only
        /// its name is indexed, stored and single-valued.
        /// </summary>
        public bool indexed = true, stored = true, multiValued;
    }

    public class SEConnectionProperty : GenericResp
    {
        public int connectionId;
        public string connectionName;
        public string path;
    }

    public class CreateDataSourceReq
    {
        public string datasourceName;
        public int datasourceType;
        public int cloudId;
        public int connectionId;
        public Dictionary<string, string> properties;
        public List<SchemaField> fields;
    }

    public class SEDataSource
    {
        public int datasourceId;
        public string datasourceName;
        public int datasourceType;
        public int cloudId;
        public int coreId;
        public string coreName;
        public int connectionId;
        public string status;
        public long pushCount;
        public string schedule;
        public bool deleted;
        public Dictionary<string, string> properties;
        public Dictionary<string, string> metaInfo;
        public List<SchemaField> fields;
        public string url;
    }

    public class SEHandler : GenericResp
    {
        public int handlerId;
        public int datasourceId;
        public string handlerName;
        public int ownerId;
        /// <summary>
        /// Uses the data cube's key/value pair from GALLANIX.WebServer.Models, not SENameValue.
        /// </summary>
        public List<DCubeDataContract.NameValuePair> defaultParams;
    }

    public class SEFederated : GenericResp
    {
        public int federatedId;
        public string federatedName;
        public int ownerId;
        /// <summary>
        /// A federated search names the handlers it spans by their handlerId values.
        /// </summary>
        public List<int> handlerIds;
    }

    public class SEExportResp : GenericResp
    {
        public string token;
        public string state;
        public string file;
    }

    public class SETaggingResp : GenericResp
    {
        public int jobId;
        public int taggedItems;
    }

    public class SECoreStats
    {
        public int cloudId;
        public string coreName;
        public int numDocs;
        public long sizeInBytes;
    }

    public class SEDataSourceResp : GenericResp
    {
        public SEDataSource datasource;
    }

    public class SEStatusResp : GenericResp
    {
        public int datasourceId;
        public string status;
        public int jobId;
        public string jobStatus;
        public long numFound;
        public long pushCount;
    }

    public class SECrawlerInfo : GenericResp
    {
        public int datasourceId;
        public string coreName;
        public string jsonUrl;
        public string csvUrl;
        public string uploadUrl;
        public List<SchemaField> fields;
    }

    public class SEGenericMetaInfo
    {
        public int datasourceId;
        public Dictionary<string, string> metaInfo;
    }

    public class ManageSchemaReq
    {
        public int datasourceId;
        public List<SchemaField> fields;
    }

    /// <summary>
    /// Items are named either directly by entityIds or through searchRequest; the reply type
    /// SETaggingResp carries a jobId and a taggedItems count.
    /// </summary>
    public class SETaggingRequest
    {
        public CommonMsg.OperationType opType;
        public SESearchRequest searchRequest;
        public List<int> entityIds;
        public List<SETag> tags;
        public int entityType;
        public int dsType;
        public string handler;
        public bool isExtendedSecurity;
        public bool isAsync;
    }

    public class SESearchRequest
    {
        /// <summary>
        /// A list rather than a dictionary, so parameter order is kept and one name may appear more
        /// than once.
        /// </summary>
        public List<SENameValue> searchParams;
    }

    public class SENameValue
    {
        public string name;
        public string value;
    }

    public class SETag
    {
        public int tagId;
        public string id;
    }

    public class SESearchView : GenericResp
    {
        public int viewId;
        public int datasourceId;
        public int handlerId;
        public string viewName;
        public int ownerId;
        public List<DCubeDataContract.NameValuePair> searchParams;
    }

    public class EntityDetails : GenericResp
    {
        public int entityId;
        public string entityName;
        public string pattern;
        public List<string> keywords;
        public int sensitivity;
        /// <summary>
        /// enabled defaults to true, so an entity created without it is on; isClassifier defaults
        /// to false.
        /// </summary>
        public bool enabled = true;
        public bool isClassifier;
    }

    public class AnalyticsJobRequest : GenericResp
    {
        public int jobId;
        public int datasourceId;
        public string field;
        public string query;
        public string status;
        /// <summary>
        /// Result values as doubles, keyed by string.
        /// </summary>
        public Dictionary<string, double> result;
    }
}

namespace GALLANIX.WebServer.Models
{
    /// <summary>
    /// A static class used only to group the nested contract types, which are referenced as
    /// DCubeDataContract.NameValuePair and so on.
    /// </summary>
    public static class DCubeDataContract
    {
        public class DCubeSearchRequest
        {
            public int dataSourceTypeId;
            public string entityType;
            public string entityId;
            public string handler;
            public List<NameValuePair> searchParams;
        }

        public class NameValuePair
        {
            public string key;
            public string value;
        }
    }
}
