/*
 * Builds Dynamics CRM organization service clients from a connection string plus credentials,
 * optionally resolving a named datasource and an impersonated user. The business-unit overloads
 * treat a braced value such as {MyCrm} as a datasource name. They look it up among that unit's
 * data services, fetch its connection string, username and password with the tenant key, and then
 * pass them to the credential overloads. Those overloads merge the credentials into the connection
 * string with PrepareConnectionString, parse it and enable proxy types. When an impersonation name
 * is given, a first service looks up that user's systemuser id, and the id becomes the CallerId of
 * the second service, which is returned.
 */
using Microsoft.Crm.Sdk.Messages;
using System;
using System.Data.Common;
using System.Linq;
using Intelledox.Model;
using Intelledox.Controller;

namespace MicrosoftDynamicsConnector
{
    public static class CrmConnectionHelper
    {
        /// <summary>
        /// Credentials passed here replace any Username, Domain or Password already in the
        /// connection string. Blank credentials leave those entries as they are.
        /// </summary>
        public static Microsoft.Xrm.Client.Services.OrganizationService GetOrgService(string connectionString, string userName, string password)
        {
            var connection = Microsoft.Xrm.Client.CrmConnection.Parse(PrepareConnectionString(connectionString, userName, password));
            connection.ProxyTypesEnabled = true;
            return new Microsoft.Xrm.Client.Services.OrganizationService(connection);
        }

        /// <summary>
        /// Without an impersonation name this is the plain overload, so the user lookup below runs
        /// only when a name is given.
        /// </summary>
        public static Microsoft.Xrm.Client.Services.OrganizationService GetOrgService(string connectionString, string userName, string password, string impersonateUsername)
        {
            if (string.IsNullOrEmpty(impersonateUsername))
            {
                return GetOrgService(connectionString, userName, password);
            }

            var connection = Microsoft.Xrm.Client.CrmConnection.Parse(PrepareConnectionString(connectionString, userName, password));
            connection.ProxyTypesEnabled = true;

            bool notFound = false;
            // The lookup service runs as the connecting account and is disposed before the
            // returned service is built. The CallerId set on the shared connection object carries
            // over into that second service.
            using (var service = new Microsoft.Xrm.Client.Services.OrganizationService(connection))
            {
                var filter = new Microsoft.Xrm.Sdk.Query.FilterExpression();
                filter.AddCondition("domainname", Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, impersonateUsername);

                var query = new Microsoft.Xrm.Sdk.Query.QueryExpression("systemuser");
                query.ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet();
                query.ColumnSet.AddColumn("systemuserid");
                query.ColumnSet.AllColumns = false;
                query.Distinct = true;
                query.Criteria.AddFilter(filter);

                var userResult = service.RetrieveMultiple(query);
                // If several users share the domain name, the first returned entity is used.
                if (userResult != null && userResult.Entities.Count > 0)
                {
                    connection.CallerId = userResult.Entities[0].Id;
                }
                else
                {
                    notFound = true;
                }
            }

            // The error is raised after the using block, so the lookup service is already disposed
            // by then.
            if (notFound)
            {
                throw new System.ApplicationException("Unable to find user for impersonation: '" + impersonateUsername + "'.");
            }

            return new Microsoft.Xrm.Client.Services.OrganizationService(connection);
        }

        /// <summary>
        /// A connection string starting with '{' is treated as a datasource name: '{MyCrm}' becomes
        /// 'MyCrm' and is matched ignoring case. If nothing matches, the braced string itself goes
        /// on to the plain overload with empty credentials.
        /// </summary>
        public static Microsoft.Xrm.Client.Services.OrganizationService GetOrgService(string connectionString, Guid businessUnit)
        {
            string username = string.Empty;
            string password = string.Empty;
            if (!string.IsNullOrWhiteSpace(connectionString) && connectionString.StartsWith("{"))
            {
                //Connecting via Infiniti Datasource
                var dataService = LookupInfinitiDatasource(connectionString.TrimStart(new char[] { '{' }).TrimEnd(new char[] { '}' }), businessUnit);

                if (dataService != null)
                {
                    // A second fetch by guid with the unit's tenant key supplies the connection
                    // details that are read next.
                    var tenantKey = BusinessUnitController.GetBusinessUnit(businessUnit).TenantKey;
                    //Datasource Found. Get Connection Details.
                    dataService = DataServiceController.GetDataService(dataService.DataServiceGuid, tenantKey);
                    connectionString = dataService.ConnectionString;
                    username = dataService.Username;
                    password = dataService.Password;
                }
            }

            return GetOrgService(connectionString, username, password);
        }

        /// <summary>
        /// Resolves a braced datasource the same way as the overload above, but ends in the
        /// impersonating credential overload. An empty impersonation name goes straight to the
        /// non-impersonating path.
        /// </summary>
        public static Microsoft.Xrm.Client.Services.OrganizationService GetOrgService(string connectionString, Guid businessUnit, string impersonateUsername)
        {
            if (string.IsNullOrEmpty(impersonateUsername))
            {
                return GetOrgService(connectionString, businessUnit);
            }

            string username = string.Empty;
            string password = string.Empty;

            if (!string.IsNullOrWhiteSpace(connectionString) && connectionString.StartsWith("{"))
            {
                //Connecting via Infiniti Datasource
                var dataService = LookupInfinitiDatasource(connectionString.TrimStart(new char[] { '{' }).TrimEnd(new char[] { '}' }), businessUnit);

                if (dataService != null)
                {
                    //Datasource Found. Get Connection Details.
                    var tenantKey = BusinessUnitController.GetBusinessUnit(businessUnit).TenantKey;
                    dataService = DataServiceController.GetDataService(dataService.DataServiceGuid, tenantKey);
                    connectionString = dataService.ConnectionString;
                    username = dataService.Username;
                    password = dataService.Password;
                }
            }

            return GetOrgService(connectionString, username, password, impersonateUsername);
        }

        /// <summary>
        /// Linear search that returns the first data service whose name matches ignoring case, or
        /// null when none does.
        /// </summary>
        private static DataService LookupInfinitiDatasource(string datasourceName, Guid businessUnit)
        {
            var dataServices = DataServiceController.GetDataServices(businessUnit);

            foreach (DataService ds in dataServices)
            {
                if (String.Equals(datasourceName, ds.Name, StringComparison.OrdinalIgnoreCase))
                {

                    return ds;
                }
            }
            return null;
        }

        /// <summary>
        /// Parses the string with DbConnectionStringBuilder and writes the credentials into it. For
        /// example, 'CORP\jsmith' becomes Domain=CORP and Username=jsmith, while a name without a
        /// backslash sets only Username. A blank connection string is returned unchanged and the
        /// credentials are ignored.
        /// </summary>
        private static string PrepareConnectionString(string connectionString, string userName, string password)
        {
            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                var builder = new DbConnectionStringBuilder();
                builder.ConnectionString = connectionString;
                if (!string.IsNullOrWhiteSpace(userName))
                {
                    string domain = null;
                    if (userName.Contains('\\'))
                    {
                        domain = userName.Split('\\')[0];
                        userName = userName.Split('\\')[1];
                    }

                    if (!string.IsNullOrWhiteSpace(domain))
                    {
                        SetConnectionAttribute(ref builder, "Domain", domain);
                    }

                    SetConnectionAttribute(ref builder, "Username", userName);
                }

                // Password is written even when there is no user name, but only if it is
                // non-blank.
                SetConnectionAttribute(ref builder, "Password", password);

                //Rebuild the final connection string.
                connectionString = builder.ConnectionString;
            }
            return connectionString;
        }

        /// <summary>
        /// Replaces the key's value if present, otherwise adds it. DbConnectionStringBuilder
        /// matches keys ignoring case, so an existing 'username' entry is overwritten. A blank key
        /// or value changes nothing.
        /// </summary>
        private static void SetConnectionAttribute(ref DbConnectionStringBuilder builder, string key, string value)
        {
            if (builder != null && !string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
            {
                if (builder.ContainsKey(key))
                {
                    builder[key] = value;
                }
                else
                {
                    builder.Add(key, value);
                }
            }
        }

        /// <summary>
        /// Produces FetchXML for either all attributes or the named ones, with the entity name
        /// lower-cased. For example, ("Contact", false, "fullname", "emailaddress1") gives
        /// &lt;fetch mapping='logical'&gt;&lt;entity name='contact'&gt;&lt;attribute
        /// name='fullname' /&gt;&lt;attribute name='emailaddress1'
        /// /&gt;&lt;/entity&gt;&lt;/fetch&gt;.
        /// </summary>
        public static string BuildCrmFetchQuery(string entityName, bool allAttributes, params string[] attributes)
        {
            string attributeXML = ""; //Default to nothing
            if (allAttributes)
            {
                attributeXML = "<all-attributes />";
            }
            else
            {
                attributeXML = "<attribute name='" + String.Join("' /><attribute name='", attributes) + "' />";
            }
            return String.Format("<fetch mapping='logical'><entity name='{0}'>{1}</entity></fetch>", entityName.ToLower(), attributeXML);
        }
    }
}
