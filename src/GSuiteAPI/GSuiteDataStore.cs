using System.IO;
using Google.Apis.Util.Store;
using MqCenCore;

namespace GSuiteAPI
{
    public partial class GSuiteClient
    {
        private MqCensusSessionCore _session;
    }

    /// <summary>
    /// The token store of one integration, in a folder of its own under the server folder.
    /// </summary>
    public class GSuiteDataStore : FileDataStore
    {
        public GSuiteDataStore(int integrationID)
            : base(Path.Combine(BRAVOVIOInstallationPaths.ServerFolder(), "GSuiteTokens", integrationID.ToString()), true)
        {
        }

        public void ClearToken()
        {
            ClearAsync().Wait();
        }
    }
}
