/*
 * Adds a census session field to the two Google helper classes, defines StandardResponse, the
 * answer the controllers send as JSON, and binds ImportRule action parameters.
 */
using System.Web.Mvc;
using MqCenCore;

namespace ServiceCensusCore
{
    public partial class GoogleSessionDispatcher
    {
        private MqCensusSessionCore _session;
    }

    public partial class GoogleDeviceActionExecuter
    {
        private MqCensusSessionCore _session;
    }
}

namespace ServiceCensusCore.RequestResponseEntities
{
    public class StandardResponse
    {
        public bool Result { get; set; }
        public string Redirect { get; set; }
        public string Message { get; set; }
    }
}

namespace ServiceCensusCore.ModelBinders
{
    /// <summary>
    /// Gives an action its ImportRule from the request's integrationID.
    /// </summary>
    public class ImportRuleModelBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            ValueProviderResult integrationID = bindingContext.ValueProvider.GetValue("integrationID");
            // The value is asked for by the name integrationID, so the route's {id} segment does
            // not feed it; it must come from the query string or the form.
            return ImportRuleCollection.Get(MqCenUtils.IfNullL(integrationID?.AttemptedValue), MvcApplication.Session);
        }
    }
}
