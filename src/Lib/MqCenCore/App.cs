using System.IO;
using System.Linq;

namespace MqCenCore
{
    /// <summary>The agents' output files: rootFolder/HTTPID/ID/file. Off Windows, a root such as C:\a is the folder C:/a under the working folder.</summary>
    public class VAMClientFileMgr
    {
        readonly string _rootFolder;

        public VAMClientFileMgr(string rootFolder)
        {
            _rootFolder = rootFolder.Replace('\\', Path.DirectorySeparatorChar);
        }

        static bool IsPlainName(string name) => !string.IsNullOrWhiteSpace(name) && name != "." && name != ".." && name.IndexOfAny(Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':' }).ToArray()) < 0;

        /// <summary>The agent's file when it exists, else "".</summary>
        public string GetAgentOAFilePath(string httpID, string fileName, string id)
        {
            string folder = AgentFolder(httpID, id);
            return folder != "" && IsPlainName(fileName) && File.Exists(Path.Combine(folder, fileName)) ? Path.Combine(folder, fileName) : "";
        }

        /// <summary>The agent's folder, made when missing; "" when HTTPID or ID is empty or not a plain name.</summary>
        public string GetValidAgentOAPath(string httpID, string id)
        {
            string folder = AgentFolder(httpID, id);
            if (folder != "") Directory.CreateDirectory(folder);
            return folder;
        }

        string AgentFolder(string httpID, string id) => IsPlainName(httpID) && IsPlainName(id) ? Path.Combine(_rootFolder, httpID, id) : "";
    }

    public enum LocalizedLanguage { English }

    public static class Localization
    {
        public static string BuildCultureEditionCode(LocalizedLanguage language) => "en-US";
    }
}

namespace ServiceCensusCore.RequestEntities
{
    public class LogonPageResponse
    {
        public string GoogleClientID { get; set; }
        public string MSAzureAuthEnabled { get; set; }
    }
}
