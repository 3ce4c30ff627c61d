// Namespaces that the controllers' usings name and that hold nothing the code uses yet.
namespace GALLANIX.WebServer.Attributes { }
namespace GALLANIX.WebServer.Masters.CommcellConfig { }
namespace GALLANIX.WebServer.Datacontracts.Callback { }
namespace GALLANIX.WebServer.RestHelpers { }
namespace GALLANIX.WebServer.Helpers { }
namespace GALLANIX.WebServer.Utils { }
namespace GALLANIX.Utils.Constants.CVEntityNames { }
namespace SystemConfigInfo { }
namespace GALLANIX.WebServer.Common { }
namespace com.pelvevel.biz.analytics { }
namespace GALLANIX.WebServer.DM2DBCore { }
namespace IndexingMsg { }
