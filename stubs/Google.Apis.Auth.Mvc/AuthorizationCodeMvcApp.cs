// Stand-in for Google's Google.Apis.Auth.Mvc package, which no registry here serves: the flow
// metadata and the MVC authorization app that this program calls, on the served AuthorizationCodeWebApp.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Web;

namespace Google.Apis.Auth.OAuth2.Mvc
{
    /// <summary>
    /// The flow of an MVC application, the user whose token it keeps and the path of its OAuth callback.
    /// </summary>
    public abstract class FlowMetadata
    {
        public abstract IAuthorizationCodeFlow Flow { get; }

        public virtual string AuthCallback
        {
            get { return "/AuthCallback/IndexAsync"; }
        }

        public abstract string GetUserId(Controller controller);
    }

    /// <summary>
    /// Authorizes the controller's request: the redirect URI is the request's authority plus the
    /// callback path, and the state is the request's URL.
    /// </summary>
    public class AuthorizationCodeMvcApp : AuthorizationCodeWebApp
    {
        private readonly Controller _controller;
        private readonly FlowMetadata _flowData;

        public AuthorizationCodeMvcApp(Controller controller, FlowMetadata flowData)
            : base(flowData.Flow, new Uri(controller.Request.Url, flowData.AuthCallback).ToString(), controller.Request.Url.ToString())
        {
            _controller = controller;
            _flowData = flowData;
        }

        public Task<AuthResult> AuthorizeAsync(CancellationToken taskCancellationToken)
        {
            return AuthorizeAsync(_flowData.GetUserId(_controller), taskCancellationToken);
        }
    }
}
