/*
 * Plain records of users: ids, names and GUIDs, a user's domain with its service account and LDAP
 * setting, and lists of users for events.
 */
namespace CvEntitiesMsg
{
    public class UserEntity
    {
        public int userId;
        public string userName;
        public string userGUID;
    }

    public class UserInfo
    {
        public string userGuid;
        public DomainInfo domain;
    }

    public class DomainInfo
    {
        public string domainName, serviceUserName, servicePassword;
        public bool secureLDAP;
    }

    public class CvEventUser
    {
        public int userId;
        public string userName, email, userGuid;
    }

    public class CvEventUsers
    {
        public System.Collections.Generic.List<CvEventUser> users;
    }
}
