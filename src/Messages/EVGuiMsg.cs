/*
 * Cloud listing messages. The request has no fields; CommServ.ProcessMessage answers it with a
 * FASTCloudListResp listing every cloud, and the reply inherits errorCode and errorMessage from
 * ProcessingInfoBase.
 */
using System.Collections.Generic;

namespace CVWebController
{
    public class ProcessingInfoBase
    {
        public int errorCode;
        public string errorMessage;
    }
}

namespace CVDM2WebBusiness
{
    public enum TransactionNames
    {
        TASK_TM_GET_EV_SEARCHENGINES_REQ = 1
    }
}

namespace EVGuiMsg
{
    public class FASTCloudListReq
    {
    }

    public class FASTCloudListResp : CVWebController.ProcessingInfoBase
    {
        public List<AppMsg.CloudInfo> clouds;
    }
}
