/*
 * Saves an uploaded payload to a file under the data source's upload folder and hands that file to
 * the data source for indexing. The short overload passes no upload type and no request id, so the
 * format is taken from the content and the file name is a new GUID.
 */
using System;
using System.IO;
using System.Text;
using com.pelvevel.biz.sea;
using GALLANIX.WebServer.Handlers.DM2;

namespace GALLANIX.WebServer.Handlers.CVRESTProxy
{
    public class SeaUploadMessages
    {
        // Keeps the uploaded file under the data source's upload folder and indexes its rows.
        public SEStatusResp SimpleUploadToDatasource(string datasourceId, string uploadType, string requestId, string forceRestart, bool waitForCopy, byte[] payload)
        {
            var ds = SeaMessagesHandler.DataSource(datasourceId);
            if (ds == null)
            {
                return SeaMessagesHandler.NotFound<SEStatusResp>(datasourceId);
            }
            string text = Encoding.UTF8.GetString(payload).TrimStart();
            // With no upload type, the first non-blank character decides: '[' or '{' means JSON
            // and anything else means CSV. A given type means JSON only when it equals "json",
            // ignoring case.
            bool json = uploadType == null ? text.StartsWith("[") || text.StartsWith("{") : uploadType.Equals("json", StringComparison.OrdinalIgnoreCase);
            // Only the bare name of requestId is kept, so "a/b.txt" becomes "b" plus the chosen
            // extension. A null id is replaced with a new GUID.
            string file = Path.Combine(SeaMessagesHandler.UploadFolder(ds), Path.GetFileNameWithoutExtension(requestId ?? Guid.NewGuid().ToString()) + (json ? ".json" : ".csv"));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, payload);
            // Push gets a callback rather than documents, so the written file is read only when
            // the callback runs.
            return SeaMessagesHandler.Push(ds, datasourceId, () => SeaMessagesHandler.FileDocuments(file));
        }

        public SEStatusResp UploadToDataSource(string datasourceId, bool waitForCopy, byte[] payload)
        {
            return this.SimpleUploadToDatasource(datasourceId, null, null, null, waitForCopy, payload);
        }
    }
}
