/*
 * Holds the absolute data folder path, which Program sets once at startup from configuration.
 */
namespace GALLANIX.WebServer.Services
{
    public static class WebServerSettings
    {
        public static string DataFolder;
    }
}
