using System.Diagnostics;
using System.IO;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using GSuiteAPI;
using MqCenCore;
using ServiceCensusCore.ModelBinders;

namespace ServiceCensusCore
{
    /// <summary>
    /// The web application: one census session and one Google client for the whole application.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        public static MqCensusSessionCore Session { get; private set; }
        public static GSuiteClient GSuite { get; private set; }

        protected void Application_Start()
        {
            string serverFolder = BRAVOVIOInstallationPaths.ServerFolder();
            Directory.CreateDirectory(serverFolder);
            Trace.Listeners.Add(new TextWriterTraceListener(Path.Combine(serverFolder, "census.log")));
            Trace.AutoFlush = true;

            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { id = UrlParameter.Optional });
            System.Web.Mvc.ModelBinders.Binders.Add(typeof(ImportRule), new ImportRuleModelBinder());
            Start(new MqCensusSessionCore());
        }

        /// <summary>
        /// Opens the application on the session and checks Google logons against the configured client ID.
        /// </summary>
        public static void Start(MqCensusSessionCore session)
        {
            Session = session;
            GSuite = new GSuiteClient(session);
            GSuite.ConfigureAuthentication();
        }
    }
}
