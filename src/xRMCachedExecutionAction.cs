/*
 * Defines an action that replays queued actions and then refreshes the stored option-set data.
 * CacheAction writes an action's inputs as attribute rows and then a header row with status 0. Run
 * reads the rows returned by spGetCacheAction and rebuilds each row's attributes into a
 * RoutingOptionCollection. It passes them to xRMCreateEntityActionProvider.RunCached and sets the
 * header status to 2 on success or 0 otherwise. Afterwards, whatever the replay outcome, Run reads
 * every option-set data object of the business unit's CRM data services through xRMDataProvider
 * and stores each table with spIXS_CacheOptionSet.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Model;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;

namespace MicrosoftDynamicsConnector
{    
    /// <summary>
    /// Reports that it can run but has no UI, and registers its type id and name when constructed.
    /// </summary>
    class xRMCachedExecutionAction : ActionProvider
    {
        //! The publicly consumable instanciation guid for the Cached Execution Action
        private Guid _ActionTypeID = new Guid("40a5d29e-70a6-402f-aa30-736053e1c259");
        /// <summary>
        /// Object type id that marks a data object as an option set. Run compares each CRM data
        /// object against it.
        /// </summary>
        private Guid _optionSetType = new Guid("ae85d70b-a5d0-42cb-aa0d-cfbefb259046");

        #region Called by administration portal

        private const string ACTION_NAME = "xRM Cached Execution";
        
        private Guid m_SettingsType = new Guid("f92542ad-fbc6-4c47-92b1-de5c8b286eaa");
        private Guid m_SettingsElementConnectionString = new Guid("c3d598e5-f31c-4932-a8e1-963df12f9143");
        private Guid m_SettingsElementDebugMode = new Guid("effe86ee-1f98-406c-bf13-32ed1efc2764");

        private Guid m_SettingsUpdateDuplicateOnCreate = new Guid("F74187D3-477E-47DB-91F5-2F4BF8CAE977");
        private Guid m_SettingsSuppressDuplicateDetection = new Guid("FD0E601B-716F-404F-BF08-308C9A0E7AC0");
        //!DB Guid for the ForceImpersonate element type
        private Guid m_SettingsForceImpersonate = new Guid("4312923e-40b8-4f96-b93f-585f2311f5af");

        private Guid m_ActionElementEntityName = new Guid("27f592c2-ef67-49a7-8881-1a02dbc42421");
        private Guid m_ActionElementAttachDocuments = new Guid("b6555f81-d678-4b43-8e0b-5eb4f6a83e3a");
        private Guid m_ActionElementAttachmentRelationshipName = new Guid("14a265dc-d054-457f-9e2d-fa605d778756");
        private Guid m_ActionElementUpdateDuplicateOnCreate = new Guid("A3D11823-B0B9-4F2A-8D69-2F6AF3FEA80B");
        private Guid m_ActionElementSuppressDuplicateDetection = new Guid("B382B81C-2F25-441A-83F4-4AFC15107BD9");

        private Guid m_ActionOutputEntityId = new Guid("52fd09bb-4db2-4d32-b906-8345a826085b");
        

        private Guid m_ActionElementEntityProperties = new Guid("8f06fe8d-57f3-46f9-9a07-a9120cb8b56a");
        private Guid m_ActionElementAnnotationProperties = new Guid("19B50043-580D-4DD6-9C9E-7E7630F01F6A");

        private Guid m_ActionOutputIsDuplicate = new Guid("95244574-0612-4ABF-9238-B11598AEF637");

        private Guid m_ActionElementCrmConnectionString = new Guid("51A685ED-551B-4820-9DCB-16919E752005");
        private Guid m_ActionElementImpersonateUsername = new Guid("2956dac1-1d48-4379-9cc3-4261cd449dc4");
        /// <summary>
        /// Static, unlike the other ids, because the static CacheAction reads it to leave the
        /// execution-mode input out of the stored attributes.
        /// </summary>
        private static readonly Guid m_ActionElementExecutionMode = new Guid("1dbc7788-2daa-4fda-8b86-f5d46451cb28");

        public xRMCachedExecutionAction() : base()
        {
            RegisterActionType(ActionTypeID(), ACTION_NAME, false);
        }

        public override Guid ActionTypeID()
        {
            return _ActionTypeID;
        }

        public enum ConnectorExecutionMode
        {
            Standard = 0,
            Cached = 1
        }

        #endregion Called by administration portal
        

        #region Called by Portal and Desktop

        /// <summary>
        /// The result starts as Failed, so it stays Failed when no queued rows are returned. Each
        /// replay overwrites it, so the returned result reflects the last replayed action or a
        /// caught exception.
        /// </summary>
        public override ActionResult Run(ActionProperties properties)
        {
            ActionResult res = new ActionResult();
            res.Result = ActionResultType.Failed;

            try
            {
                string connectionString = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(properties.BusinessUnitGuid, m_SettingsType)[m_SettingsElementConnectionString].ElementValue;

                // The application's own database, with any provider entry stripped before it is
                // passed to SqlConnection.
                string connStr = SqlHelper.CreateSqlConnString(System.Configuration.ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString);

                // The outer reader keeps its connection open while each inner query opens a second
                // one, so the two readers never share a connection.
                using (SqlDataReader rdr = SqlHelper.ExecuteReader(connStr, "spGetCacheAction"))
                {
                    while (rdr.Read())
                    {
                        var cachedActionDetailsGuid = (Guid)rdr["CachedActionGuid"];
                        var cachedActionRunId = (Guid)rdr["RunId"];
                        var cachedActionActionTypeId = (Guid)rdr["ActionTypeId"];
                        var cachedActionJobId = (Guid)rdr["JobId"];
                        var cachedActionUserId = (Guid)rdr["UserId"];
                        var cachedActionProjectTypeId = (Guid)rdr["ProjectTypeId"];
                        RoutingOptionCollection cachedActionInputs = new RoutingOptionCollection();
                        // i numbers the rebuilt options from 0 in read order. Each option gets a
                        // fresh RoutingOptionGuid because only the element type and value were
                        // stored.
                        int i = 0;
                        using (SqlDataReader rdr2 = SqlHelper.ExecuteReader(connStr, "spGetCacheActionAttributes", new SqlParameter("@CacheActionGuid", cachedActionDetailsGuid)))
                        {
                            while (rdr2.Read())
                            {
                                var cachedActionAttributeGuid = (Guid)rdr2["AttributeId"];
                                var cachedActionAttributeValue = rdr2["AttributeValue"].ToString();
                                RoutingOption option = new RoutingOption();
                                option.ElementTypeId = cachedActionAttributeGuid;
                                option.OutputValue = cachedActionAttributeValue;
                                option.RoutingOptionGuid = Guid.NewGuid();
                                option.RoutingOptionId = i;
                                cachedActionInputs.Add(option);
                                i++;
                            }
                        }
                        // A new provider instance replays each cached action using the current
                        // run's properties and the stored inputs.
                        var cachedAction = new xRMCreateEntityActionProvider();
                        res.Result = cachedAction.RunCached(properties, cachedActionInputs).Result;

                        // Status 2 marks success. Any other result sets 0, the same status
                        // CacheAction gives to new rows.
                        if(res.Result == ActionResultType.Success)
                        {
                            DatabaseController.ExecuteSQLScript("UPDATE IXS_CachedAction SET StatusId = 2 WHERE CachedActionGuid = '" + cachedActionDetailsGuid.ToString() + "'");
                        }
                        else
                        {
                            DatabaseController.ExecuteSQLScript("UPDATE IXS_CachedAction SET StatusId = 0 WHERE CachedActionGuid = '" + cachedActionDetailsGuid.ToString() + "'");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining replays, adds its message to the action, and
                // sets every row with status 1 back to 0. The option-set refresh below still runs.
                properties.AddMessage(ex.Message, "Microsoft Dynamics Connector - xRMCachedExecutionAction");
                res.Result = ActionResultType.Failed;
                DatabaseController.ExecuteSQLScript("UPDATE IXS_CachedAction SET StatusId = 0 WHERE StatusId = 1");
            }

            //Handle Option Set caching
            var dataServices = DataServiceController.GetDataServices(properties.BusinessUnitGuid);
            // This refresh runs on every Run, whatever the replay outcome, and considers only data
            // services whose provider name is 'CRM' in any case.
            foreach (DataService ds in dataServices)
            {
                if (ds.ProviderName.Equals("CRM", StringComparison.OrdinalIgnoreCase))
                {
                    var dataObjects = DataObjectController.GetDataObjects(ds.DataServiceGuid);
                    foreach (DataObject dataObject in dataObjects)
                    {
                        if (dataObject.ObjectType == _optionSetType)
                        {
                            //This is an option set data object for a Dynamics datasource
                            xRMDataProvider provider = new xRMDataProvider();

                            //Retrieve the datasource passwords
                            byte[] tenantKey = BusinessUnitController.GetBusinessUnit(properties.BusinessUnitGuid).TenantKey;
                            // Fetched again with the tenant key to get the connection string and
                            // credentials that are passed to the provider.
                            DataService dataService = DataServiceController.GetDataService(ds.DataServiceGuid, tenantKey);

                            // The last argument is true only when the data service uses Windows
                            // HTTP credentials.
                            DataTable optionSetData = provider.GetData(
                                dataService.ConnectionString, dataObject.Name, 
                                dataObject.ObjectType, null, dataService.Username,
                                dataService.Password,
                                dataService.CredentialMethod == CredentialMethodType.WindowsHttp);

                            //Insert into a database. Needs to be a table type, so the input needs to be named appropriately
                            optionSetData.TableName = "IXS_OptionSetTableType";

                            // Sent as a structured (table-valued) parameter, together with the
                            // option-set name, to spIXS_CacheOptionSet.
                            SqlParameter cachedDataTable = new System.Data.SqlClient.SqlParameter();
                            cachedDataTable.ParameterName = "@OptionSetData";
                            cachedDataTable.SqlDbType = System.Data.SqlDbType.Structured;
                            cachedDataTable.Value = optionSetData;
                            SqlHelper.ExecuteNonQuery(SqlHelper.CreateSqlConnString(System.Configuration.ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString), "spIXS_CacheOptionSet", new System.Data.SqlClient.SqlParameter("@OptionSetName", dataObject.Name), cachedDataTable);
                        }
                    }
                }
            }

            return res;
        }
                
        public override bool SupportsRun()
        {
            return true;
        }

        /// <summary>
        /// No design UI is offered for this action.
        /// </summary>
        public override bool SupportsUI()
        {
            return false;
        }

        #endregion Called by Portal and Desktop

        /// <summary>
        /// Called to cache switch the runtime of an action to run it later
        /// </summary>
        /// <param name="sourceActionProperties">The action properties for the source action</param>
        public static void CacheAction(ActionProperties sourceActionProperties)
        {
            // One new guid ties the header row to all of its attribute rows.
            var cachedActionGuid = Guid.NewGuid();
            foreach (ActionInput input in sourceActionProperties.ActionInputs)
            {
                // Leaving out the execution mode keeps the replayed action from queuing itself
                // again.
                if (input.ElementTypeId != m_ActionElementExecutionMode) // We have to exclude ExecuteMode as a property
                {
                    // A null input value is stored as an empty string.
                    InsertCachedActionAttribute(cachedActionGuid, input.ElementTypeId, input.OutputValue ?? "");
                }
            }
            // The action row goes in after all its attributes, so a replay never sees it half
            // written. New rows start at status 0, the same value a failed replay sets. JobGuid
            // is stored as both RunId and JobId.
            DatabaseController.ExecuteSQLScript("INSERT INTO IXS_CachedAction (CachedActionGuid, RunId, ActionTypeId, JobId, UserId, ProjectTypeId, StatusId) VALUES('" + cachedActionGuid.ToString() + "', '" + sourceActionProperties.JobGuid.ToString() + "', '" + sourceActionProperties.Action.ActionModel.Type.RoutingTypeId.ToString() + "', '" + sourceActionProperties.JobGuid.ToString() + "', '" + sourceActionProperties.UserGuid.ToString() + "', '" + sourceActionProperties.Wizard.ProjectGuid.ToString() + "', 0)");
        }

        /// <summary>
        /// Parameterized insert of a single attribute row, opening and disposing its own connection
        /// on each call.
        /// </summary>
        private static void InsertCachedActionAttribute(Guid cachedActionGuid, Guid attributeId, string attributeValue)
        {
            string connStr = SqlHelper.CreateSqlConnString(System.Configuration.ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString);
            using (SqlConnection conn = new SqlConnection(connStr))
            using (SqlCommand cmd = new SqlCommand("INSERT INTO IXS_CachedActionAttribute(CachedActionGuid, AttributeId, AttributeValue) VALUES(@CachedActionGuid, @AttributeId, @AttributeValue)", conn))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("@CachedActionGuid", cachedActionGuid);
                cmd.Parameters.AddWithValue("@AttributeId", attributeId);
                cmd.Parameters.AddWithValue("@AttributeValue", attributeValue);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
