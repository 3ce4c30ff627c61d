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
    }
}
