/*
 * Serves records and option set choices from a CRM organization service to the host datasource
 * framework as read-only DataTables. A query names an entity or option set and may end with a
 * bracketed field list; an entity name may also carry a ':' suffix, which is stripped before
 * lookup. GetData parses the query and finds any impersonation user in the filter tree. It then
 * opens a service through CrmConnectionHelper, builds the empty schema table with GetCrmSchema and
 * fills it, turning entity filters into SDK FilterExpressions. Entity lists and attribute metadata
 * are kept in the process memory cache, keyed by connection string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.Caching;

using Intelledox.Datasource;
using Intelledox.Model;
using Microsoft.Xrm.Client;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace MicrosoftDynamicsConnector
{
    /// <summary>
    /// Each service connection comes from CrmConnectionHelper.GetOrgService inside a using block
    /// and is disposed before its method returns. No service object is held between calls, so the
    /// only state shared across calls is the memory cache.
    /// </summary>
    public class xRMDataProvider : DatasourceProvider
    {
        /// <summary>
        /// These two ids are the object types that ObjectTypes offers. Each public method compares
        /// objectType against them to choose between the option set branch and the entity branch.
        /// </summary>
        private readonly Guid _optionSetType = new Guid("ae85d70b-a5d0-42cb-aa0d-cfbefb259046");
        private readonly Guid _entityType = new Guid("355fbbc6-bfd8-48cd-8ec6-c18d623cda61");
        /// <summary>
        /// Settings type id under which Initialize registers the connector's setting elements
        /// declared below.
        /// </summary>
        private readonly Guid m_SettingsType = new Guid("f92542ad-fbc6-4c47-92b1-de5c8b286eaa");
        private readonly Guid m_SettingsElementConnectionString = new Guid("c3d598e5-f31c-4932-a8e1-963df12f9143");
        private readonly Guid m_SettingsElementDebugMode = new Guid("effe86ee-1f98-406c-bf13-32ed1efc2764");
        private readonly Guid m_SettingsUpdateDuplicateOnCreate = new Guid("F74187D3-477E-47DB-91F5-2F4BF8CAE977");
        private readonly Guid m_SettingsSuppressDuplicateDetection = new Guid("FD0E601B-716F-404F-BF08-308C9A0E7AC0");
        private readonly Guid m_SettingsForceImpersonate = new Guid("4312923e-40b8-4f96-b93f-585f2311f5af");
        private readonly Guid m_SettingsUseCachedData = new Guid("450480c8-27d6-44da-a883-0ad72a88e3b5");
        /// <summary>
        /// Pseudo field name. GetAvailableKeyFields adds it as a column so a filter can be placed
        /// on it, GetImpersonationUser reads that filter's value as the user to act as, and
        /// GetCriteriaFilter leaves it out of the query sent to CRM.
        /// </summary>
        private readonly string _impersonateUserField = "(ImpersonateUser)";
        /// <summary>
        /// Absolute lifetime, in minutes, of the attribute metadata that GetFields caches.
        /// </summary>
        private int _schemaCacheMins = 60;

        /// <summary>
        /// Process-wide cache that any other code using MemoryCache.Default shares, which is why
        /// every key here carries a prefix plus the connection string.
        /// </summary>
        private ObjectCache _cache = MemoryCache.Default;

        /// <summary>
        /// Both capabilities report false and Update throws, so this provider only reads.
        /// </summary>
        public override bool CanInsert
        {
            get
            {
                return false;
            }
        }

        public override bool CanUpdate
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Registers the connector's settings type and five setting elements with the host. The
        /// last argument of each element is its default, given as text; the connection string
        /// element has no default.
        /// </summary>
        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {
            base.Initialize(name, config);
            RegisterConnectorSettingsType(m_SettingsType, "Microsoft Dynamics Connector");
            RegisterConnectorSettingsElementType(m_SettingsElementConnectionString, m_SettingsType, "Dynamics Connection String", false, 0, null);
            RegisterConnectorSettingsElementType(m_SettingsSuppressDuplicateDetection, m_SettingsType, "Suppress duplicate detection [True|False]", false, 3, "False");
            RegisterConnectorSettingsElementType(m_SettingsUpdateDuplicateOnCreate, m_SettingsType, "Update duplicate on create [True|False]", false, 4, "False");
            RegisterConnectorSettingsElementType(m_SettingsElementDebugMode, m_SettingsType, "Debug Mode [true|false]", false, 5, "False");
            RegisterConnectorSettingsElementType(m_SettingsForceImpersonate, m_SettingsType, "Force Impersonate [true|false]", false, 1, "False");
        }

        /// <summary>
        /// Returns an empty table whose columns name the fields a caller can filter on. Option sets
        /// offer no fields. An entity query with a bracketed list yields those names as untyped
        /// columns without contacting CRM, and any other entity query reads attribute metadata
        /// through GetCrmFields. The impersonation pseudo column is then appended.
        /// </summary>
        public override System.Data.DataTable GetAvailableKeyFields(string connectionString, string query, Guid objectType, Intelledox.Model.DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            DataTable dt = null;
            if (objectType == _optionSetType)
            {
                dt = new DataTable();
            }
            else if (objectType == _entityType)
            {
                // Example: 'contact [contactid, fullname]' gives the text 'contactid, fullname'.
                // With a comma and no pipe the separator becomes ',', giving the columns
                // 'contactid' and 'fullname'. A pipe anywhere keeps '|' as the separator, so any
                // commas then stay inside the names.
                if (query.Contains('[') && query.Contains(']'))
                {
                    dt = new DataTable();
                    // Substring starts at the first '[' and every bracket is removed, so text
                    // after ']' joins the last field name: 'a [x|y] z' gives the fields 'x' and 'y
                    // z'.
                    string userFields = query.Substring(query.IndexOf('[')).Replace("]", "").Replace("[", "").Trim();
                    char fieldSplitChar = '|';
                    if (userFields.Contains(",") && !userFields.Contains("|"))
                    {
                        fieldSplitChar = ',';
                    }
                    foreach (string field in userFields.Split(new char[] { fieldSplitChar }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        dt.Columns.Add(field.Trim());
                    }
                }
                else
                {
                    using (var serviceProxy = CrmConnectionHelper.GetOrgService(connectionString, username, password))
                    {
                        dt = GetCrmFields(serviceProxy, connectionString, query);
                    }
                }
            }
            dt.Columns.Add(_impersonateUserField);
            return dt;
        }

        /// <summary>
        /// Searches the filter tree depth-first for the first field clause named (ImpersonateUser),
        /// compared ignoring case, and returns its value. Sub-filters of a group are searched in
        /// order and the first non-empty result wins. A match with an empty value lets the search
        /// continue in the parent group. No match, or a null criteria, gives an empty string.
        /// </summary>
        private string GetImpersonationUser(DataFilter criteria)
        {
            if (criteria != null)
            {
                if (criteria.DataFilterType == ClauseType.Field)
                {
                    if (criteria.FieldName.Equals(_impersonateUserField, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return criteria.FieldValue;
                    }
                }
                else if (criteria.SubFilters != null && criteria.SubFilters.Count > 0)
                {
                    foreach (var subfilter in criteria.SubFilters)
                    {
                        var result = GetImpersonationUser(subfilter);
                        if (!string.IsNullOrEmpty(result))
                        {
                            return result;
                        }
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Parses the query and opens a service that acts as the impersonation user when the filter
        /// names one. It then builds the empty schema table and fills it with option set choices or
        /// entity records. Any exception raised while filling is logged with diagnostics, and the
        /// table is returned with the rows added so far, so that stage never throws to the caller.
        /// </summary>
        public override DataTable GetData(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            // Start time for the duration reported in the error diagnostics.
            DateTime st = DateTime.UtcNow;
            List<string> userFields = new List<string>();
            // The field list is cut off the query, so 'account [accountid|name]' leaves 'account'
            // as the name and 'accountid' and 'name' as the columns to request.
            if (query.Contains('[') && query.Contains(']'))
            {
                string fields = query.Substring(query.IndexOf('[')).Replace("]", "").Replace("[", "").Trim();
                char fieldSplitChar = '|';
                if (fields.Contains(",") && !fields.Contains("|"))
                {
                    fieldSplitChar = ',';
                }
                foreach (string field in fields.Split(new char[] { fieldSplitChar }, StringSplitOptions.RemoveEmptyEntries))
                {
                    userFields.Add(field.Trim());
                }
                query = query.Substring(0, query.IndexOf('[')).Trim();
            }

            // origQuery keeps any ':' suffix for the schema lookup, which strips it again itself.
            // query loses the suffix here, so only the entity name before ':' is sent to CRM.
            string origQuery = query;
            //Users can specify a relationship afer the xRM Object name with :
            //eg Account:Contacts
            //Only the Contacts result are returned to the select
            if (query.Contains(':'))
            {
                query = query.Split(':')[0];
            }

            // Read before the service is opened, because the user has to be passed to
            // GetOrgService. An empty string is passed when the filter names no user.
            string impersonationUser = GetImpersonationUser(criteria);

            using (var serviceProxy = CrmConnectionHelper.GetOrgService(connectionString, username, password, impersonationUser))
            {
                // The schema fixes the row columns: option sets get Key, Value and Description,
                // and entities get one typed column per attribute. Every SetField below writes
                // into one of these columns.
                DataTable data = GetCrmSchema(serviceProxy, connectionString, origQuery, objectType);

                try
                {
                    if (objectType == _optionSetType) // Option Set
                    {
                        // A dotted name such as 'account.industrycode' is an option set attribute
                        // on an entity. The part before the dot is the entity and the part after
                        // is the attribute, read with unpublished changes included. Anything after
                        // a second dot is ignored.
                        if(query.Contains('.'))
                        {
                            RetrieveAttributeRequest attributeRequest = new RetrieveAttributeRequest();
                            attributeRequest.EntityLogicalName = query.Trim().Split('.')[0];
                            attributeRequest.MetadataId = Guid.Empty;
                            attributeRequest.LogicalName = query.Trim().Split('.')[1];
                            attributeRequest.RetrieveAsIfPublished = true;

                            OrganizationResponse attributeResponse = serviceProxy.Execute(attributeRequest);
                            if (attributeResponse != null && attributeResponse.Results != null)
                            {
                                // Each response result is cast to EnumAttributeMetadata, which
                                // holds the attribute's option set. Key takes the first localized
                                // label, Value takes the option's integer, and Description is
                                // filled only when a description label exists.
                                foreach (var res in attributeResponse.Results)
                                {
                                    var option = (EnumAttributeMetadata)res.Value;
                                    foreach (var meta in option.OptionSet.Options)
                                    {
                                        DataRow optionRow = data.NewRow();
                                        // BeginLoadData and EndLoadData bracket each single row,
                                        // which suspends notifications, index upkeep and
                                        // constraints while that row is added.
                                        data.BeginLoadData();
                                        optionRow["Key"] = meta.Label.LocalizedLabels[0].Label.Trim();
                                        optionRow["Value"] = meta.Value.Value;
                                        if (meta.Description != null && meta.Description.LocalizedLabels != null && meta.Description.LocalizedLabels.Count > 0)
                                        {
                                            optionRow["Description"] = meta.Description.LocalizedLabels[0].Label.Trim();
                                        }
                                        data.Rows.Add(optionRow);
                                        data.EndLoadData();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A name with no dot is taken as a global option set and retrieved by
                            // that name.
                            var optionsetRequest = new RetrieveOptionSetRequest
                            {
                                Name = query.Trim()
                            };

                            var optionsetResponse = (RetrieveOptionSetResponse)serviceProxy.Execute(optionsetRequest);
                            var optionset = (OptionSetMetadata)optionsetResponse.OptionSetMetadata;

                            foreach (var meta in optionset.Options)
                            {
                                DataRow optionRow = data.NewRow();
                                data.BeginLoadData();
                                optionRow["Key"] = meta.Label.LocalizedLabels[0].Label.Trim();
                                optionRow["Value"] = meta.Value.Value;
                                if (meta.Description != null && meta.Description.LocalizedLabels != null && meta.Description.LocalizedLabels.Count > 0)
                                {
                                    optionRow["Description"] = meta.Description.LocalizedLabels[0].Label.Trim();
                                }
                                data.Rows.Add(optionRow);
                                data.EndLoadData();
                            }
                        }
                    }
                    else if (objectType == _entityType) // Entity
                    {
                        EntityCollection results;
                        // An empty filter, for example when the only clause was the impersonation
                        // field, sends the query down the fetch path instead.
                        var userFilter = GetCriteriaFilter(criteria);
                        if (userFilter.Conditions.Count > 0 || userFilter.Filters.Count > 0)
                        {
                            // Replaces a '{currentuserid}' value, compared ignoring case, with the
                            // calling user's id. That is the impersonated caller id when one is
                            // set on the inner proxy, and otherwise the id returned by WhoAmI.
                            // Only conditions directly on the top-level filter are scanned, so the
                            // placeholder inside a nested group stays as text.
                            foreach (var cond in userFilter.Conditions)
                            {
                                if (cond.Values.Count == 1 && cond.Values[0] is string && cond.Values[0].ToString().Equals("{currentuserid}", StringComparison.OrdinalIgnoreCase))
                                {
                                    var organizationServiceProxy = (Microsoft.Xrm.Sdk.Client.OrganizationServiceProxy)serviceProxy.InnerService;
                                    if (organizationServiceProxy.CallerId != Guid.Empty)
                                    {
                                        cond.Values[0] = organizationServiceProxy.CallerId.ToString();
                                    }
                                    else
                                    {
                                        WhoAmIResponse whoAmIResponse = (WhoAmIResponse)serviceProxy.Execute(new WhoAmIRequest());
                                        if (whoAmIResponse != null)
                                        {
                                            cond.Values[0] = whoAmIResponse.UserId.ToString();
                                        }
                                    }
                                }
                            }

                            // The entity logical name is lowered. With no field list every column
                            // is requested, otherwise only the listed ones. Distinct asks CRM to
                            // drop duplicate rows, and the user filter is nested under the query's
                            // root criteria.
                            var dquery = new QueryExpression(query.ToLower());
                            if (userFields.Count == 0)
                            {
                                dquery.ColumnSet = new ColumnSet(true);
                            }
                            else
                            {
                                dquery.ColumnSet = new ColumnSet();
                                dquery.ColumnSet.AddColumns(userFields.ToArray());
                            }
                            dquery.Distinct = true;
                            dquery.Criteria.AddFilter(userFilter);
                            results = serviceProxy.RetrieveMultiple(dquery);
                        }
                        else
                        {
                            // With no filter the query goes through a FetchXML string built by
                            // CrmConnectionHelper. The flag is true only when no field list was
                            // given; otherwise the list is passed.
                            if (userFields.Count == 0)
                            {
                                results = serviceProxy.RetrieveMultiple(new FetchExpression(CrmConnectionHelper.BuildCrmFetchQuery(query, true)));
                            }
                            else
                            {
                                results = serviceProxy.RetrieveMultiple(new FetchExpression(CrmConnectionHelper.BuildCrmFetchQuery(query, false, userFields.ToArray())));
                            }
                        }

                        // Each returned entity becomes one row. Attributes absent from a record
                        // leave their cells DBNull, and each SDK value type is flattened into
                        // something the schema column can hold.
                        foreach (Entity result in results.Entities)
                        {
                            DataRow item = data.NewRow();
                            data.BeginLoadData();
                            // The key list also shows whether the record already carries a
                            // '<key>name' attribute, so a name returned by CRM is not overwritten
                            // by one derived here.
                            List<string> keys = result.Attributes.Keys.ToList<string>();
                            foreach (string key in keys)
                            {
                                object objValue;
                                result.Attributes.TryGetValue(key, out objValue);
                                // An option set value stores its integer. When the schema has a
                                // column such as 'statuscodename' that the record lacks, that
                                // column gets the formatted label.
                                if (objValue is OptionSetValue)
                                {
                                    OptionSetValue optionSetValue = (OptionSetValue)objValue;
                                    item.SetField(key, optionSetValue.Value);
                                    string nameField = key + "name";
                                    if (data.Columns.Contains(nameField) && !keys.Contains(nameField))
                                    {
                                        item.SetField(nameField, result.GetFormattedAttributeValue(key));
                                    }
                                }
                                else if (objValue is Money)
                                {
                                    // Money is stored as its decimal amount.
                                    Money moneyValue = (Money)objValue;
                                    item.SetField<decimal>(key, moneyValue.Value);
                                }
                                else if (objValue is EntityReference)
                                {
                                    // A lookup stores the referenced record's id. Its display name
                                    // goes to the '<key>name' column under the same rule as option
                                    // sets.
                                    EntityReference entValue = (EntityReference)objValue;
                                    item.SetField<Guid>(key, entValue.Id);
                                    string nameField = key + "name";
                                    if (data.Columns.Contains(nameField) && !keys.Contains(nameField))
                                    {
                                        item.SetField(nameField, entValue.Name);
                                    }
                                }
                                else if (objValue is DateTime)
                                {
                                    item.SetField(key, objValue);
                                }
                                else if (objValue is int)
                                {
                                    int convInt;
                                    // The int is written unchanged once its text parses back as a
                                    // number.
                                    if(int.TryParse(objValue.ToString(), System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out convInt))
                                    {
                                        item.SetField(key, objValue);
                                    }
                                }
                                else if (objValue is Boolean)
                                {
                                    // Booleans are written as their text, 'True' or 'False'.
                                    item.SetField(key, objValue.ToString());
                                }
                                else if(result.GetFormattedAttributeValue(key) != null)
                                {
                                    // Any other type uses CRM's formatted value when the record
                                    // has one, and the raw value only when it has none.
                                    item.SetField(key, result.GetFormattedAttributeValue(key));
                                }
                                else
                                {
                                    item.SetField(key, objValue);
                                }
                            }
                            data.Rows.Add(item);
                            data.EndLoadData();
                        }

                    }
                }
                catch (Exception ex)
                {
                    // The error is logged at level 3, followed by a diagnostics table at level 1
                    // holding the entity name, object type and elapsed time. For example, a
                    // failure 250 ms after the start reports '250ms'. Nothing is rethrown.
                    DatasourceProvider.LogEvent("Error in xRMDataProvider: " + ex.ToString(), 3);
                    Dictionary<string, string> diagItems = new Dictionary<string, string>();
                    diagItems.Add("Entity", query);
                    diagItems.Add("ObjectType", objectType.ToString());
                    diagItems.Add("Duration", (int)DateTime.UtcNow.Subtract(st).TotalMilliseconds + "ms");
                    DatasourceProvider.LogEvent(BuildDiagTable("Error Diagnostics", diagItems), 1);
                }

                return data;
            }
        }

        public override IDataReader GetDataReader(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            // The whole result is built in memory first, and the reader only walks that table.
            return GetData(connectionString, query, objectType, criteria, username, password, windowsAuthentication).CreateDataReader();
        }

        public override DataTable GetSchema(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            // Only entity queries with a bracketed field list are answered here, as untyped string
            // columns. Option set queries and plain entity names go to GetCrmSchema, whose entity
            // columns are typed.
            if (objectType == _entityType && query.Contains('[') && query.Contains(']'))
            {
                //Attempt to return the columns from the brackets so a full workflow is not needed to evaluate the source control settings
                DataTable dt = new DataTable();

                string userFields = query.Substring(query.IndexOf('[')).Replace("]", "").Replace("[", "").Trim();
                char fieldSplitChar = '|';
                if (userFields.Contains(",") && !userFields.Contains("|"))
                {
                    fieldSplitChar = ',';
                }
                foreach (string field in userFields.Split(new char[] { fieldSplitChar }, StringSplitOptions.RemoveEmptyEntries))
                {
                    dt.Columns.Add(field.Trim());
                }

                return dt;
            }

            using (var serviceProxy = CrmConnectionHelper.GetOrgService(connectionString, username, password))
            {
                return GetCrmSchema(serviceProxy, connectionString, query, objectType);
            }
        }

        /// <summary>
        /// Lists names for the picker. Each entity contributes its logical name and a bracketed
        /// form with its primary id and primary name attributes joined by '|', the same shape that
        /// GetData and GetSchema parse. An entity 'contact' with 'contactid' and 'fullname' gives
        /// 'contact [contactid|fullname]'. Option sets, and any other object type, give an empty
        /// array.
        /// </summary>
        public override string[] ObjectList(string connectionString, Guid objectType, string username, string password, bool windowsAuthentication, string prefixText)
        {
            List<string> result = new List<string>();
            if (objectType == _entityType)
            {
                // Keyed by connection string alone, so calls with different credentials on one
                // connection string share the list.
                string cacheName = "crm-objectlist-" + connectionString;
                if (_cache.Contains(cacheName))
                {
                    // A copy, so that sorting it here leaves the shared cached list alone.
                    result = new List<string>((List<string>)_cache[cacheName]);
                }
                else
                {
                    using (var serviceProxy = CrmConnectionHelper.GetOrgService(connectionString, username, password))
                    {
                        RetrieveAllEntitiesRequest retrieveAllEntityRequest = new RetrieveAllEntitiesRequest()
                        {
                            EntityFilters = EntityFilters.Entity,
                            RetrieveAsIfPublished = true
                        };

                        // Retrieve all the Entities.
                        RetrieveAllEntitiesResponse responseForEntity =
                            (RetrieveAllEntitiesResponse)serviceProxy.Execute(retrieveAllEntityRequest);

                        foreach (EntityMetadata currentEntity in responseForEntity.EntityMetadata)
                        {
                            result.Add(currentEntity.LogicalName);
                            result.Add(currentEntity.LogicalName + " [" + currentEntity.PrimaryIdAttribute + "|" + currentEntity.PrimaryNameAttribute + "]");
                        }

                        // The entry expires after 30 seconds without access. A copy is cached so
                        // that sorting result later cannot reorder the cached list.
                        var policy = new CacheItemPolicy();
                        policy.SlidingExpiration = TimeSpan.FromSeconds(30);
                        _cache.Add(cacheName, new List<string>(result), policy);
                    }
                }

                // A non-blank prefix filters the sorted list ignoring case, so 'CON' still matches
                // 'contact'. A blank prefix returns the whole sorted list.
                if (!String.IsNullOrWhiteSpace(prefixText))
                {
                    result.Sort();
                    return result.Where(item => item.StartsWith(prefixText, StringComparison.OrdinalIgnoreCase)).ToArray();
                }
            }

            result.Sort();
            return result.ToArray();
        }

        /// <summary>
        /// Offers entities and option sets, the only object types the other methods handle.
        /// </summary>
        public override DatasourceProvider.ObjectType[] ObjectTypes()
        {
            return new DatasourceProvider.ObjectType[] {
                new DatasourceProvider.ObjectType(_entityType, "Entity", false, true),
                new DatasourceProvider.ObjectType(_optionSetType, "Option Set", false, true) };
        }

        /// <summary>
        /// Returns true when the organization service reports a non-empty version. Failures in
        /// connecting or executing propagate to the caller instead of returning false.
        /// </summary>
        public override bool TestConnection(string connectionString, string userName, string password, bool windowsAuthentication)
        {
            using (var serviceProxy = CrmConnectionHelper.GetOrgService(connectionString, userName, password))
            {
                RetrieveVersionResponse retrieveVersionResponse =
                    (RetrieveVersionResponse)serviceProxy.Execute(new RetrieveVersionRequest());

                return String.IsNullOrEmpty(retrieveVersionResponse.Version) == false;
            }
        }

        /// <summary>
        /// Always throws; nothing here writes to CRM.
        /// </summary>
        public override bool Update(string connectionString, string query, Guid objectType, DataFilter criteria, DataTable data, string username, string password, bool windowsAuthentication)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds the empty table that rows are added to. Option sets get fixed columns: Key up to
        /// 255 characters, Value as int and Description up to 1000 characters. Entities get their
        /// attribute columns through GetCrmFields, and any other object type gives null.
        /// </summary>
        private DataTable GetCrmSchema(Microsoft.Xrm.Client.Services.OrganizationService serviceProxy, string connectionString, string query, Guid objectType)
        {
            if (objectType == _optionSetType)
            {
                DataTable dt = new DataTable();

                DataColumn col = dt.Columns.Add("Key", typeof(string));
                col.MaxLength = 255;

                dt.Columns.Add("Value", typeof(int));

                col = dt.Columns.Add("Description", typeof(string));
                col.MaxLength = 1000;

                return dt;
            }
            else if (objectType == _entityType)
            {
                return GetCrmFields(serviceProxy, connectionString, query);
            }

            return null;
        }

        /// <summary>
        /// Turns the entity's attribute metadata into typed columns. Failures are logged with the
        /// entity name and rethrown wrapped in an IntelledoxDatasourceException, so unlike the row
        /// filling in GetData they reach the caller.
        /// </summary>
        private DataTable GetCrmFields(Microsoft.Xrm.Client.Services.OrganizationService serviceProxy, string connectionString, string query)
        {
            try
            {
                return ListToTable(GetFields(serviceProxy, query, connectionString));
            }
            catch (Exception ex)
            {
                DatasourceProvider.LogEvent(ex.ToString(), 3);
                Dictionary<string, string> diagItems = new Dictionary<string, string>();
                diagItems.Add("Entity", query);
                DatasourceProvider.LogEvent(BuildDiagTable("Error Diagnostics", diagItems), 1);

                throw new IntelledoxDatasourceException("Unable to retrieve Dynamics xRM fields", ex);
            }
        }

        /// <summary>
        /// Makes one string column per name; a repeated name makes Columns.Add throw.
        /// </summary>
        private DataTable ListToTable(List<string> fields)
        {
            DataTable dt = new DataTable();
            foreach (string field in fields)
            {
                dt.Columns.Add(field, typeof(string));
            }

            return dt;
        }

        /// <summary>
        /// Maps attribute types to column types. BigInt becomes long, Boolean becomes bool, and
        /// DateTime, Decimal, Double and Integer become their .NET types. Every other type,
        /// including lookups, option sets, money and text, becomes string.
        /// </summary>
        private DataTable ListToTable(Dictionary<string, AttributeTypeCode> fields)
        {
            DataTable dt = new DataTable();
            foreach (KeyValuePair<string, AttributeTypeCode> field in fields)
            {
                if(field.Value == AttributeTypeCode.BigInt)
                {
                    dt.Columns.Add(field.Key, typeof(long));
                }
                else if (field.Value == AttributeTypeCode.Boolean)
                {
                    dt.Columns.Add(field.Key, typeof(bool));
                }
                else if (field.Value == AttributeTypeCode.DateTime)
                {
                    dt.Columns.Add(field.Key, typeof(System.DateTime));
                }
                else if (field.Value == AttributeTypeCode.Decimal)
                {
                    dt.Columns.Add(field.Key, typeof(decimal));
                }
                else if (field.Value == AttributeTypeCode.Double)
                {
                    dt.Columns.Add(field.Key, typeof(double));
                }
                else if (field.Value == AttributeTypeCode.Integer)
                {
                    dt.Columns.Add(field.Key, typeof(int));
                }
                else
                {
                    dt.Columns.Add(field.Key, typeof(string));
                }
            }

            return dt;
        }

        /// <summary>
        /// Returns logical attribute names with their types for one entity, from cache when
        /// present. The cache key is 'CRM' plus the entity name as written plus '_' and the
        /// connection string, while the request lowers the name, so 'Account' and 'account' are
        /// fetched and cached separately. Only the first attribute with a given logical name is
        /// kept.
        /// </summary>
        private Dictionary<string, AttributeTypeCode> GetFields(Microsoft.Xrm.Client.Services.OrganizationService serviceProxy, string query, string connectionString)
        {
            //Automatically detect if there is a named relationship selected
            //and remove it before looking up attributes on the entity
            if (query.Contains(':'))
            {
                query = query.Split(':')[0];
            }

            // A missing or expired entry gives null here, so the service is asked again.
            Dictionary<string, AttributeTypeCode> fieldList = (Dictionary<string, AttributeTypeCode>)_cache["CRM" + query + "_" + connectionString];
            if (fieldList != null)
            {
                return fieldList;
            }

            fieldList = new Dictionary<string, AttributeTypeCode>();
            try
            {
                RetrieveEntityRequest attributeRequest = new RetrieveEntityRequest
                {
                    LogicalName = query.ToLower(),
                    EntityFilters = EntityFilters.Attributes,
                    RetrieveAsIfPublished = true
                };

                RetrieveEntityResponse attributeResponse = (RetrieveEntityResponse)serviceProxy.Execute(attributeRequest);

                foreach (AttributeMetadata md in attributeResponse.EntityMetadata.Attributes)
                {
                    if (!fieldList.ContainsKey(md.LogicalName))
                    {
                        fieldList.Add(md.LogicalName, md.AttributeType.Value);
                    }
                }

                var policy = new CacheItemPolicy();
                // Absolute expiry means the entry is dropped after _schemaCacheMins minutes, 60 by
                // default, even if it is read often. Set overwrites any entry added meanwhile
                // under the same key.
                policy.AbsoluteExpiration = DateTimeOffset.UtcNow.AddMinutes(_schemaCacheMins);
                _cache.Set("CRM" + query + "_" + connectionString, fieldList, policy);

                return fieldList;
            }
            catch (Exception ex)
            {
                // The inner exception is kept, and GetCrmFields wraps this one again.
                throw new IntelledoxDatasourceException("Unable to retrieve Dynamics xRM fields - data ", ex);
            }
        }

        /// <summary>
        /// Translates the host filter tree into an SDK FilterExpression. ExtractCriteria normalizes
        /// the tree first. AND and OR groups become filters with the same operator, recursing into
        /// nested groups, while field clauses become conditions. Clauses on the impersonation field
        /// are dropped. A null criteria gives an empty filter, which GetData treats as no filter.
        /// </summary>
        private FilterExpression GetCriteriaFilter(DataFilter crit)
        {

            FilterExpression retVal = new FilterExpression();
            if (crit != null)
            {
                DataFilter wfCriteria = ExtractCriteria(crit);
                if (wfCriteria.DataFilterType == ClauseType.OR || wfCriteria.DataFilterType == ClauseType.AND)
                {
                    if (wfCriteria.DataFilterType == ClauseType.OR)
                    {
                        retVal.FilterOperator = LogicalOperator.Or;
                    }
                    else
                    {
                        retVal.FilterOperator = LogicalOperator.And;
                    }

                    // Example: an OR group holding 'statuscode EqualTo 1|2' was normalized into a
                    // nested OR of two clauses, so it becomes a child OR filter with statuscode =
                    // 1 and statuscode = 2.
                    foreach (var subFilter in wfCriteria.SubFilters)
                    {
                        if (subFilter.DataFilterType == ClauseType.AND || subFilter.DataFilterType == ClauseType.OR)
                        {
                            retVal.AddFilter(GetCriteriaFilter(subFilter));

                            //If the clause is Equal to or Not Equal to (to include those not set yet)
                            if (String.IsNullOrEmpty(subFilter.FieldValue) && (subFilter.CompareType == ComparisonType.EqualTo || subFilter.CompareType == ComparisonType.NotEqualTo))
                            {
                                retVal.AddCondition(GetCriteriaCondition(subFilter, true));
                            }
                        }
                        else if (subFilter.FieldName.Equals(_impersonateUserField, StringComparison.InvariantCultureIgnoreCase) == false)
                        {
                            // An empty EqualTo matches a field that is null or empty, so its two
                            // conditions go into a group of their own joined by OR.
                            FilterExpression conditions = retVal;
                            if (String.IsNullOrEmpty(subFilter.FieldValue) && subFilter.CompareType == ComparisonType.EqualTo)
                            {
                                conditions = retVal.AddFilter(LogicalOperator.Or);
                            }
                            //Handles the standard Dynamics function
                            conditions.AddCondition(GetCriteriaCondition(subFilter, false));
                            // Example: for 'email' EqualTo with an empty value, the OR group gets
                            // 'email is null' from the first call and 'email = ""' from this one,
                            // since EmptyValue true selects Equal. For an empty NotEqualTo, 'not
                            // null' and '<> ""' both land directly in the parent, joined by the
                            // parent's operator.
                            if (String.IsNullOrEmpty(subFilter.FieldValue))
                            {
                                //If the clause is Equal to or Not Equal to (to include those not set yet)
                                if (subFilter.CompareType == ComparisonType.EqualTo || subFilter.CompareType == ComparisonType.NotEqualTo)
                                {
                                    conditions.AddCondition(GetCriteriaCondition(subFilter, true));
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (wfCriteria.FieldName.Equals(_impersonateUserField, StringComparison.InvariantCultureIgnoreCase) == false)
                    {
                        //Handles the standard Dynamics function
                        retVal.AddCondition(GetCriteriaCondition(wfCriteria, false));
                        // An empty NotEqualTo keeps the default AND operator, so the field must be
                        // both not null and not an empty string.
                        if (String.IsNullOrEmpty(wfCriteria.FieldValue))
                        {
                            //If the clause is Equal to or Not Equal to (to include those not set yet)
                            if (wfCriteria.CompareType == ComparisonType.EqualTo || wfCriteria.CompareType == ComparisonType.NotEqualTo)
                            {
                                retVal.AddCondition(GetCriteriaCondition(wfCriteria, true));
                            }
                            // An empty EqualTo matches a field that is null or empty.
                            if (wfCriteria.CompareType == ComparisonType.EqualTo)
                            {
                                retVal.FilterOperator = LogicalOperator.Or;
                            }
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Copies the filter tree into new DataFilter objects, leaving the input unchanged. A field
        /// value containing '|' is expanded into an OR group of clauses with the same field and
        /// comparison, so 'city EqualTo a|b' becomes OR(city = a, city = b). Split keeps empty
        /// pieces, so 'a|' adds a clause with an empty value, which later becomes a null-or-empty
        /// test. Clause types other than AND, OR and Field carry only their type across.
        /// </summary>
        private DataFilter ExtractCriteria(DataFilter crit)
        {
            DataFilter result = new DataFilter();

            result.DataFilterType = crit.DataFilterType;
            if (crit.DataFilterType == ClauseType.OR || crit.DataFilterType == ClauseType.AND)
            {
                foreach (var s in crit.SubFilters)
                {
                    result.SubFilters.Add(ExtractCriteria(s));
                }
            }
            else if (crit.DataFilterType == ClauseType.Field)
            {
                if (crit.FieldValue.Contains("|"))
                {
                    result.DataFilterType = ClauseType.OR;
                    foreach (var item in crit.FieldValue.Split('|'))
                    {
                        DataFilter sub = new DataFilter();
                        sub.CompareType = crit.CompareType;
                        sub.FieldName = crit.FieldName;
                        sub.FieldValue = item;
                        result.SubFilters.Add(sub);
                    }
                }
                else
                {
                    result.CompareType = crit.CompareType;
                    result.FieldName = crit.FieldName;
                    result.FieldValue = crit.FieldValue;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds one condition from a field clause. EmptyValue selects the empty-string reading of
        /// an empty value instead of a null test. A null FieldValue returns a condition with no
        /// attribute, operator or values.
        /// </summary>
        private ConditionExpression GetCriteriaCondition(DataFilter criteria, bool EmptyValue = false)
        {
            bool CheckForNull = false;
            ConditionExpression condition = new ConditionExpression();
            if (criteria.FieldValue != null)
            {
                condition.AttributeName = criteria.FieldName;
                string value = criteria.FieldValue;

                switch (criteria.CompareType)
                {
                    case ComparisonType.GreaterThan:
                        condition.Operator = ConditionOperator.GreaterThan;
                        break;
                    case ComparisonType.GreaterThanOrEqualTo:
                        condition.Operator = ConditionOperator.GreaterEqual;
                        break;
                    // The text '{null}', in any case, always becomes a null test, even with
                    // EmptyValue set. An empty value becomes Equal to "" only when EmptyValue is
                    // true.
                    case ComparisonType.EqualTo:
                        //Searching for default options within calculator won't have a value set
                        //  so default to check for null
                        if ((EmptyValue || !String.IsNullOrEmpty(criteria.FieldValue)) && String.Compare(criteria.FieldValue, "{null}", StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            condition.Operator = ConditionOperator.Equal;
                        }
                        else if (string.IsNullOrEmpty(criteria.FieldValue))
                        {
                            condition.Operator = ConditionOperator.Null;
                            CheckForNull = true;
                        }
                        else if (String.Compare(criteria.FieldValue, "{null}", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            condition.Operator = ConditionOperator.Null;
                            CheckForNull = true;
                        }
                        break;
                    // Contains wraps the value for a LIKE match, so 'smi' is sent as '%smi%';
                    // DoesNotContain does the same with NotLike. StartsWith and EndsWith send the
                    // value unwrapped.
                    case ComparisonType.Contains:
                        condition.Operator = ConditionOperator.Like;
                        value = "%" + value + "%";
                        break;
                    case ComparisonType.LessThan:
                        condition.Operator = ConditionOperator.LessThan;
                        break;
                    case ComparisonType.LessThanOrEqualTo:
                        condition.Operator = ConditionOperator.LessEqual;
                        break;
                    case ComparisonType.StartsWith:
                        condition.Operator = ConditionOperator.BeginsWith;
                        break;
                    case ComparisonType.EndsWith:
                        condition.Operator = ConditionOperator.EndsWith;
                        break;
                    case ComparisonType.DoesNotContain:
                        condition.Operator = ConditionOperator.NotLike;
                        value = "%" + value + "%";
                        break;
                    // Unlike EqualTo, NotEqualTo has no '{null}' case, so that text is compared as
                    // written.
                    case ComparisonType.NotEqualTo:
                        //Searching for default options within calculator won't have a value set
                        //  so default to check for not null
                        if (EmptyValue || !String.IsNullOrEmpty(criteria.FieldValue))
                        {
                            condition.Operator = ConditionOperator.NotEqual;
                        }
                        else
                        {
                            condition.Operator = ConditionOperator.NotNull;
                            CheckForNull = true;
                        }
                        break;
                }

                // Null and NotNull take no value. Any other value that DateTime.TryParse accepts
                // under the current culture is sent as a DateTime, and everything else is sent as
                // the string.
                if (CheckForNull == false)
                {
                    DateTime dtValue;
                    if (DateTime.TryParse(value, out dtValue))
                    {
                        condition.Values.Add(dtValue);
                    }
                    else
                    {
                        condition.Values.Add(value);
                    }
                }
            }

            return condition;
        }

        /// <summary>
        /// Renders the diagnostics as an HTML heading followed by a two-column Item/Value table
        /// with one row per entry. A null dictionary gives the heading alone.
        /// </summary>
        private string BuildDiagTable(string heading, Dictionary<string, string> diagItems)
        {
            string result = "<h1>" + heading + "</h1>";

            if (diagItems != null)
            {
                result += "<table><tr><th>Item</th><th>Value</th></tr>";
                foreach (var item in diagItems)
                {
                    result += "<tr>";
                    result += "<td>" + item.Key + "</td>";
                    result += "<td>" + item.Value + "</td>";
                    result += "</tr>";
                }
                result += "</table>";
            }
            return result;
        }
    }
}
