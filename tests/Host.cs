/*
 * Runs two local server executables under mono on free loopback ports, one for CRM and one for SQL
 * loaded with src/Schema.sql, and points the "ConnectionString" configuration entry at the SQL
 * one. It then creates every concrete action provider from the plug-in assembly, initialises the
 * data provider and registers the jsmith user. A test calls NewBusinessUnit, builds
 * ActionProperties with Properties, may attach files with AddDocument, executes with Run and reads
 * results through Output, Retrieve or Find. xUnit shares one instance through the "host"
 * collection, and Dispose kills the server processes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Model;
using Intelledox.QAWizard;
using Microsoft.Xrm.Client;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace MicrosoftDynamicsConnector.Tests
{
    // Starts the CRM and SQL stand-ins on free localhost ports and joins the plug-in's providers to the
    // host stand-in as the host does. Each test takes a business unit of its own for its settings.
    public sealed class Host : IDisposable
    {
        public static readonly Guid Contoso = new Guid("30000000-0000-0000-0000-000000000001");
        public static readonly Guid Fabrikam = new Guid("30000000-0000-0000-0000-000000000002");
        public static readonly Guid AdventureWorks = new Guid("30000000-0000-0000-0000-000000000003");
        public static readonly Guid Jane = new Guid("40000000-0000-0000-0000-000000000001");
        public static readonly Guid Bob = new Guid("40000000-0000-0000-0000-000000000002");
        public static readonly Guid Sam = new Guid("40000000-0000-0000-0000-000000000003");
        public static readonly Guid CrmAdmin = new Guid("10000000-0000-0000-0000-000000000001");
        public static readonly Guid CrmJsmith = new Guid("10000000-0000-0000-0000-000000000002");
        public static readonly Guid Aud = new Guid("20000000-0000-0000-0000-000000000001");
        public static readonly Guid EntityType = new Guid("355fbbc6-bfd8-48cd-8ec6-c18d623cda61");
        public static readonly Guid OptionSetType = new Guid("ae85d70b-a5d0-42cb-aa0d-cfbefb259046");
        public static readonly Guid Jsmith = new Guid("80000000-0000-0000-0000-000000000001");

        /// <summary>
        /// Every started process goes here before its readiness line is awaited, so Dispose also
        /// kills one that failed to report ready.
        /// </summary>
        private readonly List<Process> servers = new List<Process>();
        public readonly string CrmUrl;
        public readonly string SqlConnectionString;
        public readonly List<ActionProvider> Actions;
        public readonly xRMDataProvider Provider = new xRMDataProvider();

        public Host()
        {
            // Walks up from the test binary folder to the first folder that holds "stubs"; at the
            // filesystem root GetDirectoryName returns null and Path.Combine throws.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
            // The CRM server's only argument is this URL, which ends in a slash.
            CrmUrl = "http://localhost:" + FreePort() + "/";
            Start(Path.Combine(root, "stubs/CrmServer/bin/Debug/net48/CrmServer.exe"), CrmUrl);
            int sqlPort = FreePort();
            // The SQL server takes its port and the quoted schema path as arguments.
            Start(Path.Combine(root, "stubs/SqlServer/bin/Debug/net48/SqlServer.exe"), sqlPort + " \"" + Path.Combine(root, "src/Schema.sql") + "\"");
            SqlConnectionString = "Data Source=127.0.0.1," + sqlPort + ";Initial Catalog=Host;User ID=sa;Password=test";
            // Any existing "ConnectionString" entry is removed first, so the one added next is the
            // only entry with that name.
            ConfigurationManager.ConnectionStrings.Remove("ConnectionString");
            ConfigurationManager.ConnectionStrings.Add(new ConnectionStringSettings("ConnectionString", SqlConnectionString));

            // The host constructs every action provider of the plug-in and initialises its data provider.
            Actions = typeof(xRMDataProvider).Assembly.GetTypes()
                .Where(t => typeof(ActionProvider).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (ActionProvider)Activator.CreateInstance(t, true)).ToList();
            // Initialised with the name "Microsoft Dynamics" and no settings.
            Provider.Initialize("Microsoft Dynamics", new NameValueCollection());
            // The same user GUID that Properties puts into every ActionProperties.
            UserController.Users.Add(new User { UserGuid = Jsmith, Username = "CONTOSO\\jsmith" });
        }

        public string CrmConnectionString => "Url=" + CrmUrl + "; Domain=CONTOSO; Username=admin; Password=x";

        private static int FreePort()
        {
            // Binding to port 0 lets the OS choose an unused loopback port, and stopping the
            // listener releases it for the server process.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void Start(string exe, string args)
        {
            // Standard output is redirected so the readiness line can be read below.
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            servers.Add(p);
            // Standard error is read asynchronously and discarded so its buffer is drained.
            p.ErrorDataReceived += (s, e) => { };
            p.BeginErrorReadLine();
            // Blocks until the first output line; it is null if the process exits first, and
            // anything without "listening" also throws.
            string line = p.StandardOutput.ReadLine();
            if (line == null || !line.Contains("listening")) throw new InvalidOperationException(exe + " did not start");
        }

        // A business unit with the "Sales CRM" datasource and connector settings given as "name=value".
        public Guid NewBusinessUnit(params string[] settings)
        {
            // A fresh GUID per call keeps each test's settings apart; TenantKey is that GUID's 16
            // bytes.
            var bu = Guid.NewGuid();
            BusinessUnitController.BusinessUnits.Add(new BusinessUnit { BusinessUnitGuid = bu, TenantKey = bu.ToByteArray() });
            DataServiceController.DataServices.Add(new DataService
            {
                DataServiceGuid = Guid.NewGuid(), BusinessUnitGuid = bu, Name = "Sales CRM", ProviderName = "CRM",
                ConnectionString = "Url=" + CrmUrl, Username = "CONTOSO\\admin", Password = "x"
            });
            // The default setting comes first, so a caller's setting with the same name overwrites
            // it through the indexer below.
            foreach (var s in new[] { "Dynamics Connection String={Sales CRM}" }.Concat(settings))
            {
                // Text before the first '=' is the element name and the rest is the value, so
                // "Formula=a=b" stores "a=b"; First throws for an unknown name.
                var element = ConnectorSettingsElementTypeController.ElementTypes.Values.First(e => e.Name == s.Substring(0, s.IndexOf('=')));
                ConnectorSettingsElementTypeController.Values[Tuple.Create(bu, element.ElementTypeGuid)] = s.Substring(s.IndexOf('=') + 1);
            }
            return bu;
        }

        // The action's run-time properties as the host builds them, with inputs given as "registered name=value".
        public ActionProperties Properties(Guid businessUnit, string actionName, params string[] inputs)
        {
            // First throws InvalidOperationException when no registered action type has this name.
            var type = ActionProvider.ActionTypes.Values.First(t => t.Name == actionName);
            var properties = new ActionProperties
            {
                BusinessUnitGuid = businessUnit, UserGuid = Jsmith, JobGuid = Guid.NewGuid(),
                Action = new WorkflowAction { ActionModel = new ActionModel { Name = actionName, Type = new RoutingType { RoutingTypeId = type.Id } } },
                Wizard = new WizardSession { ProjectGuid = Guid.NewGuid(), AnswerFile = "<AnswerFile><q>Yes</q></AnswerFile>" }
            };
            foreach (var input in inputs)
            {
                // Splits on the first '='; the name must match exactly one registered attribute
                // value, whose key becomes the input's element type id.
                string name = input.Substring(0, input.IndexOf('='));
                properties.ActionInputs.Add(new ActionInput { ElementTypeId = type.Attributes.Single(a => a.Value == name).Key, OutputValue = input.Substring(name.Length + 1) });
            }
            return properties;
        }

        public ActionResult Run(ActionProperties properties)
        {
            // Picks the provider whose ActionTypeID equals the routing type id set by Properties;
            // Single throws if none or several match.
            return Actions.Single(a => a.ActionTypeID() == properties.Action.ActionModel.Type.RoutingTypeId).Run(properties);
        }

        public ActionResult Run(Guid businessUnit, string actionName, params string[] inputs)
        {
            return Run(Properties(businessUnit, actionName, inputs));
        }

        public static Document AddDocument(ActionProperties properties, string fileName, bool generated, string content)
        {
            // "quote.docx" gives DisplayName "quote" and Extension ".docx".
            var doc = new Document { DocumentId = Guid.NewGuid(), DisplayName = Path.GetFileNameWithoutExtension(fileName), Extension = Path.GetExtension(fileName) };
            // Only generated documents get a ProjectDocumentGuid, tied to a wizard document whose
            // template carries the same GUID.
            if (generated)
            {
                doc.ProjectDocumentGuid = Guid.NewGuid();
                properties.Wizard.Documents.Add(new WizardDocument { DocumentTemplateModel = new DocumentTemplate { DocumentGuid = doc.ProjectDocumentGuid } });
            }
            properties.Documents.Add(doc);
            // Content is stored as UTF-8 bytes, keyed by the document object.
            properties.DocumentContents[doc] = Encoding.UTF8.GetBytes(content);
            return doc;
        }

        public static string Output(ActionResult result, string name)
        {
            // Throws unless exactly one output has this name.
            return result.Outputs.Single(o => o.Name == name).Value;
        }

        // Reads the CRM stand-in directly, as the admin user.
        public OrganizationService Crm()
        {
            return new OrganizationService(CrmConnection.Parse(CrmConnectionString));
        }

        public Entity Retrieve(string entity, Guid id)
        {
            // ColumnSet(true) asks for all columns; the service is disposed after each call.
            using (var crm = Crm()) return crm.Retrieve(entity, id, new Microsoft.Xrm.Sdk.Query.ColumnSet(true));
        }

        public List<Entity> Find(string entity, string attribute, object value)
        {
            var query = new Microsoft.Xrm.Sdk.Query.QueryExpression(entity) { ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet(true) };
            // A single equality condition on one attribute.
            query.Criteria.AddCondition(attribute, Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, value);
            using (var crm = Crm()) return crm.RetrieveMultiple(query).Entities.ToList();
        }

        public void Dispose()
        {
            foreach (var p in servers)
            {
                // Kill throws InvalidOperationException for a process that has already exited;
                // catching it lets the rest still be killed.
                try { p.Kill(); } catch (InvalidOperationException) { }
            }
        }
    }

    /// <summary>
    /// Test classes marked [Collection("host")] share one Host, created before their first test and
    /// disposed after their last.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host> { }
}
