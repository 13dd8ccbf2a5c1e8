using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Intelledox.Action;
using Intelledox.QAWizard;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace MicrosoftDynamicsConnector.Tests
{
    // Each workflow action run as the host runs it, checked against the CRM stand-in's records.
    [Collection("host")]
    public class ActionTests
    {
        /// <summary>
        /// Action names passed to Properties and Run to pick the action under test.
        /// </summary>
        private const string Create = "xRM Create Entity", Update = "xRM Update Entity", SetState = "xRM Set State Request Action";
        private const string Relate = "xRM Create Relationship", Email = "xRM Create Email Activity Action";
        /// <summary>
        /// Input labels that end in '=', so a value is appended straight after them: Attach +
        /// "true" gives "Attach Documents [true|false]=true".
        /// </summary>
        private const string Props = "Entity Properties [1 per line]=", Attach = "Attach Documents [true|false]=", NoteProps = "Attachment properties [1 per line]=";
        /// <summary>
        /// The currency that a money value with a "usd" or "USD" suffix is expected to resolve to.
        /// It is checked as transactioncurrencyid after both create and update.
        /// </summary>
        private static readonly Guid Usd = new Guid("20000000-0000-0000-0000-000000000002");
        private readonly Host host;

        public ActionTests(Host host)
        {
            this.host = host;
        }

        /// <summary>
        /// Appends a 32-hex-digit GUID in "N" format. Two tests using the same prefix therefore
        /// never collide, and Find by name or subject returns only the current test's records.
        /// </summary>
        private static string Unique(string s) => s + " " + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Creates the account through a CRM client from the host, without going through any
        /// action. The client is disposed after the single call.
        /// </summary>
        private Guid NewAccount(string name)
        {
            using (var crm = host.Crm()) return crm.Create(new Entity("account") { ["name"] = name });
        }

        private List<Entity> Notes(Guid id) => host.Find("annotation", "objectid", id).OrderBy(n => n.GetAttributeValue<string>("filename")).ToList();

        /// <summary>
        /// The expected subject is the filename up to its first dot ("Quote.pdf" gives "Quote"), so
        /// every file passed here must contain a '.' or Substring throws. The body is compared as
        /// the Base64 of the UTF-8 content.
        /// </summary>
        private static void AssertNote(Entity note, Guid record, string file, string content, string notetext)
        {
            Assert.Equal(new EntityReference("account", record), note.GetAttributeValue<EntityReference>("objectid"));
            Assert.Equal(file, note["filename"]);
            Assert.Equal(file.Substring(0, file.IndexOf('.')), note["subject"]);
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes(content)), note["documentbody"]);
            Assert.Equal(notetext, note.GetAttributeValue<string>("notetext"));
        }

        [Fact]
        public void CreateEntityStoresEachAttributeKindAndReportsOutputs()
        {
            var bu = host.NewBusinessUnit("Debug Mode [true|false]=True");
            var stage = Guid.NewGuid();
            string name = Unique("Typed");
            // Covers one value of each kind. "{null}" is expected to leave telephone1 unset.
            // "[IntelledoxAnswerFile]" is expected to become the answer-file XML. "150.25 usd" is
            // expected to give a Money value plus a currency reference. Plain GUIDs on lookups are
            // expected to resolve to their entity types (account, systemuser, contact), while
            // stageid stays a bare Guid.
            var p = host.Properties(bu, Create, "xRM Entity=Account", Props + "name=" + name + "\ntelephone1={null}\ndescription=[IntelledoxAnswerFile]\n" +
                "numberofemployees=42\nversionnumber=1234567890123\nexchangerate=1.5\naddress1_latitude=-33.5\ncreditonhold=true\nrevenue=150.25 usd\n" +
                "accountcategorycode=2\nstatecode=1\nstatuscode=2\nparentaccountid=" + Host.Fabrikam + "\nownerid=" + Host.CrmJsmith + "\nstageid=" + stage + "\nprimarycontactid=" + Host.Jane);
            var result = host.Run(p);

            Assert.Equal(ActionResultType.Success, result.Result);
            // "False" because no record with this unique name existed before.
            Assert.Equal("False", Host.Output(result, "Is Duplicate"));
            var id = Guid.Parse(Host.Output(result, "Entity Id"));
            var a = host.Retrieve("account", id);
            Assert.Equal(name, a["name"]);
            Assert.False(a.Contains("telephone1"));
            Assert.Equal("<AnswerFile><q>Yes</q></AnswerFile>", a["description"]);
            Assert.Equal(42, a["numberofemployees"]);
            Assert.Equal(1234567890123L, a["versionnumber"]);
            Assert.Equal(1.5m, a["exchangerate"]);
            Assert.Equal(-33.5, a["address1_latitude"]);
            Assert.Equal(true, a["creditonhold"]);
            Assert.Equal(150.25m, a.GetAttributeValue<Money>("revenue").Value);
            Assert.Equal(Usd, a.GetAttributeValue<EntityReference>("transactioncurrencyid").Id);
            Assert.Equal(2, a.GetAttributeValue<OptionSetValue>("accountcategorycode").Value);
            Assert.Equal(1, a.GetAttributeValue<OptionSetValue>("statecode").Value);
            Assert.Equal(2, a.GetAttributeValue<OptionSetValue>("statuscode").Value);
            Assert.Equal(new EntityReference("account", Host.Fabrikam), a.GetAttributeValue<EntityReference>("parentaccountid"));
            Assert.Equal(new EntityReference("systemuser", Host.CrmJsmith), a.GetAttributeValue<EntityReference>("ownerid"));
            Assert.Equal(stage, a["stageid"]);
            Assert.Equal(new EntityReference("contact", Host.Jane), a.GetAttributeValue<EntityReference>("primarycontactid"));
            // Debug mode is on in this business unit, so the creation is reported to the wizard.
            // Every wizard message must be Info level and carry the action-name prefix, and
            // p.Messages must stay empty.
            Assert.Contains(p.Wizard.Messages, m => m.Text == "xRM Create Entity: Created Entity 'Account' with id '" + id + "'");
            Assert.All(p.Wizard.Messages, m => Assert.True(m.Level == MessageLevel.Info && m.Text.StartsWith("xRM Create Entity: ")));
            Assert.Empty(p.Messages);

            string email = Guid.NewGuid().ToString("N") + "@typed.example";
            // A second business unit, without debug mode, for a contact. The ":contact" suffix
            // names the target type of the customer lookup, and the date string is expected to be
            // stored as a DateTime.
            result = host.Run(host.NewBusinessUnit(), Create, "xRM Entity=contact",
                Props + "lastname=Typed\nemailaddress1=" + email + "\nbirthdate=1990-05-06\nparentcustomerid=" + Host.Jane + ":contact");
            var c = host.Retrieve("contact", Guid.Parse(Host.Output(result, "Entity Id")));
            Assert.Equal(new DateTime(1990, 5, 6), c["birthdate"]);
            Assert.Equal(new EntityReference("contact", Host.Jane), c.GetAttributeValue<EntityReference>("parentcustomerid"));
        }

        [Fact]
        public void CreateEntityFailsOnDuplicateOrUpdatesTheFirstDuplicate()
        {
            string name = Unique("Dup");
            // The first run creates the record that later runs collide with; its id is kept to
            // compare against the updating run.
            var first = host.Run(host.NewBusinessUnit(), Create, "xRM Entity=account", Props + "name=" + name);
            var id = Host.Output(first, "Entity Id");

            // The input overrides the setting, so detection runs and the stand-in refuses the duplicate.
            var p = host.Properties(host.NewBusinessUnit("Suppress duplicate detection [True|False]=True"), Create, "xRM Entity=account",
                Props + "name=" + name + "\ntelephone1=111", "Suppress duplicate detection [True|False]=False");
            var refused = host.Run(p);
            Assert.Equal(ActionResultType.Failed, refused.Result);
            Assert.Equal("True", Host.Output(refused, "Is Duplicate"));
            Assert.Contains("duplicate", Assert.Single(p.Messages));

            // With "Update duplicate on create" on, the same collision updates the first record
            // instead. The run reports that record's id, and only one account with the name
            // remains, now with telephone1 "222".
            var updated = host.Run(host.NewBusinessUnit("Suppress duplicate detection [True|False]=False", "Update duplicate on create [True|False]=True"),
                Create, "xRM Entity=account", Props + "name=" + name + "\ntelephone1=222", "Suppress duplicate detection [True|False]=False");
            Assert.Equal(ActionResultType.Success, updated.Result);
            Assert.Equal(id, Host.Output(updated, "Entity Id"));
            Assert.Equal("True", Host.Output(updated, "Is Duplicate"));
            Assert.Equal("222", Assert.Single(host.Find("account", "name", name))["telephone1"]);

            // Any other fault of the create fails the action and is no duplicate.
            p = host.Properties(host.NewBusinessUnit(), Create, "xRM Entity=account", Props + "name=" + Unique("Fault") + "\nparentaccountid=" + Guid.NewGuid());
            // The parent account id is a fresh GUID with no record behind it, so the create fails
            // for a reason other than duplication.
            var failed = host.Run(p);
            Assert.Equal(ActionResultType.Failed, failed.Result);
            Assert.Equal("False", Host.Output(failed, "Is Duplicate"));
            Assert.DoesNotContain("duplicate", Assert.Single(p.Messages));
        }

        [Fact]
        public void CreateEntityImpersonatesByInputOrForcedAsRunningUser()
        {
            // Impersonation by input names the user explicitly.
            var byInput = host.Run(host.NewBusinessUnit(), Create, "xRM Entity=account", Props + "name=" + Unique("Imp"), "Impersonate Username=CONTOSO\\jsmith");
            // Force Impersonate gets no username input, yet the test expects the same jsmith owner
            // as the explicit input.
            var forced = host.Run(host.NewBusinessUnit("Force Impersonate [true|false]=True"), Create, "xRM Entity=account", Props + "name=" + Unique("Forced"));
            foreach (var r in new[] { byInput, forced })
                Assert.Equal(Host.CrmJsmith, host.Retrieve("account", Guid.Parse(Host.Output(r, "Entity Id"))).GetAttributeValue<EntityReference>("ownerid").Id);
        }

        [Fact]
        public void CreateEntityAttachesGeneratedAndUploadedDocumentsAsNotes()
        {
            // A single notetext value with no '|' is expected on every note.
            var p = host.Properties(host.NewBusinessUnit(), Create, "xRM Entity=Account", Props + "name=" + Unique("Notes"), Attach + "true", NoteProps + "notetext=Signed");
            // One document is added with true and one with false; both must become notes on the
            // new account.
            Host.AddDocument(p, "Quote.pdf", true, "quote body");
            Host.AddDocument(p, "Id.txt", false, "id body");
            var id = Guid.Parse(Host.Output(host.Run(p), "Entity Id"));

            var notes = Notes(id);
            Assert.Equal(2, notes.Count);
            AssertNote(notes[0], id, "Id.txt", "id body", "Signed");
            AssertNote(notes[1], id, "Quote.pdf", "quote body", "Signed");
        }

        [Fact]
        public void CreateEntityGivesEachFileItsAttachmentNameValuesAndLinksByRelationshipName()
        {
            // Values separated by '|' go file by file. attachmentname lists the files, and
            // notetext "a|b" pairs with them by position: Quote.pdf gets a and Id.txt gets b.
            var p = host.Properties(host.NewBusinessUnit(), Create, "xRM Entity=account", Props + "name=" + Unique("Named"), Attach + "true",
                NoteProps + "attachmentname=Quote.pdf|Id.txt\nnotetext=a|b");
            Host.AddDocument(p, "Quote.pdf", true, "q");
            Host.AddDocument(p, "Id.txt", false, "i");
            var id = Guid.Parse(Host.Output(host.Run(p), "Entity Id"));
            var notes = Notes(id);
            // Sorted by filename, the pairs read "Id.txt=b" then "Quote.pdf=a".
            Assert.Equal(new[] { "Id.txt=b", "Quote.pdf=a" }, notes.Select(n => n["filename"] + "=" + n["notetext"]));

            // Linking by relationship name still yields a note on the account. Its notetext is
            // null because no note properties are given.
            p = host.Properties(host.NewBusinessUnit(), Create, "xRM Entity=account", Props + "name=" + Unique("Related"), Attach + "true",
                "Attachment Relationship Name=Account_Annotation");
            Host.AddDocument(p, "Quote.pdf", true, "linked");
            id = Guid.Parse(Host.Output(host.Run(p), "Entity Id"));
            AssertNote(Assert.Single(Notes(id)), id, "Quote.pdf", "linked", null);
        }

        [Fact]
        public void UpdateEntitySetsAttributesAndAttachesEachUploadWithItsOwnValues()
        {
            var id = NewAccount(Unique("Upd"));
            // The account's ownerid is set explicitly to the admin, while the run impersonates
            // jsmith; the notes are later checked for jsmith.
            var p = host.Properties(host.NewBusinessUnit(), Update, "Entity ID=" + id, "xRM Entity=Account",
                Props + "telephone1=02 5555\nnumberofemployees=12\nrevenue=99.5 USD\ncreditonhold=true\naccountcategorycode=1\nprimarycontactid=" + Host.Bob + "\nownerid=" + Host.CrmAdmin,
                "Impersonate Username=CONTOSO\\jsmith", Attach + "true", NoteProps + "notetext=First|Second");
            Host.AddDocument(p, "Quote.pdf", true, "quote");
            Host.AddDocument(p, "A.txt", false, "upload a");
            Host.AddDocument(p, "B.txt", false, "upload b");
            Host.AddDocument(p, "D.txt", false, "upload d");
            Assert.Equal(ActionResultType.Success, host.Run(p).Result);

            var a = host.Retrieve("account", id);
            Assert.Equal("02 5555", a["telephone1"]);
            Assert.Equal(12, a["numberofemployees"]);
            Assert.Equal(99.5m, a.GetAttributeValue<Money>("revenue").Value);
            Assert.Equal(Usd, a.GetAttributeValue<EntityReference>("transactioncurrencyid").Id);
            Assert.Equal(true, a["creditonhold"]);
            Assert.Equal(1, a.GetAttributeValue<OptionSetValue>("accountcategorycode").Value);
            Assert.Equal(new EntityReference("contact", Host.Bob), a.GetAttributeValue<EntityReference>("primarycontactid"));
            Assert.Equal(new EntityReference("systemuser", Host.CrmAdmin), a.GetAttributeValue<EntityReference>("ownerid"));
            // Notetext "First|Second" is matched by position. The three uploads, in the order
            // added, get First, Second and nothing, since D.txt has no third value. The generated
            // Quote.pdf gets First, so generated and uploaded files are expected to be numbered
            // separately.
            var notes = Notes(id);
            Assert.Equal(4, notes.Count);
            AssertNote(notes[0], id, "A.txt", "upload a", "First");
            AssertNote(notes[1], id, "B.txt", "upload b", "Second");
            AssertNote(notes[2], id, "D.txt", "upload d", null);
            AssertNote(notes[3], id, "Quote.pdf", "quote", "First");
            // Notes are expected to be owned by the impersonated user, not by the ownerid given in
            // the entity properties.
            Assert.All(notes, n => Assert.Equal(Host.CrmJsmith, n.GetAttributeValue<EntityReference>("ownerid").Id));

            // A second update with no entity properties that only attaches C.txt. The earlier four
            // notes remain, so the check picks C.txt by filename.
            p = host.Properties(host.NewBusinessUnit(), Update, "Entity ID=" + id, "xRM Entity=account", Attach + "true", "Attachment Relationship Name=Account_Annotation");
            Host.AddDocument(p, "C.txt", false, "linked");
            Assert.Equal(ActionResultType.Success, host.Run(p).Result);
            AssertNote(Notes(id).Single(n => (string)n["filename"] == "C.txt"), id, "C.txt", "linked", null);
        }

        [Fact]
        public void SetStateSetsStateAndStatusAndFailsOnAMismatch()
        {
            var id = NewAccount(Unique("State"));
            var bu = host.NewBusinessUnit();
            const string State = "Entity State Code [statecode property]=", Status = "Entity Status Code [statuscode property]=";
            // State 1 with status 2 is accepted.
            Assert.Equal(ActionResultType.Success, host.Run(bu, SetState, "Entity ID=" + id, "xRM Entity=Account", State + "1", Status + "2").Result);
            // State 0 with status 2 is refused, and a single message names the invalid status
            // code.
            var p = host.Properties(bu, SetState, "Entity ID=" + id, "xRM Entity=account", State + "0", Status + "2");
            Assert.Equal(ActionResultType.Failed, host.Run(p).Result);
            Assert.Contains("2 is not a valid status code for state code", Assert.Single(p.Messages));

            // The record still holds 1 and 2, so the refused request changed nothing.
            var a = host.Retrieve("account", id);
            Assert.Equal(1, a.GetAttributeValue<OptionSetValue>("statecode").Value);
            Assert.Equal(2, a.GetAttributeValue<OptionSetValue>("statuscode").Value);
        }

        [Fact]
        public void CreateRelationshipLinksContactToAccount()
        {
            var account = NewAccount(Unique("Parent"));
            Guid contact;
            using (var crm = host.Crm()) contact = crm.Create(new Entity("contact") { ["lastname"] = "Child" });
            // The relationship contact_customer_accounts is expected to set the contact's
            // parentcustomerid to the account.
            var r = host.Run(host.NewBusinessUnit(), Relate, "Parent Entity Type=account", "Parent Entity Id=" + account,
                "Child Entity Type=contact", "Child Entity Id=" + contact, "Relationship Type Name=contact_customer_accounts");
            Assert.Equal(ActionResultType.Success, r.Result);
            Assert.Equal(new EntityReference("account", account), host.Retrieve("contact", contact).GetAttributeValue<EntityReference>("parentcustomerid"));
        }

        // Same-type relationships need a role: the parent stays the parent.
        [Fact]
        public void CreateRelationshipLinksSameTypeRecords()
        {
            Guid parent = NewAccount(Unique("P")), child = NewAccount(Unique("C"));
            // The child type is given as "Account", so entity type names are expected to match
            // regardless of case.
            var r = host.Run(host.NewBusinessUnit(), Relate, "Parent Entity Type=account", "Parent Entity Id=" + parent,
                "Child Entity Type=Account", "Child Entity Id=" + child, "Relationship Type Name=account_parent_account");
            Assert.Equal(ActionResultType.Success, r.Result);
            Assert.Equal(new EntityReference("account", parent), host.Retrieve("account", child).GetAttributeValue<EntityReference>("parentaccountid"));
            // The link must go one way only: the child points to the parent, and the parent gains
            // no parentaccountid.
            Assert.False(host.Retrieve("account", parent).Contains("parentaccountid"));
        }

        [Fact]
        public void CreateEmailActivityStoresPartiesFieldsAndAttachments()
        {
            var account = NewAccount(Unique("Mail"));
            string subject = Unique("Subject");
            // Party lines may be split by newline, '|' or ';' (the To line uses both of the
            // latter). A GUID becomes a party reference of its resolved type, for example CrmAdmin
            // becomes a systemuser and Jane a contact. Any other text is kept as the address used.
            var p = host.Properties(host.NewBusinessUnit(), Email, "Related to Entity ID=" + account, "Related to xRM Entity=Account",
                "From - one id or email address per line=" + Host.CrmAdmin + "\nsender@x.example",
                "To - one id or email address per line=" + Host.Jane + "|to1@x.example;to2@x.example",
                "CC - one id or email address per line=" + Host.Bob + "\ncc@x.example", "BCC - one id or email address per line=bcc@x.example",
                "Subject=" + subject, "Body=Hello", "Direction of Email inward|outward=outward", "Include Attachments? true|false=true",
                "Entity State Code [statecode property]=0", "Entity Status Code [statuscode property]=1");
            Host.AddDocument(p, "Quote.pdf", true, "pdf body");
            Host.AddDocument(p, "Data.xyz", false, "raw");
            var result = host.Run(p);
            Assert.Equal(ActionResultType.Success, result.Result);

            var email = Assert.Single(host.Find("email", "subject", subject));
            Assert.Equal(email.Id.ToString(), Host.Output(result, "Entity Id"));
            Assert.Equal("Hello", email["description"]);
            // "outward" is expected to store directioncode as true.
            Assert.Equal(true, email["directioncode"]);
            Assert.Equal(new EntityReference("account", account), email.GetAttributeValue<EntityReference>("regardingobjectid"));
            Assert.Equal(0, email.GetAttributeValue<OptionSetValue>("statecode").Value);
            Assert.Equal(1, email.GetAttributeValue<OptionSetValue>("statuscode").Value);
            // Formats each party as "type:id#mask" or "address#mask". The assertions expect mask 1
            // for from, 2 for to, 3 for cc and 4 for bcc, in input order.
            Func<string, IEnumerable<string>> parties = f => email.GetAttributeValue<EntityCollection>(f).Entities.Select(x =>
                (x.GetAttributeValue<EntityReference>("partyid") is EntityReference r ? r.LogicalName + ":" + r.Id : x.GetAttributeValue<string>("addressused"))
                + "#" + x.GetAttributeValue<OptionSetValue>("participationtypemask").Value);
            Assert.Equal(new[] { "systemuser:" + Host.CrmAdmin + "#1", "sender@x.example#1" }, parties("from"));
            Assert.Equal(new[] { "contact:" + Host.Jane + "#2", "to1@x.example#2", "to2@x.example#2" }, parties("to"));
            Assert.Equal(new[] { "contact:" + Host.Bob + "#3", "cc@x.example#3" }, parties("cc"));
            Assert.Equal(new[] { "bcc@x.example#4" }, parties("bcc"));

            // The MIME type is expected from the extension: ".pdf" gives application/pdf, and the
            // unknown ".xyz" falls back to application/octet-stream. Bodies are Base64 of the
            // UTF-8 content.
            var files = host.Find("activitymimeattachment", "objectid", email.Id).OrderBy(x => x["filename"]).ToList();
            Assert.Equal(new[] { "Data.xyz application/octet-stream " + Convert.ToBase64String(Encoding.UTF8.GetBytes("raw")),
                "Quote.pdf application/pdf " + Convert.ToBase64String(Encoding.UTF8.GetBytes("pdf body")) },
                files.Select(x => x["filename"] + " " + x["mimetype"] + " " + x["body"]));
        }

        [Fact]
        public void EachActionFailsWithItsMessageWhenARequiredValueIsMissing()
        {
            var bu = host.NewBusinessUnit();
            var id = NewAccount(Unique("Req"));
            string name = Unique("Missing"), subject = Unique("Missing");
            // Requires exactly one message equal to the given text. The result defaults to Failed,
            // but a relationship without a child id is expected to give Error instead.
            void Fails(ActionProperties p, string message, ActionResultType expected = ActionResultType.Failed)
            {
                Assert.Equal(expected, host.Run(p).Result);
                Assert.Equal(new[] { message }, p.Messages);
            }

            // The business unit's connection-string setting is empty here; in every other case
            // below, the one required input left out is what triggers the message.
            Fails(host.Properties(host.NewBusinessUnit("Dynamics Connection String="), Create, "xRM Entity=account", Props + "name=" + name),
                "No Dynamics CRM connection string. Set a default in Manage before using the Dynamics action in Design.");
            Fails(host.Properties(bu, Create, Props + "name=" + name), "No Dynamics CRM entity name. Check action properties in Design.");
            Fails(host.Properties(bu, Update, "xRM Entity=account", Props + "telephone1=999"), "No Dynamics CRM entity ID. Check action properties in Design.");
            Fails(host.Properties(bu, SetState, "Entity ID=" + id, "xRM Entity=account", "Entity State Code [statecode property]=1"),
                "No Dynamics CRM Status Code property. Check action properties in Design.");
            Fails(host.Properties(bu, Relate, "Parent Entity Type=account", "Parent Entity Id=" + id, "Child Entity Type=account", "Relationship Type Name=account_parent_account"),
                "No Dynamics CRM child entity ID. Check action properties in Design.", ActionResultType.Error);
            Fails(host.Properties(bu, Email, "Related to xRM Entity=account", "Subject=" + subject, "Entity State Code [statecode property]=0", "Entity Status Code [statuscode property]=1"),
                "No Dynamics CRM entity ID. Check action properties in Design.");

            // None of the failing runs may write anything. No account or email carries the unique
            // name or subject, and the account keeps its initial state code 0.
            Assert.Empty(host.Find("account", "name", name));
            Assert.Empty(host.Find("email", "subject", subject));
            Assert.Equal(0, host.Retrieve("account", id).GetAttributeValue<OptionSetValue>("statecode").Value);
        }

        [Fact]
        public void BadBooleanInputFailsBeforeAnythingIsWritten()
        {
            var bu = host.NewBusinessUnit();
            string name = Unique("Bool");
            var id = NewAccount(Unique("Bool"));
            // "maybe" is not a boolean, so both the create and the update must fail with a single
            // message.
            var create = host.Properties(bu, Create, "xRM Entity=account", Props + "name=" + name, Attach + "maybe");
            var update = host.Properties(bu, Update, "Entity ID=" + id, "xRM Entity=account", Props + "telephone1=999", Attach + "maybe");
            foreach (var p in new[] { create, update })
            {
                Assert.Equal(ActionResultType.Failed, host.Run(p).Result);
                Assert.Single(p.Messages);
            }
            // The update did not set telephone1 and the create made no account, so the bad flag is
            // rejected before any write.
            Assert.False(host.Retrieve("account", id).Contains("telephone1"));
            Assert.Empty(host.Find("account", "name", name));
        }
    }
}
