/*
 * Keeps one shared AppFlowMetadata per integration record ID in a static list. GetFlowData returns
 * the cached entry, or creates and caches one if none exists. ClearFlowData drops the entry so
 * that the next GetFlowData call builds a fresh one. Both methods hold the same lock while they
 * read or change the list.
 */
using Google.Apis.Sample.MVC4;
using MqUtilsNET;
using System.Collections.Generic;
using System.Linq;

namespace ServiceCensusCore
{
    public static class AuthResources
    {
        public static List<AppFlowMetadata> GoogleAppFlowMetadataList { get; set; }
        private static readonly object _listLock = new object();

        /// <summary>
        /// If an entry already exists for integrationRecID, gClientID and secretKey are ignored.
        /// They only take effect when the entry is first created, or after ClearFlowData has
        /// removed it.
        /// </summary>
        public static AppFlowMetadata GetFlowData(int integrationRecID, string gClientID = "", string secretKey = "")
        {
            AppFlowMetadata flowMetadata = null;

            lock (_listLock)
            {
                // The list is created on first use. This lets the lookup below run even if nothing
                // was assigned to the property beforehand.
                if (GoogleAppFlowMetadataList == null)
                {
                    GoogleAppFlowMetadataList = new List<AppFlowMetadata>();
                }

                flowMetadata = GoogleAppFlowMetadataList.FirstOrDefault(x => x.VZIntegrationRecID == integrationRecID);

                if (flowMetadata == null)
                {
                    flowMetadata = new AppFlowMetadata(gClientID, secretKey, integrationRecID);
                    GoogleAppFlowMetadataList.Add(flowMetadata);
                }
            }

            return flowMetadata;
        }

        public static void ClearFlowData(int integrationRecID)
        {
            lock (_listLock)
            {
                if (GoogleAppFlowMetadataList != null)
                {
                    AppFlowMetadata flowMetadata = GoogleAppFlowMetadataList.FirstOrDefault(x => x.VZIntegrationRecID == integrationRecID);

                    if (flowMetadata != null)
                    {
                        GoogleAppFlowMetadataList.Remove(flowMetadata);
                        flowMetadata = null;
                    }
                }
            }
        }
    }
}
