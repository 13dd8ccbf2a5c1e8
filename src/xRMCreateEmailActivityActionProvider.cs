/*
 * Creates a Dynamics CRM email activity linked to an existing record, and can attach the documents
 * produced by the current run to that email. The constructor registers the action type, its inputs
 * and a single output with the base provider, all keyed by the GUID fields. Run then reads the
 * business unit's connector settings and parses the inputs into sender and recipient party
 * collections and scalar fields. It validates them, opens an organization service, creates the
 * email, creates one attachment record per document when asked, and returns the new email id as
 * the output. Any exception along the way is caught, its message is added to the action
 * properties, and the result is Failed.
 */
using Intelledox.Action;
using Intelledox.QAWizard.Design;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.IO;
using Microsoft.Xrm.Client.Services;

namespace MicrosoftDynamicsConnector
{
    /// <summary>
    /// Debug messages are written through xRMCreateEntityActionProvider.AddInfoMessage, so this
    /// provider relies on that class as well as CrmConnectionHelper.
    /// </summary>
    public class xRMCreateEmailActivityActionProvider : ActionProvider
    {

        private const String ACTION_NAME = "xRM Create Email Activity Action";
        /// <summary>
        /// The same constant names the registered output and the output value built in Run, so the
        /// two always match.
        /// </summary>
        private const String RESPONSE_OUTPUT = "Entity Id";
        /// <summary>
        /// Returned by ActionTypeID and passed as the first argument of every registration in the
        /// constructor.
        /// </summary>
        private Guid m_ActionType = new Guid("61401D5E-5ECC-44F6-9399-4A8346F99DA4");
        /// <summary>
        /// Settings type used with the business unit GUID to fetch the connector settings. The two
        /// element ids below index into that result.
        /// </summary>
        private Guid m_SettingsType = new Guid("f92542ad-fbc6-4c47-92b1-de5c8b286eaa");
        private Guid m_SettingsElementConnectionString = new Guid("c3d598e5-f31c-4932-a8e1-963df12f9143");
        private Guid m_SettingsElementDebugMode = new Guid("effe86ee-1f98-406c-bf13-32ed1efc2764");

        private Guid m_SettingsUpdateDuplicateOnCreate = new Guid("F74187D3-477E-47DB-91F5-2F4BF8CAE977");
        private Guid m_SettingsSuppressDuplicateDetection = new Guid("FD0E601B-716F-404F-BF08-308C9A0E7AC0");
        private Guid m_SettingsForceImpersonate = new Guid("4312923e-40b8-4f96-b93f-585f2311f5af");

        /// <summary>
        /// Input element ids. Run matches each of these against ActionInput.ElementTypeId to decide
        /// which variable an input fills.
        /// </summary>
        private Guid m_ActionElementEntityId = new Guid("52DC10EE-77F6-4989-9ABE-BEBDE8864A56");
        private Guid m_ActionElementEntityName = new Guid("EEEC6B52-C652-4C0C-9309-3A8BA964FA53");
        private Guid m_ActionElementEntityStateCode = new Guid("63B5E87E-9790-409A-9FBE-13365B1A78C7");
        private Guid m_ActionElementEntityStatusCode = new Guid("56F037A3-BA43-48EE-985F-E2BB0B333313");
        private Guid m_ActionElementEmailFromPartyId = new Guid("CA542263-F0B5-413F-8959-C467F6BCA20B");
        private Guid m_ActionElementEmailSubject = new Guid("83497D75-AC17-4786-BDBC-7A62C4A6BF25");
        private Guid m_ActionElementEmailTo = new Guid("99BEB76D-2D15-430E-9D90-2E134DFC8B6D");
        private Guid m_ActionElementEmailCC = new Guid("250D07AD-C3D5-4B8A-9559-90D28308D05E");
        private Guid m_ActionElementEmailBCC = new Guid("0E727C99-1B30-4F83-8DA4-EBC575B1A3D7");
        private Guid m_ActionElementEmailDescription = new Guid("E5766CDB-7BAD-438F-90C3-5C541490D218");
        private Guid m_ActionElementEmailDirectionCode = new Guid("771B955B-9387-44F0-96A9-3149FBC626C5");
        private Guid m_ActionElementEmailAttachments = new Guid("8F5156F5-9398-4B03-AC94-BCEDEBF61CB4");

        /// <summary>
        /// Output element id, used both when the output is registered and when Run adds the output
        /// value.
        /// </summary>
        private Guid m_ActionOutputEmailActivityId = new Guid("345AF0E6-AB9F-4792-A714-309F484F32B3");

        public xRMCreateEmailActivityActionProvider()
        {
            base.RegisterActionType(ActionTypeID(), ACTION_NAME, false);

            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementEntityId, "Related to Entity ID", 1, true);
            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementEntityName, "Related to xRM Entity", 1, true);
        
            // The label says one entry per line, but Run also splits each line on ';'. Sender ids
            // resolve to systemuser records, while recipient ids resolve to contact records.
            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementEmailFromPartyId, "From - one id or email address per line", 1, true);
            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementEmailSubject, "Subject", 1, true);
            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementEmailTo, "To - one id or email address per line", 10, true);

            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementEmailCC, "CC - one id or email address per line", 10, false);
            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementEmailBCC, "BCC - one id or email address per line", 10, false);
            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementEmailDescription, "Body", 1, true);
            // Run treats "outward" (any case, trimmed) or "true" as outgoing. Any other value,
            // including "inward", counts as incoming.
            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementEmailDirectionCode, "Direction of Email inward|outward", 1, true);
            // Parsed with Boolean.TryParse, so any text that is not "true" or "false" leaves
            // attachments off.
            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementEmailAttachments, "Include Attachments? true|false", 1, true);


            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementEntityStateCode, "Entity State Code [statecode property]", 1, true);
            base.RegisterActionAttribute(ActionTypeID(), m_ActionElementEntityStatusCode, "Entity Status Code [statuscode property]", 1, true);
            
            
            base.RegisterActionOutput(ActionTypeID(), m_ActionOutputEmailActivityId, RESPONSE_OUTPUT);
        }
        /// <summary>
        /// Returns the fixed action type GUID. The base provider and the constructor use it to tie
        /// the attributes and output to this action.
        /// </summary>
        public override Guid ActionTypeID()
        {
            return m_ActionType;
        }
        /// <summary>
        /// Builds the result step by step. Settings come first, then the inputs are parsed, then
        /// validated, then the CRM records are created in order: the email first, and the
        /// attachments only after the email id exists.
        /// </summary>
        public override Intelledox.QAWizard.ActionResult Run(Intelledox.QAWizard.ActionProperties properties)
        {
            // Starts as Failed, so every path that does not reach the success assignment reports
            // failure.
            Intelledox.QAWizard.ActionResult res = new Intelledox.QAWizard.ActionResult
            {
                Result = ActionResultType.Failed
            };

            try
            {
                var settings = Intelledox.Controller.ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(properties.BusinessUnitGuid, m_SettingsType);
                string connectionString = settings[m_SettingsElementConnectionString].ElementValue;
                // Boolean.Parse throws on a missing or non-boolean value such as an empty string.
                // That exception lands in the catch below and fails the action.
                bool debugMode = Boolean.Parse(settings[m_SettingsElementDebugMode].ElementValue);
            

                if (debugMode)
                {
                    xRMCreateEntityActionProvider.AddInfoMessage("Begin Create Email Activity Action", properties);
                }

                //xrm entity fields that we will use
                string xRMEntityId = "";
                string xRMEntityName = "";

                // Holds the sender parties; the three collections below hold the To, CC and BCC
                // parties.
                EntityCollection emailParticipants = new EntityCollection();
                EntityCollection emailToParticipants = new EntityCollection();
                EntityCollection emailCCParticipants = new EntityCollection();
                EntityCollection emailBCCParticipants = new EntityCollection();
            

                string emailSubject = "";
                string emailDescription = "";
                // If no direction input is supplied, the email defaults to outgoing.
                bool emailDirectionCode = true; //true is outward
                bool emailIncludeAttachments = false;


            
                string entityStateCode = "";
                string entityStatusCode = "";

        
                //Parse Action Properties
                foreach (var op in properties.ActionInputs)
                {
                    // This check stands alone, outside the else-if chain below. Since all element
                    // ids differ, each input still fills at most one variable. For scalar fields,
                    // a later input with the same id overwrites an earlier one, while party inputs
                    // keep appending.
                    if (op.ElementTypeId == m_ActionElementEntityId)
                        xRMEntityId = op.OutputValue;

                    if (op.ElementTypeId == m_ActionElementEntityName)
                        xRMEntityName = op.OutputValue;
                    else if (op.ElementTypeId == m_ActionElementEntityStateCode)
                        entityStateCode = op.OutputValue;
                    else if (op.ElementTypeId == m_ActionElementEntityStatusCode)
                        entityStatusCode = op.OutputValue;
                    else if (op.ElementTypeId == m_ActionElementEmailSubject)
                        emailSubject = op.OutputValue;
                    else if (op.ElementTypeId == m_ActionElementEmailDescription)
                        emailDescription = op.OutputValue;
                    else if (op.ElementTypeId == m_ActionElementEmailDirectionCode)
                        // "outward" or "true" is outgoing; "inward", "false" or anything else is incoming.
                        emailDirectionCode = String.Equals(op.OutputValue?.Trim(), "outward", StringComparison.OrdinalIgnoreCase) || (Boolean.TryParse(op.OutputValue, out bool outward) && outward);
                    else if (op.ElementTypeId == m_ActionElementEmailAttachments)
                        Boolean.TryParse(op.OutputValue, out emailIncludeAttachments);
                    else if (op.ElementTypeId == m_ActionElementEmailBCC)
                    {
                        if (!String.IsNullOrWhiteSpace(op.OutputValue))
                        {
                            var entityIdsAndEmailAds = op.OutputValue.Split('\n');
                            foreach (var line in entityIdsAndEmailAds)
                            {
                                var lineParts = line.Split('|');
                                foreach (var part in lineParts)
                                    foreach (string t in part.Split(';'))
                                    {
                                        if (String.IsNullOrWhiteSpace(t))
                                            continue;
                                        Guid toId = Guid.Empty;
                                        // Each entry becomes an activityparty. A token that parses
                                        // as a GUID points at a contact record; any other token is
                                        // stored as a raw address in addressused.
                                        Entity toParty = new Entity("activityparty");
                                        if (Guid.TryParse(t.Trim(), out toId))
                                            toParty["partyid"] = new EntityReference("contact", toId);
                                        else
                                            toParty["addressused"] = t.Trim();

                                        // Participation type 4 marks the party as BCC. The CC and
                                        // To branches below use 3 and 2.
                                        toParty["participationtypemask"] = new OptionSetValue(4); // bcc
                                        emailBCCParticipants.Entities.Add(toParty);
                                    }
                            }
                        }
                    }
                    else if (op.ElementTypeId == m_ActionElementEmailCC)
                    {
                        // Parsed exactly like BCC, splitting on newline, '|' and ';'. Only the
                        // participation type differs.
                        if (!String.IsNullOrWhiteSpace(op.OutputValue))
                        {
                            var entityIdsAndEmailAds = op.OutputValue.Split('\n');
                            foreach (var line in entityIdsAndEmailAds)
                            {
                                var lineParts = line.Split('|');
                                foreach (var part in lineParts)
                                    foreach (string t in part.Split(';'))
                                    {
                                        if (String.IsNullOrWhiteSpace(t))
                                            continue;
                                        Guid toId = Guid.Empty;
                                        Entity toParty = new Entity("activityparty");
                                        if (Guid.TryParse(t.Trim(), out toId))
                                            toParty["partyid"] = new EntityReference("contact", toId);
                                        else
                                            toParty["addressused"] = t.Trim();

                                        toParty["participationtypemask"] = new OptionSetValue(3); // cc
                                        emailCCParticipants.Entities.Add(toParty);
                                    }
                            }
                        }
                    }
                    else if (op.ElementTypeId == m_ActionElementEmailTo)
                    {
                        // Same splitting as CC and BCC. Each entry becomes a To party that either
                        // references a contact or carries a raw address.
                        if (!String.IsNullOrWhiteSpace(op.OutputValue))
                        {
                            var entityIdsAndEmailAds = op.OutputValue.Split('\n');
                            foreach (var line in entityIdsAndEmailAds)
                            {
                                var lineParts = line.Split('|');
                                foreach (var part in lineParts)
                                    foreach (string t in part.Split(';'))
                                    {
                                        if (String.IsNullOrWhiteSpace(t))
                                            continue;
                                        Guid toId = Guid.Empty;
                                        Entity toParty = new Entity("activityparty");
                                        if (Guid.TryParse(t.Trim(), out toId))
                                            toParty["partyid"] = new EntityReference("contact", toId);
                                        else
                                            toParty["addressused"] = t.Trim();

                                        toParty["participationtypemask"] = new OptionSetValue(2);
                                        emailToParticipants.Entities.Add(toParty);
                                    }
                            }
                        }

                    }
                    else if (op.ElementTypeId == m_ActionElementEmailFromPartyId)
                    {
                        // Unlike the recipient lists, sender text is split only on newlines and
                        // ';', so a '|' stays part of the token.
                        if (!String.IsNullOrWhiteSpace(op.OutputValue))
                        {
                            var entityIdsAndEmailAds = op.OutputValue.Split('\n');
                            foreach (var line in entityIdsAndEmailAds)
                            {
                                foreach (string f in line.Split(';'))
                                {
                                    if (String.IsNullOrWhiteSpace(f))
                                        continue;
                                    Guid fromId = Guid.Empty;
                                    Entity fromParty = new Entity("activityparty");
                                    // A sender GUID references a systemuser rather than a contact;
                                    // non-GUID text is stored as a raw address.
                                    if (Guid.TryParse(f.Trim(), out fromId))
                                        fromParty["partyid"] = new EntityReference("systemuser", fromId);
                                    else
                                        fromParty["addressused"] = f.Trim();

                                    // Participation type 1 marks the party as the sender.
                                    fromParty["participationtypemask"] = new OptionSetValue(1);
                                    emailParticipants.Entities.Add(fromParty);
                                }

                            }
                        }
                    }

                }

            

                //Validate properties
                if (String.IsNullOrEmpty(connectionString))
                {
                    throw new ApplicationException("No Dynamics CRM connection string. Set a default in Manag before using the Dynamics action in Design.");
                }

                if (String.IsNullOrEmpty(xRMEntityName))
                {
                    throw new ApplicationException("No Dynamics CRM entity name. Check action properties in Design.");
                }
                // Only emptiness is checked for the state and status codes. Non-numeric text fails
                // later at Int32.Parse.
                if (String.IsNullOrEmpty(entityStateCode))
                {
                    throw new ApplicationException("No Dynamics CRM State Code property. Check action properties in Design.");
                }
                if (String.IsNullOrEmpty(entityStatusCode))
                {
                    throw new ApplicationException("No Dynamics CRM Status Code property. Check action properties in Design.");
                }
                if (String.IsNullOrEmpty(xRMEntityId))
                {
                    // Only emptiness is checked here. An id that is not a Guid fails at the
                    // Guid.Parse inside the using block.
                    throw new ApplicationException("No Dynamics CRM entity ID. Check action properties in Design.");
                }

                if (debugMode)
                    xRMCreateEntityActionProvider.AddInfoMessage("Create Email Activity for " + xRMEntityName, properties); //Report Entity Being Processed - Debug


                // Set to true only as the last step inside the using block. Any exception before
                // that skips straight to the catch.
                bool actionSuccess = false;
                Guid entityBeingUpdatedId = Guid.Empty;
                Guid emailActivityId = Guid.Empty;

                // A new organization service is opened for each run and disposed when the block
                // ends, after the email and all attachments are created.
                using (OrganizationService orgService = CrmConnectionHelper.GetOrgService(connectionString, properties.BusinessUnitGuid))
                {
                    //Parse xRM EntityId to Guid
                    entityBeingUpdatedId = Guid.Parse(xRMEntityId);

                    // The entity name is lowercased before it is used as the logical name of the
                    // regarding record. For example, "Account" becomes "account".
                    EntityReference regardingObjectId = new EntityReference(xRMEntityName.ToLower(), entityBeingUpdatedId);
                    OptionSetValue stateCode = new OptionSetValue(Int32.Parse(entityStateCode));
                    OptionSetValue statusCode = new OptionSetValue(Int32.Parse(entityStatusCode));

                    Entity emailActivity = new Entity("email");
                    // The activity id is assigned before Create. The code then uses the id that
                    // Create returns for the attachments and the output.
                    Guid emailActivityGuid = Guid.NewGuid();

                    // Empty collections are still assigned when no recipients were parsed. CC and
                    // BCC are optional inputs.
                    emailActivity["to"] =  emailToParticipants;
                    emailActivity["cc"] = emailCCParticipants;
                    emailActivity["bcc"] = emailBCCParticipants;
                    emailActivity["from"] = emailParticipants;
                    emailActivity["statecode"] = stateCode;
                    emailActivity["statuscode"] = statusCode;
                    emailActivity["description"] = emailDescription;
                    emailActivity["subject"] = emailSubject;
                    emailActivity["directioncode"] = emailDirectionCode;
                    emailActivity["regardingobjectid"] = regardingObjectId;
                    emailActivity["activityid"] = emailActivityGuid;
       

                    // Creates the email record. Attachments below reference the id it returns, so
                    // this call must come first.
                    emailActivityId = orgService.Create(emailActivity);

                    if (debugMode)
                        xRMCreateEntityActionProvider.AddInfoMessage("Created Email Entity for '" + xRMEntityName + "' with id '" + emailActivityId.ToString() + "'", properties);

            

                    // Attachments are created one at a time after the email. If one fails, the
                    // email and any earlier attachments stay in CRM, and the action still reports
                    // Failed through the catch.
                    if (emailIncludeAttachments)
                    {
                        if (debugMode)
                            xRMCreateEntityActionProvider.AddInfoMessage("Adding Attachments to Entity", properties);
                        foreach (Intelledox.Model.Document doc in properties.Documents)
                        {
                            Entity attachmentEntity = new Entity("activitymimeattachment");
                            // The attachment is tied to the email activity, not to the regarding
                            // record.
                            attachmentEntity["objecttypecode"] = "email"; //set object type not xrmentity
                            attachmentEntity["objectid"] = new EntityReference("email", emailActivityId);

                            string mimeType = "";

                            // The match is case-sensitive and exact. ".PDF" or "pdf" falls through
                            // to application/octet-stream.
                            switch (doc.Extension)
                            {
                                case ".pdf":
                                    mimeType = "application/pdf";
                                    break;
                                case ".doc":
                                    mimeType = "application/msword";
                                    break;
                                case ".docx":
                                    mimeType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                                    break;
                                case ".ppt":
                                    mimeType = "application/vnd.ms-powerpoint";
                                    break;
                                case ".pptx":
                                    mimeType = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
                                    break;
                                case ".xls":
                                    mimeType = "application/vnd.ms-excel";
                                    break;
                                case ".xlsx":
                                    mimeType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                                    break;
                                default:
                                    mimeType = "application/octet-stream";
                                    break;
                            }

                            // The file name joins the display name and the extension, so "Quote"
                            // and ".pdf" give "Quote.pdf". The extension is assumed to include its
                            // dot.
                            attachmentEntity["filename"] = doc.DisplayName + doc.Extension;
                            attachmentEntity["mimetype"] = mimeType;

                            // The whole document is copied into memory and base64-encoded, because
                            // the attachment body is stored as a base64 string.
                            using (Stream inputStream = properties.GetDocumentStream(doc))
                            using (MemoryStream ms = new MemoryStream())
                            {
                                inputStream.CopyTo(ms);
                                attachmentEntity["body"] = Convert.ToBase64String(ms.ToArray());
                            }

                            if (debugMode)
                                xRMCreateEntityActionProvider.AddInfoMessage("Email Activity Adding Attachment: " + doc.DisplayName, properties);
                            orgService.Create(attachmentEntity);
                        }
                    }

                    if (debugMode)
                        xRMCreateEntityActionProvider.AddInfoMessage("Email Activity Complete", properties);
            


                    // The output reuses the registered output id and name, and its value is the
                    // created email's id in string form.
                    Intelledox.Model.ActionOutput output = new Intelledox.Model.ActionOutput();
                    output.ID = m_ActionOutputEmailActivityId;
                    output.Name = RESPONSE_OUTPUT;
                    output.Value = emailActivityId.ToString();
                    res.Outputs.Add(output);

                    actionSuccess = true;
                }

                if (actionSuccess)
                {
                    res.Result = ActionResultType.Success;
                }
                else
                {
                    res.Result = ActionResultType.Failed;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is recorded; the stack trace and inner exceptions are
                // not.
                properties.AddMessage(ex.Message);
                res.Result = ActionResultType.Failed;
            }

            return res;
        }
        /// <summary>
        /// Tells the host that this action can be run.
        /// </summary>
        public override bool SupportsRun()
        {
            return true;
        }

        /// <summary>
        /// No design-time UI is offered. The action is configured entirely through the attributes
        /// registered in the constructor.
        /// </summary>
        public override bool SupportsUI()
        {
            return false;
        }
    }
}
