// Stand-in for Google's Admin SDK Directory client library, which no registry here serves: the
// resources, requests and data classes that this program calls, on the Admin SDK REST paths, built
// on the served Google.Apis package so that the credential handed in signs each call.
using System.Collections.Generic;
using System.Configuration;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService : BaseClientService
    {
        private const string GoogleBaseUri = "https://admin.googleapis.com/";
        private readonly string _baseUri;

        /// <summary>
        /// The base URI is the initializer's, else the appSetting GoogleApiBaseUri, else Google's.
        /// </summary>
        public DirectoryService(Initializer initializer) : base(initializer)
        {
            // The generated Admin SDK client takes its base URI only from the initializer or its
            // built-in default; reading the GoogleApiBaseUri appSetting happens only in this stub.
            string configured = ConfigurationManager.AppSettings["GoogleApiBaseUri"];
            _baseUri = initializer.BaseUri ?? (string.IsNullOrEmpty(configured) ? GoogleBaseUri : configured);
            Chromeosdevices = new ChromeosdevicesResource(this);
            Orgunits = new OrgunitsResource(this);
            Users = new UsersResource(this);
            Customers = new CustomersResource(this);
            Domains = new DomainsResource(this);
            Customer = new CustomerResource(this);
        }

        public override string Name => "admin";
        public override string BaseUri => _baseUri;
        public override string BasePath => "";
        public override string BatchUri => _baseUri + "batch";
        public override string BatchPath => "batch";
        public override IList<string> Features => new string[0];

        public ChromeosdevicesResource Chromeosdevices { get; }
        public OrgunitsResource Orgunits { get; }
        public UsersResource Users { get; }
        public CustomersResource Customers { get; }
        public DomainsResource Domains { get; }
        public CustomerResource Customer { get; }
    }

    /// <summary>
    /// A call on an Admin SDK REST path; its [RequestParameter] properties fill the path and query.
    /// </summary>
    public abstract class DirectoryBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        private readonly string _httpMethod;
        private readonly string _restPath;
        private readonly object _body;

        protected DirectoryBaseServiceRequest(IClientService service, string httpMethod, string restPath, object body) : base(service)
        {
            _httpMethod = httpMethod;
            _restPath = "admin/directory/v1/" + restPath;
            _body = body;
            InitParameters();
        }

        /// <summary>
        /// The generated client returns the method's short name here, such as list, but this stub
        /// returns the whole REST path.
        /// </summary>
        public override string MethodName => _restPath;
        public override string RestPath => _restPath;
        public override string HttpMethod => _httpMethod;

        protected override object GetBody() => _body;

        protected override void InitParameters()
        {
            base.InitParameters();

            foreach (var property in GetType().GetProperties())
            {
                RequestParameterAttribute parameter = property.GetCustomAttribute<RequestParameterAttribute>();

                if (parameter != null)
                {
                    bool inPath = parameter.Type == RequestParameterType.Path;
                    // Only path parameters are marked required here. The generated client also
                    // marks required query parameters as required, such as orgUnitPath of
                    // moveDevicesToOu.
                    RequestParameters[parameter.Name] = new Parameter { Name = parameter.Name, IsRequired = inPath, ParameterType = inPath ? "path" : "query" };
                }
            }
        }
    }

    /// <summary>
    /// A call on a path under one customer.
    /// </summary>
    public abstract class CustomerRequest<TResponse> : DirectoryBaseServiceRequest<TResponse>
    {
        protected CustomerRequest(IClientService service, string httpMethod, string restPath, object body, string customerId)
            : base(service, httpMethod, restPath, body)
        {
            CustomerId = customerId;
        }

        [RequestParameter("customerId", RequestParameterType.Path)]
        public string CustomerId { get; private set; }
    }

    /// <summary>
    /// A call on one Chrome OS device of a customer.
    /// </summary>
    public abstract class DeviceRequest<TResponse> : CustomerRequest<TResponse>
    {
        protected DeviceRequest(IClientService service, string httpMethod, string method, object body, string customerId, string deviceId)
            : base(service, httpMethod, "customer/{customerId}/devices/chromeos/{deviceId}" + method, body, customerId)
        {
            DeviceId = deviceId;
        }

        [RequestParameter("deviceId", RequestParameterType.Path)]
        public string DeviceId { get; private set; }
    }

    public class ChromeosdevicesResource
    {
        private readonly IClientService _service;

        public ChromeosdevicesResource(IClientService service)
        {
            _service = service;
        }

        public ListRequest List(string customerId) => new ListRequest(_service, customerId);

        public UpdateRequest Update(ChromeOsDevice body, string customerId, string deviceId) => new UpdateRequest(_service, body, customerId, deviceId);

        public ActionRequest Action(ChromeOsDeviceAction body, string customerId, string resourceId) => new ActionRequest(_service, body, customerId, resourceId);

        public MoveDevicesToOuRequest MoveDevicesToOu(ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath) => new MoveDevicesToOuRequest(_service, body, customerId, orgUnitPath);

        public class ListRequest : CustomerRequest<ChromeOsDevices>
        {
            public ListRequest(IClientService service, string customerId) : base(service, "GET", "customer/{customerId}/devices/chromeos", null, customerId)
            {
            }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public int? MaxResults { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public string PageToken { get; set; }
        }

        public class UpdateRequest : DeviceRequest<ChromeOsDevice>
        {
            public UpdateRequest(IClientService service, ChromeOsDevice body, string customerId, string deviceId) : base(service, "PUT", "", body, customerId, deviceId)
            {
            }
        }

        public class ActionRequest : DeviceRequest<string>
        {
            /// <summary>
            /// The generated ActionRequest has a resourceId path parameter and a ResourceId
            /// property; this stub puts the id into deviceId and DeviceId instead.
            /// </summary>
            public ActionRequest(IClientService service, ChromeOsDeviceAction body, string customerId, string resourceId) : base(service, "POST", "/action", body, customerId, resourceId)
            {
            }
        }

        public class MoveDevicesToOuRequest : CustomerRequest<string>
        {
            public MoveDevicesToOuRequest(IClientService service, ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath) : base(service, "POST", "customer/{customerId}/devices/chromeos/moveDevicesToOu", body, customerId)
            {
                OrgUnitPath = orgUnitPath;
            }

            [RequestParameter("orgUnitPath", RequestParameterType.Query)]
            public string OrgUnitPath { get; private set; }
        }
    }

    public class OrgunitsResource
    {
        private readonly IClientService _service;

        public OrgunitsResource(IClientService service)
        {
            _service = service;
        }

        public ListRequest List(string customerId) => new ListRequest(_service, customerId);

        public class ListRequest : CustomerRequest<OrgUnits>
        {
            public enum TypeEnum
            {
                [StringValue("all")]
                All,
                [StringValue("children")]
                Children
            }

            public ListRequest(IClientService service, string customerId) : base(service, "GET", "customer/{customerId}/orgunits", null, customerId)
            {
            }

            [RequestParameter("type", RequestParameterType.Query)]
            public TypeEnum? Type { get; set; }
        }
    }

    public class UsersResource
    {
        private readonly IClientService _service;

        public UsersResource(IClientService service)
        {
            _service = service;
        }

        public ListRequest List() => new ListRequest(_service);

        public class ListRequest : DirectoryBaseServiceRequest<Users>
        {
            public enum OrderByEnum
            {
                [StringValue("email")]
                Email,
                [StringValue("givenName")]
                GivenName,
                [StringValue("familyName")]
                FamilyName
            }

            public enum ProjectionEnum
            {
                [StringValue("basic")]
                Basic,
                [StringValue("full")]
                Full
            }

            public ListRequest(IClientService service) : base(service, "GET", "users", null)
            {
            }

            /// <summary>
            /// The generated users.list request also takes domain, query, showDeleted and
            /// sortOrder, among others; this stub offers only these five parameters.
            /// </summary>
            [RequestParameter("customer", RequestParameterType.Query)]
            public string Customer { get; set; }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public int? MaxResults { get; set; }

            [RequestParameter("orderBy", RequestParameterType.Query)]
            public OrderByEnum? OrderBy { get; set; }

            [RequestParameter("projection", RequestParameterType.Query)]
            public ProjectionEnum? Projection { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public string PageToken { get; set; }
        }
    }

    public class CustomersResource
    {
        private readonly IClientService _service;

        public CustomersResource(IClientService service)
        {
            _service = service;
        }

        public GetRequest Get(string customerKey) => new GetRequest(_service, customerKey);

        public class GetRequest : CustomerRequest<Customer>
        {
            /// <summary>
            /// The generated GetRequest uses a customerKey path parameter and a CustomerKey
            /// property; this stub passes the key as customerId.
            /// </summary>
            public GetRequest(IClientService service, string customerKey) : base(service, "GET", "customers/{customerId}", null, customerKey)
            {
            }
        }
    }

    public class DomainsResource
    {
        private readonly IClientService _service;

        public DomainsResource(IClientService service)
        {
            _service = service;
        }

        public ListRequest List(string customer) => new ListRequest(_service, customer);

        public class ListRequest : CustomerRequest<Domains2>
        {
            public ListRequest(IClientService service, string customer) : base(service, "GET", "customer/{customerId}/domains", null, customer)
            {
            }
        }
    }

    public class CustomerResource
    {
        public CustomerResource(IClientService service)
        {
            Devices = new DevicesResource(service);
        }

        public DevicesResource Devices { get; }

        public class DevicesResource
        {
            public DevicesResource(IClientService service)
            {
                Chromeos = new ChromeosResource(service);
            }

            public ChromeosResource Chromeos { get; }

            public class ChromeosResource
            {
                private readonly IClientService _service;

                public ChromeosResource(IClientService service)
                {
                    _service = service;
                }

                public IssueCommandRequest IssueCommand(DirectoryChromeosdevicesIssueCommandRequest body, string customerId, string deviceId) => new IssueCommandRequest(_service, body, customerId, deviceId);

                public class IssueCommandRequest : DeviceRequest<DirectoryChromeosdevicesIssueCommandResponse>
                {
                    public IssueCommandRequest(IClientService service, DirectoryChromeosdevicesIssueCommandRequest body, string customerId, string deviceId)
                        : base(service, "POST", ":issueCommand", body, customerId, deviceId)
                    {
                    }
                }
            }
        }
    }
}
