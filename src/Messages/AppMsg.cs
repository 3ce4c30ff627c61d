/*
 * Shared message shapes. GenericResp carries one error and one warning, each as a code and text,
 * and several responses inherit it. The rest are plain records for central index items, security
 * associations, clouds with their nodes, roles and cores, clients, and schema sync results.
 * OperationType gives two of its values a second name.
 */
using System.Collections.Generic;

namespace AppMsg
{
    public enum SortDir
    {
        ASC,
        DESC
    }

    public class GenericResp
    {
        /// <summary>
        /// The download center code returns a default instance, with code 0, on success, and sets 1
        /// or 2 on errors.
        /// </summary>
        public int errorCode;
        public string errorMessage;
        public int warningCode;
        public string warningMessage;
    }

    public class Error
    {
        public int errorCode;
        /// <summary>
        /// Named errLogMessage rather than errorMessage; lists of these carry per-item failures, as
        /// in the delete results of the download center.
        /// </summary>
        public string errLogMessage;
    }

    public class NameValueMaps
    {
        public Dictionary<string, string> nameValues;
    }

    // An item of the central index: a document with its place in the tree, metadata, extents and state.
    public class CVCentralIndexItem
    {
        public int entityId;
        public string contentId, parentGuid, path, name, content, clientName, owner, operation;
        public System.DateTime mtime;
        public DM2ContentIndexingDataContract.CIState state;
        public bool deleted;
        public Dictionary<string, string> metadata;
        public List<string> extents;
    }

    public class CVCentralIndexItemReq
    {
        public List<CVCentralIndexItem> items;
    }

    public class UpdateSecurityAssociationRequest
    {
        public int entityId;
        public List<SecurityAssociation> associations;
    }

    public class SecurityAssociation
    {
        public int userId;
        public int userGroupId;
        /// <summary>
        /// A plain number here; its meaning is set by whoever reads it.
        /// </summary>
        public int permission;
        public CommonMsg.OperationType opType;
    }

    public class CloudNode
    {
        public int clientId;
        public string clientName;
        public int port;
        public string indexDirectory;
    }

    public class CloudRole
    {
        public int roleId;
        public string roleName;
    }

    public class CloudInfo
    {
        public int cloudId;
        public string cloudName;
        public int serverType;
        public List<CloudNode> nodes;
        public List<CloudRole> roles;
        public List<string> cores;
        public Dictionary<string, string> properties;
    }

    /// <summary>
    /// Adds nothing to CloudInfo; only the type name differs.
    /// </summary>
    public class IndexServerInfo : CloudInfo
    {
    }

    public class CloudResp : GenericResp
    {
        public int cloudId;
        public CloudInfo cloud;
    }

    public class RoleOperation
    {
        public int cloudId;
        public CommonMsg.OperationType opType;
        public CloudRole role;
    }

    public class NodeOperation
    {
        public int cloudId;
        public CommonMsg.OperationType opType;
        public CloudNode node;
    }

    public class CloudClient
    {
        public int clientId;
        public string clientName;
        public string hostName;
        public int cloudId;
    }

    public class SchemaSyncResp : GenericResp
    {
        public bool synced;
        /// <summary>
        /// Names of the fields that the sync changed.
        /// </summary>
        public List<string> changedFields;
    }
}

namespace CommonMsg
{
    public enum OperationType
    {
        OperationAdd = 1,
        OperationDelete = 2,
        OperationModify = 3,
        /// <summary>
        /// These aliases share the values 1 and 3 with OperationAdd and OperationModify, so they
        /// compare equal. ToString on such a value may return either name. OperationDelete has no
        /// alias.
        /// </summary>
        OPERATION_TYPE_CREATE = OperationAdd,
        OPERATION_TYPE_MODIFY = OperationModify
    }
}
