using Intelledox.Model;
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.ObjectModel;
using System.Web.UI.WebControls;
using Microsoft.Xrm.Client.Services;

namespace MicrosoftDynamicsConnector
{
    // CUSTOM EXTENSION - CRM
    // Allows a user to associate two existing Crm entities through a relationship
    public class xRMCreateRelationActionProvider : ActionProvider
    {
        const string ACTION_NAME = "xRM Create Relationship";
        private Guid m_ActionType = new Guid("2c95babb-320b-4bad-b9b9-d77e2fde7811");
        Guid m_SettingsType = new Guid("f92542ad-fbc6-4c47-92b1-de5c8b286eaa");

        private Guid m_SettingsElementConnectionString = new Guid("c3d598e5-f31c-4932-a8e1-963df12f9143");
        private Guid m_SettingsElementDebugMode = new Guid("effe86ee-1f98-406c-bf13-32ed1efc2764");
        private Guid m_SettingsUpdateDuplicateOnCreate = new Guid("F74187D3-477E-47DB-91F5-2F4BF8CAE977");
        private Guid m_SettingsSuppressDuplicateDetection = new Guid("FD0E601B-716F-404F-BF08-308C9A0E7AC0");
        private Guid m_SettingsForceImpersonate = new Guid("4312923e-40b8-4f96-b93f-585f2311f5af");

        private Guid m_ActionElementParentEntityType = new Guid("4a029108-200d-4f70-ba67-54551732ddde");
        private Guid m_ActionElementParentEntityId = new Guid("cdbfb90d-815f-424d-9535-8cb1e329dcda");
        private Guid m_ActionElementChildEntityType = new Guid("3a8643f2-91f1-478b-a84c-56a69fb04c0a");
        private Guid m_ActionElementChildEntityId = new Guid("10579525-8d9e-4144-9aa2-046208479df5");
        private Guid m_ActionElementRelationshipType = new Guid("2bd2481e-cf26-4689-bd93-ddebb0dee8bf");
        private Guid m_ActionElementCrmConnectionString = new Guid("9EFA3EF5-88CD-4691-8CE0-11CCBA10AA73");
        public xRMCreateRelationActionProvider()
        {
            // Registers this action and its six inputs under fixed ids; the ids must match the
            // element ids that Run looks up, or the inputs will not be found.
            base.RegisterActionType(ActionTypeID(), ACTION_NAME, false);

            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementParentEntityType, "Parent Entity Type", 1, false);
            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementParentEntityId, "Parent Entity Id", 1, false);

            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementChildEntityType, "Child Entity Type", 1, false);
            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementChildEntityId, "Child Entity Id", 1, false);
            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementRelationshipType, "Relationship Type Name", 1, false);

            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementCrmConnectionString, "CRM Connection String", 1, false);
        }

        public override System.Guid ActionTypeID()
        {
            return m_ActionType;
        }

        public override ActionResult Run(ActionProperties properties)
        {
            // Starts as Error so that any path which does not reach the end of the try block
            // returns a failure.
            ActionResult ret = new ActionResult() { Result = ActionResultType.Error };

            try
            {
                // Get the settings
                KeyedCollection<Guid, ConnectorSettingsElementType> settingsElements = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(properties.BusinessUnitGuid, m_SettingsType);

                // The indexer throws if the settings collection has no element with this id, and
                // the catch in Run turns that into an error message.
                string crmConnString = settingsElements[m_SettingsElementConnectionString].ElementValue;
                // bool.Parse throws if the stored value is missing or is not "True" or "False",
                // which stops the action before any input is read.
                bool debugMode = bool.Parse(settingsElements[m_SettingsElementDebugMode].ElementValue);

                // If debug mode is configured in the Settings, log debug messages
                if (debugMode)
                    xRMCreateEntityActionProvider.AddInfoMessage("Begin Create Relationship Action", properties);

                // Get the instance information
                string parentEntityType = "";
                string parentEntityID = "";
                string childEntityType = "";
                string childEntityID = "";
                string relationshipType = "";

                // Inputs are matched by element id; an unmatched input is ignored, and if an id
                // appears more than once the last value wins.
                foreach (ActionInput p in properties.ActionInputs)
                {
                    if (p.ElementTypeId == m_ActionElementParentEntityType)
                    {
                        parentEntityType = p.OutputValue;
                    }
                    else if (p.ElementTypeId == m_ActionElementParentEntityId)
                    {
                        parentEntityID = p.OutputValue;
                    }
                    else if (p.ElementTypeId == m_ActionElementChildEntityType)
                    {
                        childEntityType = p.OutputValue;
                    }
                    else if (p.ElementTypeId == m_ActionElementChildEntityId)
                    {
                        childEntityID = p.OutputValue;
                    }
                    else if (p.ElementTypeId == m_ActionElementRelationshipType)
                    {
                        relationshipType = p.OutputValue;
                    }
                    else if (p.ElementTypeId == m_ActionElementCrmConnectionString)
                    {
                        // A connection string given on the action overrides the default read from
                        // the settings, because this input is applied after that default is
                        // loaded.
                        crmConnString = p.OutputValue;
                    }
                }

                // Each required value is checked before connecting, so an empty input fails with a
                // message naming the missing field and no connection is opened.
                if (string.IsNullOrEmpty(crmConnString))
                {
                    throw new ApplicationException("No Dynamics CRM connection string. Set a default in Manag before using the Dynamics action in Design.");
                }

                // The values are only checked for being empty; a wrong type name, id or
                // relationship name is left for the CRM call to reject.
                if (string.IsNullOrEmpty(parentEntityType))
                {
                    throw new ApplicationException("No Dynamics CRM parent entity type. Check action properties in Design.");
                }
                if (string.IsNullOrEmpty(parentEntityID))
                {
                    throw new ApplicationException("No Dynamics CRM parent entity ID. Check action properties in Design.");
                }
                if (string.IsNullOrEmpty(childEntityType))
                {
                    throw new ApplicationException("No Dynamics CRM child entity type. Check action properties in Design.");
                }
                if (string.IsNullOrEmpty(childEntityID))
                {
                    throw new ApplicationException("No Dynamics CRM child entity ID. Check action properties in Design.");
                }

                if (string.IsNullOrEmpty(relationshipType))
                {
                    throw new ApplicationException("No Dynamics CRM relationship type name. Check action properties in Design.");
                }

                // Create the record associations
                this.CreateCrmRelationship(crmConnString, parentEntityType, parentEntityID, childEntityType, childEntityID, relationshipType, debugMode, properties.BusinessUnitGuid);

                if (debugMode)
                    xRMCreateEntityActionProvider.AddInfoMessage("Associated parent '" + parentEntityType + "' with child '" + childEntityType + "'" , properties);


                // Success is set only after the association call returns without throwing.
                ret.Result = ActionResultType.Success;
            }

            catch (Exception ex)
            {
                // Every failure, from settings, validation or the CRM call, is reported only
                // through this message and an Error result, never rethrown to the caller.
                properties.AddMessage(ex.Message);
                ret.Result = ActionResultType.Error;
            }

            return ret;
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
        /// Used to connect to Crm with an org service and associate two existing entities
        /// </summary>
        /// <param name="crmConnString">The Crm connection string</param>
        /// <param name="parentEntityType">The type of the parent entity, which should already exist in CRM</param>
        /// <param name="parentEntityID">The id of the parent entity</param>
        /// <param name="childEntityType">The type of the child entity, which should already exist in CRM</param>
        /// <param name="childEntityID">The id of the child entity</param>
        /// <param name="relationshipType">The schema name of the relationship</param>
        private void CreateCrmRelationship(
                        string crmConnString,
                        string parentEntityType,
                        string parentEntityID,
                        string childEntityType,
                        string childEntityID,
                        string relationshipType,
                        bool debugMode,
                        Guid businessUnit)
        {

            // The using block disposes the service after the single Associate call, whether or not
            // the call throws.
            using (OrganizationService orgService = CrmConnectionHelper.GetOrgService(crmConnString, businessUnit))

            {
                // Get the instance of the related entity
                EntityReferenceCollection relatedEntities = new EntityReferenceCollection();
                // Both types are lower-cased before use; new Guid throws FormatException on an id
                // that is not a valid GUID, which Run catches and reports as a message.
                relatedEntities.Add(new EntityReference(childEntityType.ToLower(), new Guid(childEntityID)));

                // Create the names that will be used for the relationship
                Relationship crmRelationship = new Relationship(relationshipType);

                // Hacky way around an edge case where a self referencing relationship won't have the default roles.
                if (string.Equals(parentEntityType, childEntityType, StringComparison.OrdinalIgnoreCase))
                {
                    // When parent and child types match, the relationship is self-referencing and
                    // has no default role, so the parent, the primary record of the association
                    // below, is marked as the referenced side; without it the association cannot
                    // tell which end each record is on.
                    crmRelationship.PrimaryEntityRole = EntityRole.Referenced;
                }

                // Create a relationship between the entities.
                orgService.Associate(parentEntityType.ToLower(), new Guid(parentEntityID), crmRelationship, relatedEntities);
            }
        }
    }
}
