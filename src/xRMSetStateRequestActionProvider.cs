/*
 * Sets the state and status codes of one Dynamics CRM record as a run-only action. The constructor
 * registers the action type and its four inputs under fixed GUIDs. Run reads the connection string
 * and the debug flag from the connector settings for the run's business unit, gathers the inputs
 * and checks that each one is present. It then calls UpdateCrmEntity, which sends a single
 * SetStateRequest through an organisation service proxy. Any exception along the way becomes a run
 * message and a Failed result. CreateCrmRelationship associates two records through a named
 * relationship with its own proxy.
 */
using System;
using System.Web.UI.WebControls;
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Model;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;
using Microsoft.Xrm.Sdk;
using Microsoft.Crm.Sdk.Messages;

namespace MicrosoftDynamicsConnector
{
    public class xRMSetStateRequestActionProvider : ActionProvider
    {
        /// <summary>
        /// The constructor registers the action type under this display name.
        /// </summary>
        private const string ACTION_NAME="xRM Set State Request Action";

        /*
        Type and Element Guids	
        */
        Guid m_ActionType = new Guid("a10a951c-8a48-469f-83e3-828c5fc4c6ed");
        //"xRM Set State"/
        Guid m_SettingsType = new Guid("f92542ad-fbc6-4c47-92b1-de5c8b286eaa");
        //"Settings"
        Guid m_SettingsElementConnectionString = new Guid("c3d598e5-f31c-4932-a8e1-963df12f9143");
        //"CRM Organisation Service Connection"
        Guid m_SettingsElementDebugMode = new Guid("effe86ee-1f98-406c-bf13-32ed1efc2764");
        //"Debug Mode"
        Guid m_SettingsUpdateDuplicateOnCreate = new Guid("F74187D3-477E-47DB-91F5-2F4BF8CAE977");
        //"Update Duplicate On Create"
        Guid m_SettingsSuppressDuplicateDetection = new Guid("FD0E601B-716F-404F-BF08-308C9A0E7AC0");
        //"Suppress Duplicate Detection"
        Guid m_SettingsForceImpersonate = new Guid("4312923e-40b8-4f96-b93f-585f2311f5af");
        //"Force Impersonate"
        Guid m_ActionElementEntityId = new Guid("af0fc276-f93d-45a9-a748-d86a1c3436f0");
        //"Entity ID"
        Guid m_ActionElementEntityName = new Guid("d4d1fa0d-2e26-46d9-8821-1f9fde2318eb");
        //"xRM Entity"
        Guid m_ActionElementEntityStateCode = new Guid("1b5f4458-54a9-4042-a12d-98ee42901b30");
        //"Entity State Code"
        Guid m_ActionElementEntityStatusCode = new Guid("a89a70f5-6494-45b5-af25-8fd368ec1f90");
        //"Entity Status Code"

        public xRMSetStateRequestActionProvider()
        {
            //"xRM Set State";

            // a10a951c-8a48-469f-83e3-828c5fc4c6ed
            RegisterActionType(ActionTypeID(), ACTION_NAME, false);

            // af0fc276-f93d-45a9-a748-d86a1c3436f0
            RegisterActionAttribute(ActionTypeID(), m_ActionElementEntityId, "Entity ID", 1, false);

            // d4d1fa0d-2e26-46d9-8821-1f9fde2318eb
            RegisterActionAttribute(ActionTypeID(), m_ActionElementEntityName, "xRM Entity", 1, false);

            // 1b5f4458-54a9-4042-a12d-98ee42901b30
            RegisterActionAttribute(ActionTypeID(), m_ActionElementEntityStateCode, "Entity State Code [statecode property]", 1, false);

            // a89a70f5-6494-45b5-af25-8fd368ec1f90
            RegisterActionAttribute(ActionTypeID(), m_ActionElementEntityStatusCode, "Entity Status Code [statuscode property]", 1, false);
        }

        /// <summary>
        /// The constructor passes this GUID to every registration, so all four inputs belong to
        /// this action type.
        /// </summary>
        public override Guid ActionTypeID()
        {
            return m_ActionType;
        }

        /// <summary>
        /// SupportsUI returns false, so the host has no custom UI to show, and this method always
        /// throws.
        /// </summary>
        public override WebControl CustomUI(ActionProperties properties)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The result starts as Failed, so any exception caught below leaves the action failed.
        /// The exception message goes to the run messages and is not rethrown.
        /// </summary>
        public override ActionResult Run(ActionProperties properties)
        {
            ActionResult result = new ActionResult();
            result.Result = ActionResultType.Failed;
            try
            {
                //Need to get connectionString from properties
                //We can only get connection string during run time.
                var conSettings = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(properties.BusinessUnitGuid, m_SettingsType);
                // In this action the connection string comes only from the connector settings. No
                // action input replaces it.
                var crmConnString = conSettings[m_SettingsElementConnectionString].ElementValue;
                // bool.Parse accepts only "true" or "false" in any letter case. A missing or other
                // value throws, and Run's catch turns that into a Failed result that carries the
                // parse message.
                var debugMode = bool.Parse(conSettings[m_SettingsElementDebugMode].ElementValue);

                // Progress messages are written only when the Debug Mode setting is true.
                if (debugMode) xRMCreateEntityActionProvider.AddInfoMessage("Begin Set State Request Action", properties);

                //Get the parameters
                //-----------------------------------
                string entityId = "";
                String entityName = "";
                string entityStatecode = "";
                string entityStatuscode = "";

                //Get the attributes
                foreach (ActionInput input in properties.ActionInputs)
                {
                    //Entity ID
                    if (input.ElementTypeId == m_ActionElementEntityId)
                    {
                        // Entity ID is checked with its own if. The else-if chain below then
                        // matches at most one of the other three inputs for each input. If an
                        // input GUID appears twice, the later value wins.
                        entityId = input.OutputValue;
                    }
                    //Entity name
                    if (input.ElementTypeId == m_ActionElementEntityName)
                    {
                        entityName = input.OutputValue;
                    }
                    else if (input.ElementTypeId == m_ActionElementEntityStateCode)
                    {
                        entityStatecode = input.OutputValue;
                    }
                    else if (input.ElementTypeId == m_ActionElementEntityStatusCode)
                    {
                        entityStatuscode = input.OutputValue;
                    }
                }

                //Check the parameters
                if (string.IsNullOrEmpty(crmConnString))
                {
                    // The checks run in this order: connection string, entity name, state code,
                    // status code, entity ID. When several are missing, only the first is
                    // reported.
                    throw new ApplicationException("No Dynamics CRM connection string. Set a default in Manag before using the Dynamics action in Design.");
                }
                if (string.IsNullOrEmpty(entityName))
                {
                    throw new ApplicationException("No Dynamics CRM entity name. Check action properties in Design.");
                }
                if (string.IsNullOrEmpty(entityStatecode))
                {
                    throw new ApplicationException("No Dynamics CRM State Code property. Check action properties in Design.");
                }
                if (string.IsNullOrEmpty(entityStatuscode))
                {
                    throw new ApplicationException("No Dynamics CRM Status Code property. Check action properties in Design.");
                }
                if (string.IsNullOrEmpty(entityId))
                {
                    throw new ApplicationException("No Dynamics CRM entity ID. Check action properties in Design.");
                }

                //Action parameters OK, go
                if (debugMode) xRMCreateEntityActionProvider.AddInfoMessage("Set State for " + entityName, properties);

                // As written, UpdateCrmEntity returns true or throws. The else branch only
                // restates the Failed value, and errors reach the catch below.
                if (UpdateCrmEntity(crmConnString, entityId, entityName, entityStatecode, entityStatuscode, ref properties, debugMode))
                {
                    result.Result = ActionResultType.Success;
                }
                else
                {
                    result.Result = ActionResultType.Failed;
                }
            }
            catch (Exception ex)
            {
                properties.AddMessage(ex.Message);
                result.Result = ActionResultType.Failed;
            }
            return result;
        }

        public override bool SupportsRun()
        {
            return true;
        }

        public override bool SupportsUI()
        {
            return false;
        }

        /// <summary>
        /// Associates the child record with the parent record through the named relationship. It
        /// opens its own service proxy and disposes it at the end. Both IDs must be GUID strings,
        /// or new Guid throws FormatException.
        /// </summary>
        private void CreateCrmRelationship(string crmConnString, string parentEntityType, string parentEntityId,
                                           string childEntityType, string childEntityId, string relationshipType, bool debugMode, Guid businessUnit)
        {
            using (var serviceProxy = CrmConnectionHelper.GetOrgService(crmConnString, businessUnit))
            {
                EntityReferenceCollection relatedEntities = new EntityReferenceCollection();
                // Only the parent entity type is lower-cased here. The child type reaches
                // Associate exactly as given.
                relatedEntities.Add(new EntityReference(parentEntityType.ToLower(), new Guid(parentEntityId)));

                Relationship relationship = new Relationship(relationshipType);
                //http://community.dynamics.com/crm/f/117/t/34726.aspx
                if (parentEntityType == childEntityType)
                {
                    // When both sides are the same entity, the relationship alone cannot tell the
                    // two records apart, so PrimaryEntityRole is set to Referenced.
                    relationship.PrimaryEntityRole = EntityRole.Referenced;
                }
                serviceProxy.Associate(childEntityType, new Guid(childEntityId), relationship, relatedEntities);
            }
        }

        /// <summary>
        /// Builds an entity reference from the lower-cased entity name and the parsed ID, then
        /// executes one SetStateRequest on a proxy for the run's business unit. It returns true
        /// once Execute returns, and any failure propagates to Run.
        /// </summary>
        private bool UpdateCrmEntity(string crmConnString, string entityId, string entityName, 
                                    string entityStatecode, string entityStatuscode, ref ActionProperties properties, bool debugMode)
        {
            Boolean result = false;
            Guid entityGuid = Guid.Empty;

            if (debugMode)
            {
                xRMCreateEntityActionProvider.AddInfoMessage("Attempting to set State to " + entityStatecode + " and Status to " + entityStatuscode,
                                                                properties);
            }

            //Setup connection to CRM (viz. retrieve metadata plus OrganisationService proxy)
            using (var serviceProxy = CrmConnectionHelper.GetOrgService(crmConnString, properties.BusinessUnitGuid))
            {
                // The return value of TryParse is ignored. An ID that is not a GUID leaves
                // entityGuid as Guid.Empty, and the request is still sent with that value.
                Guid.TryParse(entityId, out entityGuid);
                EntityReference er = new EntityReference(entityName.ToLower(), entityGuid);

                //SetState
                OptionSetValue state = new OptionSetValue(int.Parse(entityStatecode));
                // Both codes must be numeric option values, such as "0" or "1". Text such as
                // "Active" makes int.Parse throw FormatException, which Run reports as Failed.
                OptionSetValue status = new OptionSetValue(int.Parse(entityStatuscode));
                // State and status travel in the same request. This code does not check that the
                // status value belongs to the state.
                serviceProxy.Execute(new SetStateRequest
                {
                    EntityMoniker = er,
                    State = state,
                    Status = status
                });
                //-----------------------------------------------------------------------
                result = true;
            }
            return result;
        }
    }
}
