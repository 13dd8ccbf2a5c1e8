/*
 * Updates one existing Dynamics CRM record from action inputs and can attach the run's documents
 * to it as notes. Run combines the connector settings with the inputs, in which an input
 * connection string replaces the settings one. It also resolves the user to impersonate, turns the
 * attribute texts into name-to-value dictionaries and calls UpdateCrmEntity. UpdateCrmEntity
 * retrieves the record, applies and saves the attributes, then attaches generated documents
 * followed by uploaded files. GetAttachmentAttributes gives each uploaded file its own slice of
 * the note attributes. AddAttributes and GetGuidofCurrency turn text values into typed CRM values
 * by reading attribute metadata from the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.UI.WebControls;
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
using System.Data.SqlClient;

namespace MicrosoftDynamicsConnector
{
    public class xRMUpdateEntityActionProvider : ActionProvider
    {
        private const string ACTION_NAME = "xRM Update Entity";

        /*
         Type and Element Guids	
        */
        private System.Guid m_ActionType = new System.Guid("8b3c5fa8-f5b4-4ace-9a5c-f73e9ac50842");
        //"xRM Update Entity"/
        private System.Guid m_SettingsType = new System.Guid("f92542ad-fbc6-4c47-92b1-de5c8b286eaa");
        //"Settings"
        private System.Guid m_SettingsElementConnectionString = new System.Guid("c3d598e5-f31c-4932-a8e1-963df12f9143");
        //"CRM Organisation Service Connection"
        private System.Guid m_SettingsElementDebugMode = new System.Guid("effe86ee-1f98-406c-bf13-32ed1efc2764");
        //"Debug Mode"
        private System.Guid m_SettingsUpdateDuplicateOnCreate = new System.Guid("F74187D3-477E-47DB-91F5-2F4BF8CAE977");
        //"Update Duplicate On Create"
        private System.Guid m_SettingsSuppressDuplicateDetection = new System.Guid("FD0E601B-716F-404F-BF08-308C9A0E7AC0");
        //"Suppress Duplicate Detection"
        private System.Guid m_SettingsForceImpersonate = new System.Guid("4312923e-40b8-4f96-b93f-585f2311f5af");
        //"Force Impersonate"
        private System.Guid m_ActionElementEntityId = new System.Guid("2a78e0b5-6dfe-47fc-8f2a-ac476858348a");
        //"Entity ID"
        private System.Guid m_ActionElementEntityName = new System.Guid("ba900688-5f64-429e-896d-d140658ff6cb");
        //"xRM Entity"
        private System.Guid m_ActionElementAttachDocuments = new System.Guid("cd47fad7-e326-433a-8149-12a5ebbe944c");
        //"Attach Documents"
        private System.Guid m_ActionElementAttachmentRelationshipName = new System.Guid("25130892-eca6-45ef-8a2e-be5c4469969e");
        //"Attachment Relationship Name"
        private System.Guid m_ActionElementEntityProperties = new System.Guid("1809c5b2-e615-4c00-b26e-c4fc4a9719a8");
        //"Entity Properties"
        private System.Guid m_ActionElementAnnotationProperties = new System.Guid("96306BFC-17FE-4CC8-BE9A-CFC1CADE30E5");
        //"Annotation Properties"
        private System.Guid m_ActionElementCrmConnectionString = new System.Guid("FD26BDF2-B2C5-4D7C-AE11-EECA19730D21");
        //"CRM Connection String"
        private System.Guid m_ActionElementImpersonateUsername = new System.Guid("619bbd5b-dc68-47b6-ad39-5d27bdf113e2");
        //"Impersonate Username"

        public xRMUpdateEntityActionProvider()
        {
            // "xRM Update Entity"
            // 8b3c5fa8-f5b4-4ace-9a5c-f73e9ac50842
            RegisterActionType(ActionTypeID(), ACTION_NAME, false);

            // 2a78e0b5-6dfe-47fc-8f2a-ac476858348a
            RegisterActionAttribute(ActionTypeID(), m_ActionElementEntityId, "Entity ID", 1, false);

            // ba900688-5f64-429e-896d-d140658ff6cb
            RegisterActionAttribute(ActionTypeID(), m_ActionElementEntityName, "xRM Entity", 1, false);

            // 1809c5b2-e615-4c00-b26e-c4fc4a9719a8
            RegisterActionAttribute(ActionTypeID(), m_ActionElementEntityProperties, "Entity Properties [1 per line]", 1, false);

            // cd47fad7-e326-433a-8149-12a5ebbe944c
            RegisterActionAttribute(ActionTypeID(), m_ActionElementAttachDocuments, "Attach Documents [true|false]", 1, false);

            // 25130892-eca6-45ef-8a2e-be5c4469969e
            RegisterActionAttribute(ActionTypeID(), m_ActionElementAttachmentRelationshipName, "Attachment Relationship Name", 1, false);

            // 96306BFC-17FE-4CC8-BE9A-CFC1CADE30E5
            RegisterActionAttribute(ActionTypeID(), m_ActionElementAnnotationProperties, "Attachment properties [1 per line]", 1, false);

            // FD26BDF2-B2C5-4D7C-AE11-EECA19730D21
            RegisterActionAttribute(ActionTypeID(), m_ActionElementCrmConnectionString, "CRM Connection String", 1, false);

            // 619bbd5b-dc68-47b6-ad39-5d27bdf113e2
            RegisterActionAttribute(ActionTypeID(), m_ActionElementImpersonateUsername, "Impersonate Username", 1, false);
        }

        /// <summary>
        /// The constructor passes this GUID to every registration, so all eight inputs belong to
        /// this action type.
        /// </summary>
        public override Guid ActionTypeID()
        {
            return m_ActionType;
        }

        /// <summary>
        /// SupportsUI returns false, so this method always throws.
        /// </summary>
        public override WebControl CustomUI(ActionProperties properties)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The result starts as Failed. Every exception, including a bad boolean in the settings
        /// or in Attach Documents, is caught and reported as a message.
        /// </summary>
        public override ActionResult Run(ActionProperties properties)
        {
            var result = new ActionResult { Result = ActionResultType.Failed };
            try
            {
                // Need to get connectionString from properties
                // We can only get connection string during run time.
                var conSettings = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(properties.BusinessUnitGuid, m_SettingsType);
                // This is the default connection string. A CRM Connection String input, when
                // present, replaces it in the loop below.
                var crmConnString = conSettings[m_SettingsElementConnectionString].ElementValue;
                var debugMode = bool.Parse(conSettings[m_SettingsElementDebugMode].ElementValue);
                // Force Impersonate must also be a valid boolean. A missing or non-boolean value
                // throws, and the run fails before any input is read.
                var forceImpersonate = bool.Parse(conSettings[m_SettingsForceImpersonate].ElementValue);
                if (debugMode) xRMCreateEntityActionProvider.AddInfoMessage("Begin Update Entity Action", properties);

                // Get the parameters
                // -----------------------------------
                string entityId = "";
                string entityName = "";
                string entityAttributes = "";
                bool attachDocs = false;
                string docRef = "";
                string annotationAttributes = string.Empty;
                string impersonateUsername = string.Empty;
                // Each input is matched by its element GUID. If the same GUID appears twice, the
                // later input overwrites the earlier one.
                foreach (ActionInput input in properties.ActionInputs)
                {
                    // Entity ID
                    if (input.ElementTypeId == m_ActionElementEntityId)
                    {
                        entityId = input.OutputValue;
                    }

                    // Entity name
                    if (input.ElementTypeId == m_ActionElementEntityName)
                    {
                        entityName = input.OutputValue;
                    }
                    else if (input.ElementTypeId == m_ActionElementEntityProperties)
                    {
                        entityAttributes = input.OutputValue;
                    }
                    else if (input.ElementTypeId == m_ActionElementAttachDocuments)
                    {
                        // An empty or non-boolean value throws right here, before the remaining
                        // inputs are read.
                        attachDocs = bool.Parse(input.OutputValue);
                    }
                    else if (input.ElementTypeId == m_ActionElementAttachmentRelationshipName)
                    {
                        docRef = input.OutputValue;
                    }
                    else if (input.ElementTypeId == m_ActionElementAnnotationProperties)
                    {
                        annotationAttributes = input.OutputValue;
                    }
                    else if (input.ElementTypeId == m_ActionElementCrmConnectionString)
                    {
                        // The settings value is replaced whenever this input is present, whatever
                        // the input holds. An empty input therefore fails the connection-string
                        // check below.
                        crmConnString = input.OutputValue;
                    }
                    else if (input.ElementTypeId == m_ActionElementImpersonateUsername)
                    {
                        impersonateUsername = input.OutputValue;
                    }
                }

                // Check the parameters
                if (string.IsNullOrEmpty(crmConnString))
                {
                    // The checks run in this order: connection string, entity name, entity ID.
                    // Only the first missing one is reported.
                    throw new ApplicationException("No Dynamics CRM connection string. Set a default in Manage before using the Dynamics action in Design.");
                }

                if (string.IsNullOrEmpty(entityName))
                {
                    throw new ApplicationException("No Dynamics CRM entity name. Check action properties in Design.");
                }

                if (string.IsNullOrEmpty(entityId))
                {
                    throw new ApplicationException("No Dynamics CRM entity ID. Check action properties in Design.");
                }

                if (forceImpersonate && string.IsNullOrWhiteSpace(impersonateUsername))
                {
                    // Example: a blank Impersonate Username with Force Impersonate set to true
                    // makes the run's own user the one impersonated. In any other case the given
                    // username, possibly empty, is passed on unchanged.
                    impersonateUsername = UserController.GetUser(properties.UserGuid).Username;
                }

                // Action parameters OK, go
                if (debugMode) xRMCreateEntityActionProvider.AddInfoMessage("Update entity " + entityName + " '" + entityId + "'", properties);

                // Both texts become dictionaries from attribute name to value, evaluated against
                // the wizard. The annotation dictionary is used only when Attach Documents is
                // true.
                var entAttributes = xRMCreateEntityActionProvider.EvaluateParameters(entityAttributes, properties.Wizard);
                var annAttributes = xRMCreateEntityActionProvider.EvaluateParameters(annotationAttributes, properties.Wizard);
                // As written, UpdateCrmEntity returns true or throws, so a failure reaches the
                // catch rather than the else branch.
                if (UpdateCrmEntity(crmConnString, debugMode, impersonateUsername, entityId, entityName, entAttributes, annAttributes, attachDocs, docRef, properties))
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
        /// Run on xRM server to update entity
        /// </summary>
        /// <param name="annotationAttributes"></param>
        /// <param name="crmConnString"></param>
        /// <param name="attachDocs"></param>
        /// <param name="docRef"></param>
        /// <param name="properties"></param>
        /// <param name="debugMode"></param>
        /// <param name="impersonateUsername"></param>
        /// <param name="entityName"></param>
        /// <param name="entityId"></param>
        /// <param name="entityAttributes"></param>
        private bool UpdateCrmEntity(string crmConnString, bool debugMode, string impersonateUsername,
                                                        string entityId, string entityName, Dictionary<string, string> entityAttributes,
                                                        Dictionary<string, string> annotationAttributes, bool attachDocs, 
                                                        string docRef, ActionProperties properties)
        {
            bool result = false;
            // One proxy, opened for the business unit and the impersonated username, serves the
            // retrieve, the update and every attachment. It is disposed when the method ends.
            using (var serviceProxy = CrmConnectionHelper.GetOrgService(crmConnString, properties.BusinessUnitGuid, impersonateUsername))
            {
                // Only the attributes being set are requested. With no attribute lines the
                // ColumnSet is empty, and the retrieve still needs the record to exist. new Guid
                // throws FormatException if entityId is not a GUID.
                ColumnSet entityColumns = new ColumnSet(entityAttributes.Keys.ToArray());

                Entity entity = serviceProxy.Retrieve(entityName.ToLower(),
                    new Guid(entityId), entityColumns);
                // With no attribute lines nothing is written to the record, and only attachments,
                // if requested, follow.
                if (entityAttributes.Count > 0)
                {
                    xRMCreateEntityActionProvider.AddAttributes(entityAttributes, properties, false, serviceProxy, entity);
                    serviceProxy.Update(entity);
                }
                // The result turns true once the update is done. An attachment that fails after
                // this point still throws out to Run, which reports Failed.
                result = true;

                if (attachDocs)
                {
                    EntityReferenceCollection relatedEntities = new EntityReferenceCollection();
                    // A named relationship (docRef) links each note to the record through this
                    // collection.
                    relatedEntities.Add(new EntityReference(entityName.ToLower(), new Guid(entityId)));

                    // All generated documents share the index-0 values. For a note attribute
                    // "A|B", every generated document's note gets "A".
                    var singleDocAnnotation = GetAttachmentAttributes(annotationAttributes, 0);

                    //Attach all generated documents
                    var generatedDocuments = properties.Documents.Where(x => properties.Wizard.Documents.FirstOrDefault(z => z.DocumentTemplateModel.DocumentGuid.Equals(x.ProjectDocumentGuid)) != null);
                    // Generated documents are those whose ProjectDocumentGuid matches the
                    // DocumentGuid of a template in the wizard's document list. This query is
                    // lazy, so it is evaluated again when enumerated here and in Except below.
                    foreach(var doc in generatedDocuments)
                    {
                        if (debugMode) xRMCreateEntityActionProvider.AddInfoMessage(String.Format("Attaching generated document '{0}'", doc.DisplayName), properties);
                        using (Stream docStream = properties.GetDocumentStream(doc))
                        using (MemoryStream tempStream = new MemoryStream())
                        {
                            // The whole document is copied into memory and sent as base64, which
                            // needs about four thirds of the file's size again for the encoded
                            // text.
                            docStream.CopyTo(tempStream);
                            // With no relationship name, the note is attached directly to the
                            // record by entity name and ID. Otherwise it is linked through the
                            // named relationship, using relatedEntities.
                            if (string.IsNullOrEmpty(docRef))
                                xRMCreateEntityActionProvider.AttachDocument(doc.DisplayName, 
                                    doc.DisplayName + doc.Extension, singleDocAnnotation, Convert.ToBase64String(tempStream.ToArray()),
                                    entityName, new Guid(entityId), serviceProxy, properties, debugMode);
                            else
                                xRMCreateEntityActionProvider.AttachDocument(doc.DisplayName, doc.DisplayName + doc.Extension, singleDocAnnotation,
                                    Convert.ToBase64String(tempStream.ToArray()), docRef, ref relatedEntities, serviceProxy, properties, debugMode);
                        }
                    }
                    // Uploaded documents are all the remaining ones, ordered by the position of
                    // the file or image upload question whose content item matches. A document
                    // with no matching question gets -1 and sorts first. OrderBy is stable, so
                    // ties keep their original order.
                    var uploadedDocuments = properties.Documents.Except(generatedDocuments)
                        .OrderBy(x => properties.Wizard.Questions
                        .FindIndex(z => IsFileUploadQuestion(z) && (z as ContentLibraryQuestion).ContentItemGuid == x.DocumentId));

                    // docIndex counts uploaded files only. The first file takes part 0 of each
                    // "|"-separated note value, the second takes part 1, and so on, whatever
                    // documents were generated.
                    int docIndex = 0;
                    foreach (var doc in uploadedDocuments)
                    {
                        if (debugMode) xRMCreateEntityActionProvider.AddInfoMessage(String.Format("Attaching uploaded file '{0}'.", doc.DisplayName), properties);
                        using (Stream docStream = properties.GetDocumentStream(doc))
                        using (MemoryStream tempStream = new MemoryStream())
                        {
                            docStream.CopyTo(tempStream);
                            if (string.IsNullOrEmpty(docRef))
                                xRMCreateEntityActionProvider.AttachDocument(doc.DisplayName, 
                                    doc.DisplayName + doc.Extension, 
                                    GetAttachmentAttributes(annotationAttributes, docIndex),
                                    Convert.ToBase64String(tempStream.ToArray()),
                                    entityName, new Guid(entityId), serviceProxy, properties, debugMode);
                            else
                                xRMCreateEntityActionProvider.AttachDocument(doc.DisplayName, doc.DisplayName + doc.Extension,
                                    GetAttachmentAttributes(annotationAttributes, docIndex), Convert.ToBase64String(tempStream.ToArray()),
                                    docRef, ref relatedEntities, serviceProxy, properties, debugMode);
                        }
                        // The index moves on only after the attach succeeds. Any failure leaves
                        // the loop by throwing.
                        docIndex++;
                    }

                }
            }

            return result;
        }

        /// <summary>
        /// Matches upload questions shown as a file or an image. Only these questions decide the
        /// order of uploaded documents.
        /// </summary>
        private static bool IsFileUploadQuestion(Question question)
        {
            return question.QuestionModel.QuestionTypeID == QuestionType.QuestionTypeEnum.Upload  &&
                (question.QuestionModel.DisplayType == QuestionDisplayType.File || question.QuestionModel.DisplayType == QuestionDisplayType.Image);
        }

        /// <summary>
        /// Gets the values for the tuples that are sent to be attached to Anotation on 
        /// </summary>
        /// <param name="attachmentAttributes"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        private Dictionary<string, string> GetAttachmentAttributes(Dictionary<string, string> attachmentAttributes, int index)
        {
            // A value containing '|' is split, and the index picks one part. A value without it
            // applies to every document. An index past the last part gives no value, so that
            // attribute is left unset.
            char delim = '|';
            // Example: with {subject: "Front|Back", category: "ID"} and index 1, the result is
            // {subject: "Back", category: "ID"}. With index 2, subject becomes null.
            return attachmentAttributes.ToDictionary(g => g.Key, g =>
                         g.Value.Contains(delim) ? g.Value.Split(delim).ElementAtOrDefault(index) : g.Value);
        }

        /// <summary>
        /// Generic code for adding values for any attribute type
        /// </summary>
        /// <param name="attributes"></param>
        /// <param name="properties"></param>
        /// <param name="debugMode"></param>
        /// <param name="serviceProxy"></param>
        /// <param name="entity"></param>
        public static void AddAttributes(Dictionary<string, string> attributes, ActionProperties properties,
                                            bool debugMode, OrganizationService serviceProxy, Entity entity)
        {
            // The attribute metadata lookup below uses this entity's logical name.
            var entityName = entity.LogicalName;
            // This single variable receives the result of every TryParse in the Owner, Customer
            // and Lookup cases across all loop iterations.
            Guid guidValue = new Guid();

            // For each non-empty attribute, one RetrieveAttributeRequest asks the server for the
            // attribute's type before the text is converted. The entity is changed in memory only.
            // Saving it is left to the caller.
            foreach (var attrib in attributes)
            {
                // Null or empty values are skipped, so an empty value cannot clear a field. For
                // text types, "{null}" writes an empty string.
                if (string.IsNullOrEmpty(attrib.Value))
                {
                    if (debugMode) xRMCreateEntityActionProvider.AddInfoMessage("Ignoring set attribute '" + attrib.Key + "' to empty value", properties);
                    continue;
                }
                // Keys are lower-cased to match logical names, so "FirstName" becomes "firstname".
                // Debug messages still show the key as given.
                var attributeName = attrib.Key.ToLower();
                string inputValue = attrib.Value;
                if (debugMode) xRMCreateEntityActionProvider.AddInfoMessage("Set attribute '" + attrib.Key + "' to value '" + inputValue + "'", properties);

                RetrieveAttributeRequest attributeRequest = new RetrieveAttributeRequest
                {
                    EntityLogicalName = entityName,
                    LogicalName = attributeName
                };

                // If this metadata call throws, the exception leaves the method, and attributes
                // set earlier in the loop stay on the entity object.
                RetrieveAttributeResponse attributeResponse = (RetrieveAttributeResponse)serviceProxy.Execute(attributeRequest);
                var attributeType = attributeResponse.AttributeMetadata.AttributeType;
                // When the metadata carries no attribute type, the raw text is stored as is.
                if (attributeType != null)
                {
                    switch (attributeType.GetValueOrDefault())
                    {
                        case AttributeTypeCode.String:
                        case AttributeTypeCode.Memo:
                        case AttributeTypeCode.EntityName:
                            // "{null}" is matched in any letter case, so "{NULL}" also writes an
                            // empty string.
                            if (inputValue.ToLower() == "{null}")
                            {
                                entity[attributeName] = "";
                            }
                            else
                            {
                                entity[attributeName] = attrib.Value; //Value is already cast as a string
                            }
                            break;
                        case AttributeTypeCode.BigInt:
                            // The Parse calls in these cases throw on text they cannot read, such
                            // as "abc" for an Integer. The exception leaves the method.
                            entity[attributeName] = long.Parse(inputValue); //Int64
                            break;
                        case AttributeTypeCode.Integer:
                            entity[attributeName] = int.Parse(inputValue); //Int32
                            break;
                        case AttributeTypeCode.Boolean:
                            entity[attributeName] = bool.Parse(inputValue); //bool
                            break;
                        case AttributeTypeCode.DateTime:
                            // DateTime, decimal and double parsing use the current culture, so a
                            // value such as "1,5" is read according to the server's regional
                            // settings.
                            entity[attributeName] = DateTime.Parse(inputValue); //DateTime
                            break;
                        case AttributeTypeCode.Decimal:
                            entity[attributeName] = decimal.Parse(inputValue); //decimal
                            break;
                        case AttributeTypeCode.Money:
                            // Example: "12.50 usd" splits into ["12.50", "usd"], which gives
                            // currency code "USD" and amount 12.50. "12.50" alone leaves the code
                            // empty.
                            string[] currencyAndAmount = inputValue.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            string currencyCode = "";
                            if (currencyAndAmount.Length > 1)
                            {
                                currencyCode = currencyAndAmount[1].ToUpper().Trim();
                            } 
                            // transactioncurrencyid is set for every Money attribute, so the last
                            // Money attribute processed decides the record's currency.
                            entity["transactioncurrencyid"] = new EntityReference("transactioncurrency", GetGuidofCurrency(serviceProxy, currencyCode));
                            // Only the first part is read as the amount. In "12.50 usd x", the "x"
                            // is ignored.
                            decimal amount = decimal.Parse(currencyAndAmount[0]);
                            entity[attributeName] = new Money(amount);
                            break;
                        case AttributeTypeCode.Double:
                            entity[attributeName] = double.Parse(inputValue); //double
                            break;
                        case AttributeTypeCode.Uniqueidentifier:
                            entity[attributeName] = new Guid(inputValue);
                            break;
                        case AttributeTypeCode.Owner:
                            // The owner is a user. An unparsable GUID becomes Guid.Empty, but only
                            // because guidValue starts empty. After an earlier successful parse, a
                            // failed TryParse still writes Guid.Empty, because the out parameter
                            // is reset.
                            Guid.TryParse(inputValue, out guidValue);
                            entity[attributeName] = new EntityReference("systemuser", guidValue);
                            break;
                        case AttributeTypeCode.Customer:
                            string entityType = "account";
                            // Example: "<guid>:contact" references a contact. "<guid>:lead" or a
                            // bare GUID references an account. Text that is not a GUID gives
                            // Guid.Empty.
                            if (inputValue.Contains(":"))
                            {
                                string parsedGuid = inputValue.Split(':')[0].Trim();
                                if (inputValue.Split(':')[1].Trim().ToLower().Equals("contact", StringComparison.OrdinalIgnoreCase))
                                {
                                    entityType = "contact";
                                }
                                Guid.TryParse(parsedGuid, out guidValue);
                            }
                            else
                            {
                                Guid.TryParse(inputValue, out guidValue);
                            }
                            entity[attributeName] = new EntityReference(entityType, guidValue);
                            break;
                        case AttributeTypeCode.Lookup:
                            // As with Owner, text that is not a GUID gives Guid.Empty here.
                            Guid.TryParse(inputValue, out guidValue);
                            // The reference targets the lookup's first target entity from the
                            // metadata.
                            entity[attributeName] = new EntityReference(((LookupAttributeMetadata)attributeResponse.AttributeMetadata).Targets[0], guidValue);
                            break;
                        case AttributeTypeCode.Picklist:
                        case AttributeTypeCode.State:
                        case AttributeTypeCode.Status:
                            // These types need the numeric option value, such as "1", not the
                            // option's label.
                            entity[attributeName] = new OptionSetValue(int.Parse(inputValue));
                            break;
                        default:
                            // Any other attribute type stores the raw string unchanged.
                            entity[attributeName] = inputValue;
                            break;
                    }
                }
                else
                {
                    entity[attributeName] = inputValue;
                }
            }
        }

        /// <summary>
        /// Looks up a transactioncurrency by its ISO code and returns the ID of the first row
        /// returned. An empty code adds no condition, so the first currency the query returns is
        /// used. With no rows, the result is Guid.Empty.
        /// </summary>
        private static Guid GetGuidofCurrency(OrganizationService serviceProxy, string currencyCode)//function to get currencyID from CRM
        {
            Guid currencyGuid = new Guid();
            FilterExpression cEqualityFilter = new FilterExpression();
            if (!string.IsNullOrEmpty(currencyCode))
            {
                cEqualityFilter.AddCondition(new ConditionExpression("isocurrencycode", ConditionOperator.Equal, currencyCode));
            }
            QueryExpression cExpression = new QueryExpression
            {
                EntityName = "transactioncurrency",
                ColumnSet = new ColumnSet("transactioncurrencyid"),
                Criteria = cEqualityFilter
            };
            var entityCollection = serviceProxy.RetrieveMultiple(cExpression).Entities;
            if (entityCollection.Count > 0)
            {
                currencyGuid = entityCollection[0].Id;
            }
            return currencyGuid;
        }
    }
}
