using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using AppMsg;
using CvEntitiesMsg;
using DM2ContentIndexingDataContract;
using DM2ContentIndexingMsg;
using GALLANIX.WebServer.Handlers.DM2;
using Stubs;

namespace com.pelvevel.biz.common
{
    public class _Login
    {
        // The domains that users sign in with: the CommCell's own and the directory's.
        public GetLogonListResp GetDomains(GetLogonListReq request)
        {
            return new GetLogonListResp { domains = CommServ.Instance.Domains.Select(d => d.domainName).Prepend("CommCell").ToList() };
        }
    }
}

namespace com.pelvevel.biz.commands
{
    public class Commands
    {
        // The commands on the entity type that the user holds the capability of.
        public List<CommServ.Command> GetCommands(DM2CmdRequest req, string userName)
        {
            var user = CommServ.Instance.Users.FirstOrDefault(u => u.name == userName);
            return CommServ.Instance.Commands.Where(c => c.entityType == req?.entityType && MayRun(user, c)).ToList();
        }

        public bool HasCommandRights(string userGuid)
        {
            var user = CommServ.Instance.Users.FirstOrDefault(u => u.guid.ToString() == userGuid);
            return user != null && (user.capabilities.Contains("*") || user.capabilities.Contains("COMMAND_CENTER"));
        }

        internal static bool MayRun(CommServ.User user, CommServ.Command command)
        {
            return user != null && (string.IsNullOrEmpty(command.capability) || user.capabilities.Contains("*") || user.capabilities.Contains(command.capability));
        }
    }
}

namespace com.pelvevel.biz.tags
{
    public class TagsImpl
    {
        // The tag sets that the request picks, each with its tags.
        public GetAllContainerResp GetAllTags(GetContainersReq req)
        {
            var sets = new DM2MessagesHandler().GetContainers(req).containers ?? new List<Container>();
            return new GetAllContainerResp
            {
                listOftagSetList = sets.Select(s => new TagSetTags { tagSet = s, tags = CommServ.Instance.Containers.Where(t => t.containerType == DM2ContentIndexingDataContract.DM2EntityType.ET_EDISCOVERY_TAG && t.parentId == s.containerId).ToList() }).ToList()
            };
        }
    }
}

namespace com.pelvevel.biz.search
{
    public class SearchImpl
    {
        public GenericResp SubmitTransaction(CVCentralIndexItemReq req) => throw Part2();

        public GenericResp UpdateMetadata(CVCentralIndexItemReq req) => throw Part2();

        public GenericResp UpdatePath(CVCentralIndexItemReq req) => throw Part2();

        public GenericResp UpdateItems(CVCentralIndexItemReq req) => throw Part2();

        public object GetNextSearchResults(string resultId) => throw Part2();

        public object EndReadSearchResults(string resultId) => throw Part2();

        public virtual CVSimpleSearchResp SearchEx(CVSearchReq searchReq, SearchType searchType) => throw Part2();

        protected static NotImplementedException Part2() => new NotImplementedException("Review and case management, part 2");
    }

    public class SearchImplMathAnalytics : SearchImpl
    {
    }
}

namespace CVWebService
{
    public class BrowseConverter
    {
        public object PITCompareBrowse(UserEntity loggedInUser, databrowseMsg.PITCompareBrowseRequest request, int writer) => throw new NotImplementedException("Review and case management, part 2");
    }

    public static class BrowseConverterFactory
    {
        public static BrowseConverter Create(object browseReq) => new BrowseConverter();
    }
}

namespace DM2WebLib
{
    public static class dmConf
    {
        // Service passwords are kept base64-encoded in the CommServe's domain settings.
        public static string GetDecryptedPassword(string password) => Encoding.UTF8.GetString(Convert.FromBase64String(password ?? string.Empty));
    }

    public static class utils
    {
        // The domain of a legacy Exchange DN ("/o=DOMAIN/..."), with its service account.
        public static UserInfo GetUserInfoFromDNName(string legacyDN)
        {
            string name = legacyDN?.Split('/').FirstOrDefault(p => p.StartsWith("o=", StringComparison.OrdinalIgnoreCase))?.Substring(2);
            var domain = CommServ.Instance.Domains.FirstOrDefault(d => d.domainName.Equals(name, StringComparison.OrdinalIgnoreCase));
            return domain == null ? null : new UserInfo { domain = new DomainInfo { domainName = domain.domainName, serviceUserName = domain.serviceUserName, servicePassword = domain.servicePassword, secureLDAP = domain.secureLDAP } };
        }
    }

    public static class XMLHelper
    {
        public static string Encode(object value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}

namespace DM2WebLib.Security
{
    public class dmSecurity
    {
        // The users of the request that the CommServe knows, by name or e-mail, resolved.
        public CvEventUsers validateUsers(CvEventUsers inputUsers)
        {
            var known = (inputUsers?.users ?? new List<CvEventUser>()).Select(i => CommServ.Instance.Users.FirstOrDefault(u => u.name == i.userName || (!string.IsNullOrEmpty(i.email) && u.email == i.email)));
            return new CvEventUsers { users = known.Where(u => u != null).Select(u => new CvEventUser { userId = u.id, userName = u.name, email = u.email, userGuid = u.guid.ToString() }).ToList() };
        }
    }

    public class Authenticator
    {
        public bool LiteMode;
        public string ADServerName;

        public bool AuthenticateAgainstAD(string userName, string password, string domainName, bool secureLDAP, int flags, string options)
        {
            return ActiveDirectory.Instance.Authenticate(domainName, userName, password);
        }

        public CvEventUser GetSmtpAddrFromLegacyDN(string legacyDN)
        {
            string smtp = ActiveDirectory.Instance.SmtpOf(ADServerName, legacyDN);
            return smtp == null ? null : new CvEventUser { email = smtp };
        }
    }
}

namespace GALLANIX.WebServer.Handlers
{
    public class DownloadHandler
    {
        public string downloadFilePath, restoreFolderToDelete;
        public long downloadFileSize = -1;

        public Stream getDownloadCenterFileStream(OpenFileReq req, bool deleteFileAfterStreaming) => throw new NotImplementedException("Review and case management, part 3");
    }
}
