// Stand-in for Microsoft.Xrm.Client.Services: an OrganizationServiceProxy that posts every request over HTTP to the connection's Url.
using System;
using System.IdentityModel.Tokens;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Client.Services
{
    public class OrganizationService : IOrganizationService, IDisposable
    {
        public OrganizationService(CrmConnection connection) { InnerService = new HttpOrganizationServiceProxy(connection); }
        public IOrganizationService InnerService { get; }
        public Guid Create(Entity entity) => InnerService.Create(entity);
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) => InnerService.Retrieve(entityName, id, columnSet);
        public void Update(Entity entity) => InnerService.Update(entity);
        public void Delete(string entityName, Guid id) => InnerService.Delete(entityName, id);
        public OrganizationResponse Execute(OrganizationRequest request) => InnerService.Execute(request);
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => InnerService.Associate(entityName, entityId, relationship, relatedEntities);
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => InnerService.Disassociate(entityName, entityId, relationship, relatedEntities);
        public EntityCollection RetrieveMultiple(QueryBase query) => InnerService.RetrieveMultiple(query);
        public void Dispose() => ((IDisposable)InnerService).Dispose();
    }

    // Wire format: POST of the DataContract XML of the OrganizationRequest, headers X-Crm-CallerId and X-Crm-User (Domain\Username);
    // 200 answers an OrganizationResponse, 500 an OrganizationServiceFault.
    class HttpOrganizationServiceProxy : OrganizationServiceProxy
    {
        readonly CrmConnection connection;
        /// <summary>
        /// Credentials are null, and NoConfiguration takes the place of the configuration the SDK
        /// reads from the service's metadata. So no sign-in or metadata request ever happens, and
        /// only CallerId comes from the connection.
        /// </summary>
        public HttpOrganizationServiceProxy(CrmConnection connection) : base(new NoConfiguration(), (ClientCredentials)null)
        {
            GC.KeepAlive(typeof(Microsoft.Crm.Sdk.Messages.WhoAmIResponse)); // loads Microsoft.Crm.Sdk.Proxy so KnownTypesResolver sees its messages
            this.connection = connection;
            CallerId = connection.CallerId;
        }

        static DataContractSerializer Serializer(Type t) => new DataContractSerializer(t, null, int.MaxValue, false, false, null, new KnownTypesResolver());

        protected override Guid CreateCore(Entity entity) => ((CreateResponse)ExecuteCore(new CreateRequest { Target = entity })).id;
        protected override Entity RetrieveCore(string entityName, Guid id, ColumnSet columnSet)
            => ((RetrieveResponse)ExecuteCore(new RetrieveRequest { Target = new EntityReference(entityName, id), ColumnSet = columnSet })).Entity;
        protected override void UpdateCore(Entity entity) => ExecuteCore(new UpdateRequest { Target = entity });
        protected override void DeleteCore(string entityName, Guid id) => ExecuteCore(new DeleteRequest { Target = new EntityReference(entityName, id) });
        protected override void AssociateCore(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
            => ExecuteCore(new AssociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });
        protected override void DisassociateCore(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
            => ExecuteCore(new DisassociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });
        protected override EntityCollection RetrieveMultipleCore(QueryBase query) => ((RetrieveMultipleResponse)ExecuteCore(new RetrieveMultipleRequest { Query = query })).EntityCollection;

        /// <summary>
        /// The SDK proxy sends a SOAP Execute message through WCF; this instead posts the request's
        /// DataContract XML to the connection's Url. The user header carries a name with no
        /// password or token.
        /// </summary>
        protected override OrganizationResponse ExecuteCore(OrganizationRequest request)
        {
            var http = (HttpWebRequest)WebRequest.Create(connection.Url);
            http.Method = "POST";
            http.ContentType = "text/xml; charset=utf-8";
            http.Headers["X-Crm-CallerId"] = CallerId.ToString();
            http.Headers["X-Crm-User"] = string.IsNullOrEmpty(connection.Domain) ? connection.Username : connection.Domain + "\\" + connection.Username;
            using (var s = http.GetRequestStream()) Serializer(typeof(OrganizationRequest)).WriteObject(s, request);
            try
            {
                using (var r = http.GetResponse()) return (OrganizationResponse)Serializer(typeof(OrganizationResponse)).ReadObject(r.GetResponseStream());
            }
            catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.InternalServerError)
            {
                // As with the SDK, a service fault surfaces as
                // FaultException<OrganizationServiceFault>, but only its message travels. Any
                // failure other than a 500 answer leaves as the raw WebException.
                var fault = (OrganizationServiceFault)Serializer(typeof(OrganizationServiceFault)).ReadObject(e.Response.GetResponseStream());
                throw new FaultException<OrganizationServiceFault>(fault, new FaultReason(fault.Message));
            }
        }
    }

    // Lets the OrganizationServiceProxy constructor finish without any network access.
    class NoConfiguration : IServiceConfiguration<IOrganizationService>, IEndpointSwitch
    {
        public ServiceEndpointDictionary ServiceEndpoints { get; } = new ServiceEndpointDictionary();
        /// <summary>
        /// Authentication None and the null issuer, policy and channel factory members stand in for
        /// the WCF and token-service setup the SDK builds. No member here does any work.
        /// </summary>
        public AuthenticationProviderType AuthenticationType => AuthenticationProviderType.None;
        public CrossRealmIssuerEndpointCollection CrossRealmIssuerEndpoints => null;
        public IssuerEndpoint CurrentIssuer { get; set; }
        public ServiceEndpoint CurrentServiceEndpoint { get; set; } = new ServiceEndpoint(new ContractDescription("IOrganizationService"));
        public IssuerEndpointDictionary IssuerEndpoints => null;
        public PolicyConfiguration PolicyConfiguration => null;
        public SecurityTokenResponse Authenticate(ClientCredentials clientCredentials) => null;
        public SecurityTokenResponse Authenticate(ClientCredentials clientCredentials, SecurityTokenResponse deviceSecurityToken) => null;
        public SecurityTokenResponse Authenticate(SecurityToken securityToken) => null;
        public SecurityTokenResponse AuthenticateCrossRealm(ClientCredentials clientCredentials, string appliesTo, Uri crossRealmSts) => null;
        public SecurityTokenResponse AuthenticateCrossRealm(SecurityToken securityToken, string appliesTo, Uri crossRealmSts) => null;
        public SecurityTokenResponse AuthenticateDevice(ClientCredentials clientCredentials) => null;
        public ChannelFactory<IOrganizationService> CreateChannelFactory() => null;
        public ChannelFactory<IOrganizationService> CreateChannelFactory(ClientAuthenticationType clientAuthenticationType) => null;
        public ChannelFactory<IOrganizationService> CreateChannelFactory(ClientCredentials clientCredentials) => null;
        public ChannelFactory<IOrganizationService> CreateChannelFactory(TokenServiceCredentialType endpointType) => null;
        public IdentityProvider GetIdentityProvider(string userPrincipalName) => null;
        public bool CanSwitch(Uri currentUri) => false;
        public bool HandleEndpointSwitch() => false;
        public void SwitchEndpoint() { }
        public Uri AlternateEndpoint => null;
        public bool EndpointAutoSwitchEnabled { get; set; }
        public bool IsPrimaryEndpoint => true;
        public Uri PrimaryEndpoint => null;
        public event EventHandler<EndpointSwitchEventArgs> EndpointSwitched { add { } remove { } }
        public event EventHandler<EndpointSwitchEventArgs> EndpointSwitchRequired { add { } remove { } }
    }
}
