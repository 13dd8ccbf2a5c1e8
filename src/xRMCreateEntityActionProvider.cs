/*
 * Creates a record in a Dynamics organization service from form answers, then can attach generated
 * documents and uploaded files to it as notes. Run, or RunCached, which reads its inputs from a
 * routing option collection, first loads the business unit's connector settings as defaults.
 * Matching action inputs then override those defaults, and the method checks that a connection
 * string, an entity name and entity properties are present. The parsed attribute dictionaries go
 * to CreateCrmEntity, which fills the entity through AddAttributes and may update an existing
 * duplicate instead of creating a record. It then calls one of the two AttachDocument overloads
 * for each file. Results come back as the "Entity Id" and "Is Duplicate" outputs, and failures
 * become messages on a Failed result rather than escaping exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Model;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace MicrosoftDynamicsConnector
{
    /// <summary>
    /// Each instance registers its settings, inputs and outputs in its constructor. The Run methods
    /// read those values back by the same ids.
    /// </summary>
    public class xRMCreateEntityActionProvider : ActionProvider
    {
        /// <summary>
        /// Used both as the name of the connector settings type and as the name of the action type.
        /// </summary>
        private const string ACTION_NAME = "xRM Create Entity";
        private const string RESPONSE_OUTPUT_ENTITY_ID = "Entity Id";
        private const string RESPONSE_OUTPUT_IS_DUPLICATE = "Is Duplicate";
        /// <summary>
        /// Key of the extra request parameter added to the CreateRequest. Its value is the resolved
        /// suppress flag, so the setting or input decides whether the server runs its duplicate
        /// rules on create.
        /// </summary>
        private const string PARAMETER_SUPPRESS_DUPLICATE_DETECTION = "SuppressDuplicateDetection";

        /// <summary>
        /// Returned by ActionTypeID. Every action attribute and output below is registered against
        /// this id.
        /// </summary>
        private Guid m_ActionType = new Guid("B50C5356-42AA-47B9-87E4-13B653E29F71");
        /// <summary>
        /// Groups the business-unit settings below. Run passes this id with the business unit to
        /// fetch them, and then indexes the result by the element ids.
        /// </summary>
        private Guid m_SettingsType = new Guid("F92542AD-FBC6-4C47-92B1-DE5C8B286EAA");
        private Guid m_SettingsElementConnectionString = new Guid("C3D598E5-F31C-4932-A8E1-963DF12F9143");
        private Guid m_SettingsElementDebugMode = new Guid("EFFE86EE-1F98-406C-BF13-32ED1EFC2764");
        private Guid m_SettingsUpdateDuplicateOnCreate = new Guid("F74187D3-477E-47DB-91F5-2F4BF8CAE977");
        private Guid m_SettingsSuppressDuplicateDetection = new Guid("FD0E601B-716F-404F-BF08-308C9A0E7AC0");
        private Guid m_SettingsForceImpersonate = new Guid("4312923E-40B8-4F96-B93F-585F2311F5AF");
        private Guid m_SettingsUseCachedData = new Guid("450480C8-27D6-44DA-A883-0AD72A88E3B5");

        /// <summary>
        /// Ids of the per-action inputs. Both Run methods compare each input's ElementTypeId with
        /// these to decide which local value it sets.
        /// </summary>
        private Guid m_ActionElementEntityName = new Guid("27F592C2-EF67-49A7-8881-1A02DBC42421");
        private Guid m_ActionElementAttachDocuments = new Guid("B6555F81-D678-4B43-8E0B-5EB4F6A83E3A");
        private Guid m_ActionElementAttachmentRelationshipName = new Guid("14A265DC-D054-457F-9E2D-FA605D778756");
        private Guid m_ActionElementUpdateDuplicateOnCreate = new Guid("A3D11823-B0B9-4F2A-8D69-2F6AF3FEA80B");
        private Guid m_ActionElementSuppressDuplicateDetection = new Guid("B382B81C-2F25-441A-83F4-4AFC15107BD9");
        /// <summary>
        /// Ids under which the created record's id and the duplicate flag are returned as outputs.
        /// </summary>
        private Guid m_ActionOutputEntityId = new Guid("52FD09BB-4DB2-4D32-B906-8345A826085B");
        private Guid m_ActionElementEntityProperties = new Guid("8F06FE8D-57F3-46F9-9A07-A9120CB8B56A");
        private Guid m_ActionElementAnnotationProperties = new Guid("19B50043-580D-4DD6-9C9E-7E7630F01F6A");
        private Guid m_ActionOutputIsDuplicate = new Guid("95244574-0612-4ABF-9238-B11598AEF637");
        private Guid m_ActionElementCrmConnectionString = new Guid("51A685ED-551B-4820-9DCB-16919E752005");
        private Guid m_ActionElementImpersonateUsername = new Guid("2956DAC1-1D48-4379-9CC3-4261CD449DC4");
        private Guid m_ActionElementExecutionMode = new Guid("1DBC7788-2DAA-4FDA-8B86-F5D46451CB28");

        /// <summary>
        /// The settings type is registered before its elements, and the action type before its
        /// attributes and outputs, because each later call refers to the id registered earlier.
        /// </summary>
        public xRMCreateEntityActionProvider()
        {
            RegisterConnectorSettingsType(m_SettingsType, ACTION_NAME);
            // The connection string has no default. If neither the setting nor the action input
            // supplies one, Run stops with the "No Dynamics CRM connection string" error.
            RegisterConnectorSettingsElementType(m_SettingsElementConnectionString, m_SettingsType, "Dynamics Connection String", false, 0, null);
            // The "False" defaults are later read with bool.Parse. Any stored text other than true
            // or false, in any letter case, makes Run fail with the parse message.
            RegisterConnectorSettingsElementType(m_SettingsSuppressDuplicateDetection, m_SettingsType, "Suppress duplicate detection [True|False]", false, 3, "False");
            RegisterConnectorSettingsElementType(m_SettingsUpdateDuplicateOnCreate, m_SettingsType, "Update duplicate on create [True|False]", false, 4, "False");
            RegisterConnectorSettingsElementType(m_SettingsElementDebugMode, m_SettingsType, "Debug Mode [true|false]", false, 5, "False");
            RegisterConnectorSettingsElementType(m_SettingsForceImpersonate, m_SettingsType, "Force Impersonate [true|false]", false, 1, "False");
            RegisterConnectorSettingsElementType(m_SettingsUseCachedData, m_SettingsType, "Use cached data [true|false]", false, 2, "False");

            // The action type must exist before the attribute and output registrations that point
            // at it.
            RegisterActionType(ActionTypeID(), ACTION_NAME, false);
            RegisterActionAttribute(ActionTypeID(), m_ActionElementEntityName, "xRM Entity", 1, false);
            // The entity properties and attachment properties inputs hold one name and value per
            // line. EvaluateParameters turns this text into a dictionary.
            RegisterActionAttribute(ActionTypeID(), m_ActionElementEntityProperties, "Entity Properties [1 per line]", 1, false);
            // Parsed with bool.Parse in Run, so an empty or non-boolean value fails the whole
            // action.
            RegisterActionAttribute(ActionTypeID(), m_ActionElementAttachDocuments, "Attach Documents [true|false]", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_ActionElementAttachmentRelationshipName, "Attachment Relationship Name", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_ActionElementSuppressDuplicateDetection, "Suppress duplicate detection [True|False]", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_ActionElementUpdateDuplicateOnCreate, "Update duplicate on create [True|False]", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_ActionElementAnnotationProperties, "Attachment properties [1 per line]", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_ActionElementCrmConnectionString, "CRM Connection String", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_ActionElementImpersonateUsername, "Impersonate Username", 1, false);
            // Read with Enum.TryParse. Text that does not parse falls back to Standard instead of
            // failing.
            RegisterActionAttribute(ActionTypeID(), m_ActionElementExecutionMode, "Execution Mode [Standard|Cached]", 1, false);
            RegisterActionOutput(ActionTypeID(), m_ActionOutputEntityId, RESPONSE_OUTPUT_ENTITY_ID);
            RegisterActionOutput(ActionTypeID(), m_ActionOutputIsDuplicate, RESPONSE_OUTPUT_IS_DUPLICATE);
        }

        /// <summary>
        /// Creates one note linked to the parent record through objectid. When the attributes
        /// contain "attachmentname", each value is a pipe-separated list read by position, and only
        /// the positions whose attachmentname equals Filename produce notes. For example,
        /// attachmentname "a.pdf|b.docx" with notetext "x|y" and Filename "b.docx" creates one note
        /// with notetext "y". No note is created if nothing matches. With a dictionary from
        /// EvaluateParameters the key lookup is case-sensitive.
        /// </summary>
        public static void AttachDocument(string Subject, string Filename, Dictionary<string, string> additionalAttributes, string DocumentBody, string parentEntityType, Guid parentEntityId, OrganizationService serviceProxy, ActionProperties properties, bool debugMode)
        {
            var newAnnotation = new Entity("annotation");

            newAnnotation["subject"] = Subject;
            newAnnotation["filename"] = Filename;
            newAnnotation["documentbody"] = DocumentBody;
            newAnnotation["isdocument"] = true;
            // The parent type is lowercased to match the lowercase logical name that
            // CreateCrmEntity gives the record.
            newAnnotation["objectid"] = new EntityReference(parentEntityType.ToLower(), parentEntityId);

            if (additionalAttributes.ContainsKey("attachmentname"))
            {
                //Split using the same delimiter as we use for looped controls (|) 
                var parameters = new System.Data.DataTable();

                // One string column per attribute key, including attachmentname itself, so every
                // list can be stored side by side in the same row.
                foreach (var key in additionalAttributes.Keys)
                {
                    parameters.Columns.Add(key, typeof(string));
                }

                // Suspends notifications, index upkeep and constraint checks while the rows are
                // filled. EndLoadData below turns them back on.
                parameters.BeginLoadData();
                bool firstLoop = true;
                // The first key processed creates the rows, and every later key fills the existing
                // rows by index, adding a row for each value past the last one.
                foreach (var key in additionalAttributes.Keys)
                {
                    int i = 0;
                    // Empty segments are dropped before positions are counted. So "a||b" yields
                    // two values at positions 0 and 1, and it pairs with the other lists after
                    // that shift.
                    foreach (var value in additionalAttributes[key].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Cells that no list reached stay DBNull. Their ToString below gives an
                        // empty string, which AddAttributes then skips.
                        if (firstLoop || i >= parameters.Rows.Count)
                        {
                            var row = parameters.NewRow();
                            row[key] = value.Trim();
                            parameters.Rows.Add(row);
                        }
                        else
                        {
                            parameters.Rows[i][key] = value.Trim();
                        }

                        i++;
                    }

                    firstLoop = false;
                }

                parameters.EndLoadData();

                foreach (System.Data.DataRow row in parameters.Rows)
                {
                    // A row with no attachmentname value reads as an empty string and so matches
                    // only an empty Filename.
                    string name = row["attachmentname"].ToString();
                    // Exact ordinal comparison. CreateCrmEntity passes DisplayName plus Extension,
                    // so list entries must include the extension.
                    if (name == Filename)
                    {
                        var thisAttributes = new Dictionary<string, string>();
                        foreach (System.Data.DataColumn column in parameters.Columns)
                        {
                            // attachmentname only selects the row and is not written to the note
                            // as an attribute.
                            if (column.ColumnName != "attachmentname")
                            {
                                thisAttributes.Add(column.ColumnName, row[column.ColumnName].ToString());
                            }
                        }

                        //add additional attributes
                        AddAttributes(thisAttributes, properties, debugMode, serviceProxy, newAnnotation);

                        // The same annotation entity is passed on each match, so attributes set
                        // for an earlier matching row stay on it unless a later row overwrites
                        // them. Its id is cleared, so each match creates a note of its own.
                        newAnnotation.Id = Guid.Empty;
                        newAnnotation.Id = serviceProxy.Create(newAnnotation);
                    }
                }
            }
            else
            {
                //add additional attributes
                AddAttributes(additionalAttributes, properties, debugMode, serviceProxy, newAnnotation);

                // Without attachmentname, every attribute is applied as given, pipes included, to
                // a single note.
                newAnnotation.Id = serviceProxy.Create(newAnnotation);
            }
        }

        /// <summary>
        /// Creates the note without objectid and then links it through the named relationship with
        /// Associate. relatedEntities holds the target record and is not reassigned here.
        /// </summary>
        public static void AttachDocument(string Subject, string Filename, Dictionary<string, string> additionalAttributes, string DocumentBody, string RelationshipName, ref EntityReferenceCollection relatedEntities, OrganizationService serviceProxy, ActionProperties properties, bool debugMode)
        {
            var newAnnotation = new Entity("annotation");
            newAnnotation["subject"] = Subject;
            newAnnotation["filename"] = Filename;
            newAnnotation["documentbody"] = DocumentBody;
            newAnnotation["isdocument"] = true;

            //add additional attributes
            AddAttributes(additionalAttributes, properties, debugMode, serviceProxy, newAnnotation);

            // The note must exist before Associate, because the association needs its id.
            newAnnotation.Id = serviceProxy.Create(newAnnotation);

            // The name must be a relationship between annotation and the target entity. If the
            // service rejects it, the fault propagates to the Run method's catch.
            Relationship relationship = new Relationship(RelationshipName);

            serviceProxy.Associate("annotation",
                newAnnotation.Id,
                relationship,
                relatedEntities);
        }

        /// <summary>
        /// Builds an attribute dictionary from multiline text. Any value equal to
        /// "[intelledoxanswerfile]", ignoring case, is replaced by the wizard serialised with
        /// AnswerFileFormat.MasterVersion. If the extracted pairs repeat a key, ToDictionary
        /// throws, and Run reports that as a failure.
        /// </summary>
        public static Dictionary<string, string> EvaluateParameters(string processedParams, WizardSession wizard)
        {
            return MultilineParameters.ExtractParameters(processedParams).ToDictionary(x => x.Key, x => x.Value.ToLower().Equals("[intelledoxanswerfile]") ? wizard.WizardToString(AnswerFileFormat.MasterVersion) : x.Value);
        }

        public override Guid ActionTypeID()
        {
            return m_ActionType;
        }

        /// <summary>
        /// Resolves settings and inputs, validates them, and either defers to cached execution or
        /// creates the record and returns its id and duplicate flag.
        /// </summary>
        public override ActionResult Run(ActionProperties properties)
        {
            // Starts as Failed, so every path that does not reach one of the explicit success
            // assignments reports failure.
            var result = new ActionResult() { Result = ActionResultType.Failed };
            // Declared outside the try so the fault handler can still report a duplicate seen
            // before the fault was rethrown.
            bool isDuplicate = false;

            try
            {
                // Settings come from the business unit, not the user. The connection string
                // fetched here is only a default that an action input may replace.
                var settings = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(properties.BusinessUnitGuid, m_SettingsType);
                string crmConnString = settings[m_SettingsElementConnectionString].ElementValue;
                // bool.Parse throws on non-boolean text. The general catch turns that into a
                // failure message.
                bool debugMode = bool.Parse(settings[m_SettingsElementDebugMode].ElementValue);
                bool forceImpersonate = bool.Parse(settings[m_SettingsForceImpersonate].ElementValue);

                //Defaults from settings
                bool suppressDuplicateDetection = bool.Parse(settings[m_SettingsSuppressDuplicateDetection].ElementValue);
                bool updateDuplicate = bool.Parse(settings[m_SettingsUpdateDuplicateOnCreate].ElementValue);

                if (debugMode)
                {
                    AddInfoMessage("Begin Create Entity Action", properties);
                    AddInfoMessage($"Suppress duplicate detection setting is '{suppressDuplicateDetection}'", properties);
                    AddInfoMessage($"Update duplicates on create setting is '{updateDuplicate}'", properties);
                }

                //default values before being overridden by the properties
                string entityName = string.Empty;
                string entityProperties = string.Empty;
                bool attachDocuments = false;
                string attachmentRelationshipName = string.Empty;
                string attachmentProperties = string.Empty;
                // The override variables start from the setting values, so a setting is replaced
                // only when its input is present.
                bool suppressDuplicateDetectionOverride = suppressDuplicateDetection;
                bool updateDuplicateOverride = updateDuplicate;
                string impersonateUsername = string.Empty;
                xRMCachedExecutionAction.ConnectorExecutionMode executionMode = xRMCachedExecutionAction.ConnectorExecutionMode.Standard;
                var outputValues = new List<ActionOutput>();

                // Inputs are matched by element id. If an id appears twice, the later input wins.
                // Inputs with other ids are ignored.
                foreach (ActionInput item in properties.ActionInputs)
                {
                    if (item.ElementTypeId == m_ActionElementEntityName)
                    {
                        entityName = item.OutputValue;
                    }
                    else if (item.ElementTypeId == m_ActionElementEntityProperties)
                    {
                        entityProperties = item.OutputValue;
                    }
                    else if (item.ElementTypeId == m_ActionElementAttachDocuments)
                    {
                        attachDocuments = bool.Parse(item.OutputValue);
                    }
                    else if (item.ElementTypeId == m_ActionElementAttachmentRelationshipName)
                    {
                        attachmentRelationshipName = item.OutputValue;
                    }
                    else if (item.ElementTypeId == m_ActionElementAnnotationProperties)
                    {
                        attachmentProperties = item.OutputValue;
                    }
                    else if (item.ElementTypeId == m_ActionElementSuppressDuplicateDetection)
                    {
                        suppressDuplicateDetectionOverride = bool.Parse(item.OutputValue);
                    }
                    else if (item.ElementTypeId == m_ActionElementUpdateDuplicateOnCreate)
                    {
                        updateDuplicateOverride = bool.Parse(item.OutputValue);
                    }
                    else if (item.ElementTypeId == m_ActionElementCrmConnectionString)
                    {
                        crmConnString = item.OutputValue;
                    }
                    else if (item.ElementTypeId == m_ActionElementImpersonateUsername)
                    {
                        impersonateUsername = item.OutputValue;
                    }
                    else if (item.ElementTypeId == m_ActionElementExecutionMode)
                    {
                        // The generic Enum.TryParse used here is case-sensitive, so "cached" in
                        // lowercase falls back to Standard.
                        if (!Enum.TryParse(item.OutputValue, out executionMode))
                        {
                            executionMode = xRMCachedExecutionAction.ConnectorExecutionMode.Standard;
                        }
                    }
                }

                // The running user's name is used only when the setting forces impersonation and
                // no username came from the inputs.
                if (forceImpersonate && string.IsNullOrWhiteSpace(impersonateUsername))
                {
                    impersonateUsername = UserController.GetUser(properties.UserGuid).Username;
                }

                if (debugMode)
                {
                    AddInfoMessage($"Create entity '{entityName}'", properties);
                    AddInfoMessage(string.Format("Suppress duplicate detection is '{0}'", suppressDuplicateDetectionOverride), properties);
                    AddInfoMessage(string.Format("Update duplicates on create is '{0}'", updateDuplicateOverride), properties);
                }

                //required values
                if (string.IsNullOrEmpty(crmConnString))
                {
                    throw new ApplicationException("No Dynamics CRM connection string. Set a default in Manage before using the Dynamics action in Design.");
                }

                if (string.IsNullOrEmpty(entityName))
                {
                    throw new ApplicationException("No Dynamics CRM entity name. Check action properties in Design.");
                }

                if (string.IsNullOrEmpty(entityProperties))
                {
                    throw new ApplicationException("No Dynamics CRM entity properties. Check action properties in Design.");
                }

                // In cached mode the properties are handed to xRMCachedExecutionAction.CacheAction
                // and Success is returned with no outputs. No record is created in this call.
                if (executionMode == xRMCachedExecutionAction.ConnectorExecutionMode.Cached)
                {
                    xRMCachedExecutionAction.CacheAction(properties);
                    result.Result = ActionResultType.Success;
                    return result;
                }

                // Answer-file placeholders are resolved here, before any service call.
                var entityAttributes = EvaluateParameters(entityProperties, properties.Wizard);
                var attachmentAttributes = EvaluateParameters(attachmentProperties, properties.Wizard);

                // The output is created first, and its value is filled in only after
                // CreateCrmEntity returns.
                var idOutput = new ActionOutput()
                {
                    ID = m_ActionOutputEntityId,
                    Name = RESPONSE_OUTPUT_ENTITY_ID
                };

                // isDuplicate is an out argument and is written by reference. When CreateCrmEntity
                // sets it and then rethrows the duplicate fault, the fault handler below still
                // sees true.
                Guid createdGuid = CreateCrmEntity(properties.BusinessUnitGuid, crmConnString, entityName, entityAttributes, attachDocuments, attachmentRelationshipName, properties, debugMode, impersonateUsername, attachmentAttributes, suppressDuplicateDetectionOverride, updateDuplicateOverride, out isDuplicate);

                // After the duplicate-update path this is the id of the existing record that was
                // updated, not of a new one.
                idOutput.Value = createdGuid.ToString();
                outputValues.Add(idOutput);
                // bool.ToString produces "True" or "False".
                outputValues.Add(new ActionOutput() {
                    ID = m_ActionOutputIsDuplicate,
                    Name = RESPONSE_OUTPUT_IS_DUPLICATE,
                    Value = isDuplicate.ToString()
                });

                result.Outputs = outputValues;
                result.Result = ActionResultType.Success;
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                // A service fault returns only the Is Duplicate output. It is "True" when the
                // fault was a duplicate that was not updated, and there is no Entity Id.
                result.Outputs = new List<ActionOutput>()
                {
                    new ActionOutput()
                    {
                        ID = m_ActionOutputIsDuplicate,
                        Name = RESPONSE_OUTPUT_IS_DUPLICATE,
                        Value = isDuplicate.ToString()
                    }
                };
                properties.AddMessage(e.Message);
                result.Result = ActionResultType.Failed;
            }
            catch (Exception ex)
            {
                properties.AddMessage(ex.Message);
                result.Result = ActionResultType.Failed;
            }

            return result;
        }

        /// <summary>
        /// Tells the host that this provider runs server-side. It has no designer UI of its own.
        /// </summary>
        public override bool SupportsRun()
        {
            return true;
        }

        public override bool SupportsUI()
        {
            return false;
        }
        
        /// <summary>
        /// Same steps as Run, but the inputs come from actionInputs. It has no cached-mode return,
        /// so a successful pass always reaches CreateCrmEntity.
        /// </summary>
        public ActionResult RunCached(ActionProperties properties, RoutingOptionCollection actionInputs)
        {
            // Starts as Failed for the same reason as in Run.
            var result = new ActionResult() { Result = ActionResultType.Failed };
            bool isDuplicate = false;

            try
            {
                // Settings are read from the business unit exactly as in Run.
                var settings = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(properties.BusinessUnitGuid, m_SettingsType);
                string crmConnString = settings[m_SettingsElementConnectionString].ElementValue;
                bool debugMode = bool.Parse(settings[m_SettingsElementDebugMode].ElementValue);
                bool forceImpersonate = bool.Parse(settings[m_SettingsForceImpersonate].ElementValue);

                //Defaults from settings
                bool suppressDuplicateDetection = bool.Parse(settings[m_SettingsSuppressDuplicateDetection].ElementValue);
                bool updateDuplicate = bool.Parse(settings[m_SettingsUpdateDuplicateOnCreate].ElementValue);

                if (debugMode)
                {
                    AddInfoMessage("Begin Create Entity Action", properties);
                    AddInfoMessage($"Suppress duplicate detection setting is '{suppressDuplicateDetection}'", properties);
                    AddInfoMessage($"Update duplicates on create setting is '{updateDuplicate}'", properties);
                }

                //default values before being overridden by the properties
                string entityName = string.Empty;
                string entityProperties = string.Empty;
                bool attachDocuments = false;
                string attachmentRelationshipName = string.Empty;
                string attachmentProperties = string.Empty;
                // The overrides start from the setting values, as in Run.
                bool suppressDuplicateDetectionOverride = suppressDuplicateDetection;
                bool updateDuplicateOverride = updateDuplicate;
                string impersonateUsername = string.Empty;
                xRMCachedExecutionAction.ConnectorExecutionMode executionMode = xRMCachedExecutionAction.ConnectorExecutionMode.Standard;
                var outputValues = new List<ActionOutput>();

                // Each routing option is matched by ElementTypeId against the same ids that Run
                // uses.
                foreach (var item in actionInputs)
                {
                    if (item.ElementTypeId == m_ActionElementEntityName)
                    {
                        entityName = item.OutputValue;
                    }
                    else if (item.ElementTypeId == m_ActionElementEntityProperties)
                    {
                        entityProperties = item.OutputValue;
                    }
                    else if (item.ElementTypeId == m_ActionElementAttachDocuments)
                    {
                        attachDocuments = bool.Parse(item.OutputValue);
                    }
                    else if (item.ElementTypeId == m_ActionElementAttachmentRelationshipName)
                    {
                        attachmentRelationshipName = item.OutputValue;
                    }
                    else if (item.ElementTypeId == m_ActionElementAnnotationProperties)
                    {
                        attachmentProperties = item.OutputValue;
                    }
                    else if (item.ElementTypeId == m_ActionElementSuppressDuplicateDetection)
                    {
                        suppressDuplicateDetectionOverride = bool.Parse(item.OutputValue);
                    }
                    else if (item.ElementTypeId == m_ActionElementUpdateDuplicateOnCreate)
                    {
                        updateDuplicateOverride = bool.Parse(item.OutputValue);
                    }
                    else if (item.ElementTypeId == m_ActionElementCrmConnectionString)
                    {
                        crmConnString = item.OutputValue;
                    }
                    else if (item.ElementTypeId == m_ActionElementImpersonateUsername)
                    {
                        impersonateUsername = item.OutputValue;
                    }
                    else if (item.ElementTypeId == m_ActionElementExecutionMode)
                    {
                        if (!Enum.TryParse(item.OutputValue, out executionMode))
                        {
                            executionMode = xRMCachedExecutionAction.ConnectorExecutionMode.Standard;
                        }
                    }
                }

                // Applies the same forced-impersonation fallback as Run.
                if (forceImpersonate && string.IsNullOrWhiteSpace(impersonateUsername))
                {
                    impersonateUsername = UserController.GetUser(properties.UserGuid).Username;
                }

                if (debugMode)
                {
                    AddInfoMessage($"Create entity '{entityName}'", properties);
                    AddInfoMessage(string.Format("Suppress duplicate detection is '{0}'", suppressDuplicateDetectionOverride), properties);
                    AddInfoMessage(string.Format("Update duplicates on create is '{0}'", updateDuplicateOverride), properties);
                }

                //required values
                if (string.IsNullOrEmpty(crmConnString))
                {
                    throw new ApplicationException("No Dynamics CRM connection string. Set a default in Manage before using the Dynamics action in Design.");
                }

                if (string.IsNullOrEmpty(entityName))
                {
                    throw new ApplicationException("No Dynamics CRM entity name. Check action properties in Design.");
                }

                if (string.IsNullOrEmpty(entityProperties))
                {
                    throw new ApplicationException("No Dynamics CRM entity properties. Check action properties in Design.");
                }

                var entityAttributes = EvaluateParameters(entityProperties, properties.Wizard);
                var attachmentAttributes = EvaluateParameters(attachmentProperties, properties.Wizard);

                var idOutput = new ActionOutput()
                {
                    ID = m_ActionOutputEntityId,
                    Name = RESPONSE_OUTPUT_ENTITY_ID
                };

                // isDuplicate is passed by reference, so the fault handler below reports it, as in
                // Run.
                Guid createdGuid = CreateCrmEntity(properties.BusinessUnitGuid, crmConnString, entityName, entityAttributes, attachDocuments, attachmentRelationshipName, properties, debugMode, impersonateUsername, attachmentAttributes, suppressDuplicateDetectionOverride, updateDuplicateOverride, out isDuplicate);

                idOutput.Value = createdGuid.ToString();
                outputValues.Add(idOutput);
                outputValues.Add(new ActionOutput()
                {
                    ID = m_ActionOutputIsDuplicate,
                    Name = RESPONSE_OUTPUT_IS_DUPLICATE,
                    Value = isDuplicate.ToString()
                });

                result.Outputs = outputValues;
                result.Result = ActionResultType.Success;
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                // A service fault returns only the duplicate flag, as in Run.
                result.Outputs = new List<ActionOutput>()
                {
                    new ActionOutput()
                    {
                        ID = m_ActionOutputIsDuplicate,
                        Name = RESPONSE_OUTPUT_IS_DUPLICATE,
                        Value = isDuplicate.ToString()
                    }
                };
                properties.AddMessage(e.Message);
                result.Result = ActionResultType.Failed;
            }
            catch (Exception ex)
            {
                properties.AddMessage(ex.Message);
                result.Result = ActionResultType.Failed;
            }

            return result;
        }

        /// <summary>
        /// Uses one service connection for the create, the optional duplicate lookup and update,
        /// and every note. Returns the id of the created or updated record. Faults other than a
        /// handled duplicate propagate to the caller with isDuplicate already set.
        /// </summary>
        private Guid CreateCrmEntity(Guid businessUnit, string crmConnString, string entityName, Dictionary<string, string> entityAttributes, bool attachDocuments, string attachmentRelationshipName, ActionProperties properties, bool debugMode, string impersonateUsername, Dictionary<string, string> attachmentProperties, bool suppressDuplicateDetection, bool updateDuplicate, out bool isDuplicate)
        {
            isDuplicate = false;
            Guid newEntityGuid = Guid.Empty;
            FaultException<OrganizationServiceFault> duplicateFault = null;
            // The connection is disposed when the block exits, including when an exception leaves
            // it.
            using (var serviceProxy = CrmConnectionHelper.GetOrgService(crmConnString, businessUnit, impersonateUsername))
            {
                // Logical names are lowercase. AddAttributes uses this LogicalName for every
                // metadata lookup.
                var newEntity = new Entity(entityName.ToLower());

                //add additional attributes
                AddAttributes(entityAttributes, properties, debugMode, serviceProxy, newEntity);

                // An explicit CreateRequest is used instead of Create so the extra parameter can
                // be attached.
                var request = new CreateRequest()
                {
                    Target = newEntity,
                };
                // With true the server skips duplicate rules. With false, a match fails the create
                // with a fault, which the catch below inspects.
                request.Parameters.Add(PARAMETER_SUPPRESS_DUPLICATE_DETECTION, suppressDuplicateDetection);

                try
                {
                    newEntityGuid = ((CreateResponse)serviceProxy.Execute(request)).id;
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    if (debugMode)
                    {
                        AddInfoMessage($"OrganizationServiceFault error: {ex.Message}", properties);
                    }

                    // Duplicates are recognised only by the fault text containing "duplicate". Any
                    // other fault is rethrown.
                    if (ex.Message.ToLower().Contains("duplicate"))
                    {
                        if (debugMode)
                        {
                            AddInfoMessage($"Failed to create because duplicate already exists: {ex.Message}", properties);
                        }
                        isDuplicate = true; // flag there was a duplicate detected
                        // Kept so the original fault can be thrown again if the duplicate lookup
                        // finds nothing.
                        duplicateFault = ex;

                        // if nothing is to be done with the duplicate (eg update) then rethrow the exception
                        if (!updateDuplicate) {
                            // A plain throw keeps the original stack. The caller still sees
                            // isDuplicate as true through the out argument.
                            throw;
                        }
                    }
                    else
                    {
                        throw;
                    }
                } 

                // if duplicate was detected and configured to check in crm; then retrieve the data and update with the retrieved entity where an update is proposed
                if (isDuplicate && updateDuplicate)
                {
                    // Matches on the attributes already set for the failed create. Only the first
                    // page of at most 50 results is requested, and only its first entry is used.
                    var duplicateRequest = new RetrieveDuplicatesRequest()
                    {
                            BusinessEntity = newEntity,
                            MatchingEntityName = newEntity.LogicalName,
                            PagingInfo = new PagingInfo
                            {
                                PageNumber = 1,
                                Count = 50
                            }
                    };
                    if (debugMode)
                    {
                        AddInfoMessage("Requesting duplicates", properties);
                    }

                    var duplicateResponse = (RetrieveDuplicatesResponse)serviceProxy.Execute(duplicateRequest);
                    if (debugMode)
                    {
                        AddInfoMessage($"There are {duplicateResponse.DuplicateCollection.Entities.Count} duplicates", properties);
                    }
                    // With no match there is nothing to update, and the duplicate fault stands.
                    if (duplicateResponse.DuplicateCollection.Entities.Count == 0)
                    {
                        throw duplicateFault;
                    }
                    // When several records match, only the first one returned is updated, and the
                    // others are left unchanged.
                    newEntityGuid = duplicateResponse.DuplicateCollection.Entities[0].Id;
                    // Update needs the id. Every attribute from the form then overwrites the
                    // matching record's values.
                    newEntity.Id = newEntityGuid;
                    if (debugMode)
                    {
                        AddInfoMessage($"Updating entity {newEntity.Id}", properties);
                    }
                    // this will perform an update based on the retrieved detected duplicate id
                    serviceProxy.Update(newEntity); 
                } else if (debugMode)
                {
                    // Only the create path logs here. The update path has already logged its own
                    // messages.
                    AddInfoMessage("Created Entity '" + entityName + "' with id '" + newEntityGuid.ToString() + "'", properties);
                }

                // Notes go to newEntityGuid, so after a duplicate update they attach to the
                // existing record.
                if (attachDocuments)
                {
                    // A named relationship links each note to the new record through Associate.
                    var relatedEntities = new EntityReferenceCollection { new EntityReference(entityName.ToLower(), newEntityGuid) };
                    // Find attached documents in the document set
                    IEnumerable<Document> attachedDocuments = properties.Documents.Where(x => properties.Wizard.Documents.FirstOrDefault(z => z.DocumentTemplateModel.DocumentGuid.Equals(x.ProjectDocumentGuid)) != null);
                    foreach (Document document in attachedDocuments)
                    {
                        if (debugMode)
                        {
                            AddInfoMessage(string.Format("Attaching generated document '{0}'", document.DisplayName), properties);
                        }
                        // The whole stream is copied into memory because documentbody takes the
                        // file as one Base64 string.
                        using (System.IO.Stream docStream = properties.GetDocumentStream(document))
                        {
                            using (var memoryStream = new System.IO.MemoryStream())
                            {
                                docStream.CopyTo(memoryStream);
                                // An empty relationship name links through objectid. Otherwise the
                                // note is associated through the named relationship.
                                if (string.IsNullOrEmpty(attachmentRelationshipName))
                                    AttachDocument(document.DisplayName, document.DisplayName + document.Extension, attachmentProperties, Convert.ToBase64String(memoryStream.ToArray()), entityName, newEntityGuid, serviceProxy, properties, debugMode);
                                else
                                    AttachDocument(document.DisplayName, document.DisplayName + document.Extension, attachmentProperties, Convert.ToBase64String(memoryStream.ToArray()), attachmentRelationshipName, ref relatedEntities, serviceProxy, properties, debugMode);
                            }
                        }
                    }

                    // Find uploaded files in the document set (not explicit file upload document questions)
                    var uploadedFiles = properties.Documents.Except(attachedDocuments).OrderBy(x => properties.Wizard.Questions.FindIndex(z => IsFileUploadQuestion(z) && ((ContentLibraryQuestion)z).ContentItemGuid == x.DocumentId));
                    // Everything not generated is treated as an upload, ordered by the index of
                    // the file-upload question whose ContentItemGuid equals DocumentId. FindIndex
                    // gives -1 when no question matches, so such files come first. OrderBy is
                    // stable, so ties keep the original order.
                    foreach (Document file in uploadedFiles)
                    {
                        if (debugMode)
                        {
                            AddInfoMessage(string.Format("Attaching uploaded file '{0}'.", file.DisplayName), properties);
                        }
                        // Read in full and encoded as Base64, as for the generated documents.
                        using (System.IO.Stream fileStream = properties.GetDocumentStream(file))
                        {
                            using (var memoryStream = new System.IO.MemoryStream())
                            {
                                fileStream.CopyTo(memoryStream);
                                // Uses the same choice of overload as for the generated documents.
                                if (string.IsNullOrEmpty(attachmentRelationshipName))
                                    AttachDocument(file.DisplayName, file.DisplayName + file.Extension, attachmentProperties, Convert.ToBase64String(memoryStream.ToArray()), entityName, newEntityGuid, serviceProxy, properties, debugMode);
                                else
                                    AttachDocument(file.DisplayName, file.DisplayName + file.Extension, attachmentProperties, Convert.ToBase64String(memoryStream.ToArray()), attachmentRelationshipName, ref relatedEntities, serviceProxy, properties, debugMode);
                            }
                        }
                    }
                }
            }
            // Guid.Empty cannot be returned on success, because both the create and the duplicate
            // paths either set the id or throw.
            return newEntityGuid;
        }

        /// <summary>
        /// True only for FilePoster questions shown as FileUpload or File. The cast to
        /// ContentLibraryQuestion in the ordering runs only after this returns true.
        /// </summary>
        private static bool IsFileUploadQuestion(Question question)
        {
            return question.QuestionModel.QuestionTypeID == QuestionType.QuestionTypeEnum.FilePoster
                && (question.QuestionModel.DisplayType == QuestionDisplayType.FileUpload || question.QuestionModel.DisplayType == QuestionDisplayType.File);
        }

        /// <summary>
        /// Sets each non-empty pair on the entity after one RetrieveAttributeRequest per attribute.
        /// The metadata type decides how the text is converted. An unknown attribute name makes the
        /// service fault, and a text that does not parse throws a format error. Both end the action
        /// as Failed.
        /// </summary>
        public static void AddAttributes(Dictionary<string, string> attributes, ActionProperties properties, bool debugMode, OrganizationService serviceProxy, Entity entity)
        {
            var entityName = entity.LogicalName;

            Guid tempGuid;

            foreach (var pair in attributes)
            {
                // Null or empty values are never written, so a field can only be blanked through
                // the "{null}" marker for string-like types.
                if (string.IsNullOrEmpty(pair.Value))
                {
                    if (debugMode)
                    {
                        AddInfoMessage("Ignoring set attribute '" + pair.Key + "' to empty value", properties);
                    }
                }
                else
                {
                    // Attribute logical names are lowercase, so keys may be given in any case.
                    var attributeName = pair.Key.ToLower();
                    var attributeValue = pair.Value;

                    if (debugMode)
                    {
                        AddInfoMessage("Set attribute '" + pair.Key + "' to value '" + attributeValue + "'", properties);
                    }

                    var attributeRequest = new RetrieveAttributeRequest
                    {
                        EntityLogicalName = entityName,
                        LogicalName = attributeName
                    };
                    var response = (RetrieveAttributeResponse)serviceProxy.Execute(attributeRequest);

                    var attributeType = response.AttributeMetadata.AttributeType;
                    if (attributeType.HasValue)
                    {
                        switch (attributeType.Value)
                        {
                            case AttributeTypeCode.String:
                            case AttributeTypeCode.Memo:
                            case AttributeTypeCode.EntityName:
                                // "{null}" in any case stores an empty string instead of the
                                // marker text.
                                if (attributeValue.ToLower() == "{null}")
                                {
                                    entity[attributeName] = "";
                                }
                                else
                                {
                                    entity[attributeName] = pair.Value;
                                }
                                break;
                            case AttributeTypeCode.BigInt:
                                // The numeric, boolean and date parses use the current culture
                                // where it applies, and throw on text they cannot read.
                                entity[attributeName] = long.Parse(attributeValue);
                                break;
                            case AttributeTypeCode.Integer:
                                entity[attributeName] = int.Parse(attributeValue);
                                break;
                            case AttributeTypeCode.Boolean:
                                entity[attributeName] = bool.Parse(attributeValue);
                                break;
                            case AttributeTypeCode.DateTime:
                                entity[attributeName] = DateTime.Parse(attributeValue);
                                break;
                            case AttributeTypeCode.Decimal:
                                entity[attributeName] = decimal.Parse(attributeValue);
                                break;
                            case AttributeTypeCode.Money:
                                // The value is split on spaces. For "12.50 aud" the parts are
                                // "12.50" and "aud", giving currency code "AUD" and amount 12.50.
                                // With "12.50" alone the code stays empty.
                                var currencyParts = attributeValue.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                string currencyCode = "";
                                if (currencyParts.Length > 1)
                                {
                                    currencyCode = currencyParts[1].ToUpper().Trim();
                                }
                                // Set the currency used, required for money attribute
                                entity["transactioncurrencyid"] = new EntityReference("transactioncurrency", GetGuidofCurrency(serviceProxy, currencyCode));
                                var moneyAmount = decimal.Parse(currencyParts[0]);
                                entity[attributeName] = new Money(moneyAmount);
                                break;
                            case AttributeTypeCode.Double:
                                entity[attributeName] = double.Parse(attributeValue);
                                break;
                            case AttributeTypeCode.Uniqueidentifier:
                                entity[attributeName] = new Guid(attributeValue);
                                break;
                            case AttributeTypeCode.Owner:
                                // The owner is a user. An unparsable id leaves tempGuid as
                                // Guid.Empty, so the reference points at the empty id instead of
                                // failing.
                                Guid.TryParse(attributeValue, out tempGuid);
                                entity[attributeName] = new EntityReference("systemuser", tempGuid);
                                break;
                            case AttributeTypeCode.Customer:
                                // "id:contact", in any case, targets contact. "id:anything-else"
                                // and a bare id both target account.
                                string customerEntityCode = "account";
                                if (attributeValue.Contains(":"))
                                {
                                    var customerId = attributeValue.Split(':')[0].Trim();
                                    if (attributeValue.Split(':')[1].Trim().ToLower().Equals("contact", StringComparison.OrdinalIgnoreCase))
                                    {
                                        customerEntityCode = "contact";
                                    }
                                    // TryParse sets Guid.Empty on failure, so a value left in
                                    // tempGuid by an earlier attribute never carries over.
                                    Guid.TryParse(customerId, out tempGuid);
                                }
                                else
                                {
                                    Guid.TryParse(attributeValue, out tempGuid);
                                }
                                entity[attributeName] = new EntityReference(customerEntityCode, tempGuid);
                                break;
                            case AttributeTypeCode.Lookup:
                                // An unparsable id becomes Guid.Empty, as in the owner case.
                                Guid.TryParse(attributeValue, out tempGuid);
                                // The reference targets the lookup's first target entity in the
                                // metadata.
                                entity[attributeName] = new EntityReference(((LookupAttributeMetadata)response.AttributeMetadata).Targets[0], tempGuid);
                                break;
                            case AttributeTypeCode.Picklist:
                            case AttributeTypeCode.State:
                            case AttributeTypeCode.Status:
                                // The value must be the numeric option code, such as "100000001",
                                // not the option label.
                                entity[attributeName] = new OptionSetValue(int.Parse(attributeValue));
                                break;
                            default:
                                // Types with no case above receive the raw text unchanged.
                                entity[attributeName] = attributeValue;
                                break;
                        }
                    }
                    else
                    {
                        // When the metadata gives no type, the raw text is stored.
                        entity[attributeName] = attributeValue;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the id of the first transactioncurrency whose ISO code equals currencyCode, or
        /// of the first currency returned when the code is empty. No order is set, so the server
        /// decides which row comes first. With no rows it returns Guid.Empty.
        /// </summary>
        private static Guid GetGuidofCurrency(OrganizationService serviceProxy, string currencyCode)
        {
            Guid currencyId = new Guid();
            FilterExpression filtExp = new FilterExpression();
            if (!string.IsNullOrEmpty(currencyCode))
            {
                filtExp.AddCondition(new ConditionExpression("isocurrencycode", ConditionOperator.Equal, currencyCode));
            }

            QueryExpression queryCurrency = new QueryExpression()
            {
                EntityName = "transactioncurrency",
                ColumnSet = new ColumnSet("transactioncurrencyid"),
                Criteria = filtExp
            };

            var currencyCollection = serviceProxy.RetrieveMultiple(queryCurrency);
            // With no match, the all-zero id from initialisation is returned.
            if (currencyCollection.Entities.Count > 0)
            {
                currencyId = currencyCollection.Entities[0].Id;
            }

            return currencyId;
        }

        /// <summary>
        /// Prefixes the running action's name and adds the text to the wizard's messages at Info
        /// level.
        /// </summary>
        public static void AddInfoMessage(string message, ActionProperties properties)
        {
            properties.Wizard.AddMessage(new Message(properties.Action.ActionModel.Name + ": " + message, MessageLevel.Info));
        }
    }
}
