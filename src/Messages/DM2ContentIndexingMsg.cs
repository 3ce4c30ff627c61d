using CvEntitiesMsg;

namespace DM2ContentIndexingMsg
{
    public enum SiteMode
    {
        SERVER,
        SITE_DM2_DOWNLOAD_CENTER,
        SITE_DM2_DOWNLOAD_CENTER_ADMIN
    }

    public class CVSearchReq
    {
        public string keyword;
        public int start;
        public int rows;
        public int maxEngineVersion;
        public UserInfo userInformation;
        public SiteMode mode;
    }
}
