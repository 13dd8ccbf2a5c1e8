// The example plays the host platform, one job a call: it loads the plug-in's providers as the host does,
// fills the host stand-in from host.xml, runs an action or a data-provider call and prints what comes back.
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Model;
using Intelledox.QAWizard;
using MicrosoftDynamicsConnector;

/// <summary>
/// Main fills the host's static controller lists from host.xml through LoadHost before dispatching
/// on the first argument, so every command sees the same business unit, users, settings and data
/// sources. The settings command lists setting values, the action command goes through RunAction
/// and the data command goes through RunData. RunAction builds one ActionProperties from its
/// arguments and passes it to the matching provider's Run method. RunData reads the connection
/// string and credentials from the named data service and passes them to each provider call. The
/// exit code is 0 on success, 1 when an action does not succeed, and 2 when the command is missing
/// or unknown.
/// </summary>
class Program
{
    /// <summary>
    /// Printed on standard error, with exit code 2, when no argument is given or the first argument
    /// is not a known command.
    /// </summary>
    const string Usage = @"usage:
  Example.exe settings
  Example.exe action ""<action name>"" [--user NAME] [--generated FILE] [--uploaded FILE] [""<input name>=<value>"" ...]
  Example.exe data ""<datasource>"" GetData|GetSchema|GetAvailableKeyFields ""<query>"" ""Entity|Option Set"" [field=value ...]
  Example.exe data ""<datasource>"" ObjectList ""Entity|Option Set"" [prefix]
  Example.exe data ""<datasource>"" ObjectTypes|TestConnection
In values, \n stands for a new line.";

    /// <summary>
    /// Set by LoadHost from host.xml. It is the business unit for the settings listing, the key
    /// half of each setting value and the BusinessUnitGuid of every data service and action run.
    /// </summary>
    static Guid businessUnit;

    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        // The host loads every action provider of the plug-in and initialises its data provider.
        var actions = typeof(xRMDataProvider).Assembly.GetTypes()
            .Where(t => typeof(ActionProvider).IsAssignableFrom(t) && !t.IsAbstract)
            .Select(t => (ActionProvider)Activator.CreateInstance(t, true)).ToList();
        var provider = new xRMDataProvider();
        // The provider is created before LoadHost because LoadHost resolves each dataobject's type
        // name through this provider's ObjectTypes.
        provider.Initialize("Microsoft Dynamics", new NameValueCollection());
        LoadHost(provider);

        switch (args[0])
        {
            case "settings":
                // Lists the element types of the first key in SettingsTypes only, for the business
                // unit loaded from host.xml; a missing default prints as "none".
                foreach (var e in ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(businessUnit, ConnectorSettingsElementTypeController.SettingsTypes.Keys.First()))
                {
                    Console.WriteLine(e.Name + " = " + e.ElementValue + " (default " + (e.DefaultValue ?? "none") + ")");
                }
                return 0;
            case "action":
                return RunAction(actions, args.Skip(1).ToArray());
            case "data":
                return RunData(provider, args.Skip(1).ToArray());
        }
        Console.Error.WriteLine(Usage);
        return 2;
    }

    static void LoadHost(xRMDataProvider provider)
    {
        // host.xml is found next to the executable, not in the current directory.
        var host = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.xml"));
        // The explicit Guid conversion throws when the attribute is absent, so host.xml must carry
        // businessUnit.
        businessUnit = (Guid)host.Attribute("businessUnit");
        BusinessUnitController.BusinessUnits.Add(new BusinessUnit { BusinessUnitGuid = businessUnit, TenantKey = Encoding.UTF8.GetBytes((string)host.Attribute("tenantKey")) });
        foreach (var s in host.Elements("setting"))
        {
            // The setting's name must equal an element type's Name, or First throws. Values are
            // keyed by (business unit, element type guid), so a repeated setting overwrites the
            // earlier one.
            var element = ConnectorSettingsElementTypeController.ElementTypes.Values.First(e => e.Name == (string)s.Attribute("name"));
            ConnectorSettingsElementTypeController.Values[Tuple.Create(businessUnit, element.ElementTypeGuid)] = s.Value;
        }
        foreach (var u in host.Elements("user"))
        {
            // Users keep file order; RunAction takes Users[0] as the default user, so host.xml
            // needs at least one user for actions.
            UserController.Users.Add(new User { UserGuid = (Guid)u.Attribute("id"), Username = (string)u.Attribute("name") });
        }
        foreach (var d in host.Elements("datasource"))
        {
            var ds = new DataService
            {
                DataServiceGuid = (Guid)d.Attribute("id"), BusinessUnitGuid = businessUnit, Name = (string)d.Attribute("name"), ProviderName = (string)d.Attribute("provider"),
                ConnectionString = (string)d.Attribute("connectionString"), Username = (string)d.Attribute("username"), Password = (string)d.Attribute("password")
            };
            DataServiceController.DataServices.Add(ds);
            foreach (var o in d.Elements("dataobject"))
            {
                DataObjectController.DataObjects.Add(new DataObject { DataServiceGuid = ds.DataServiceGuid, Name = (string)o.Attribute("name"), ObjectType = ObjectType(provider, (string)o.Attribute("type")) });
            }
        }
    }

    static Guid ObjectType(xRMDataProvider provider, string name)
    {
        // First throws InvalidOperationException when no object type has this name.
        return provider.ObjectTypes().First(o => o.Name == name).Id;
    }

    static int RunAction(System.Collections.Generic.List<ActionProvider> actions, string[] args)
    {
        // The action type is found by its display name, then the loaded provider whose
        // ActionTypeID equals that type's Id runs it.
        var type = ActionProvider.ActionTypes.Values.First(t => t.Name == args[0]);
        var action = actions.First(a => a.ActionTypeID() == type.Id);
        // Defaults: the first host user, fresh job and project guids and an empty answer file.
        // --user overrides the user.
        var properties = new ActionProperties
        {
            BusinessUnitGuid = businessUnit, UserGuid = UserController.Users[0].UserGuid, JobGuid = Guid.NewGuid(),
            Action = new WorkflowAction { ActionModel = new ActionModel { Name = type.Name, Type = new RoutingType { RoutingTypeId = type.Id } } },
            Wizard = new WizardSession { ProjectGuid = Guid.NewGuid(), AnswerFile = "<AnswerFile />" }
        };
        // Arguments are read left to right. A flag consumes the next argument through ++i, so a
        // flag given last indexes past the end and throws.
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == "--user")
            {
                properties.UserGuid = UserController.Users.First(u => u.Username == args[++i]).UserGuid;
            }
            else if (args[i] == "--generated" || args[i] == "--uploaded")
            {
                string file = args[++i];
                var doc = new Document { DocumentId = Guid.NewGuid(), DisplayName = Path.GetFileNameWithoutExtension(file), Extension = Path.GetExtension(file) };
                // i was already advanced past the file name, so args[i - 1] is the flag itself.
                if (args[i - 1] == "--generated")
                {
                    // The same new guid goes to the document and to a wizard document's template.
                    // A generated file is therefore listed both in Documents and among the
                    // wizard's documents, while an uploaded file is listed only in Documents.
                    doc.ProjectDocumentGuid = Guid.NewGuid();
                    properties.Wizard.Documents.Add(new WizardDocument { DocumentTemplateModel = new DocumentTemplate { DocumentGuid = doc.ProjectDocumentGuid } });
                }
                properties.Documents.Add(doc);
                properties.DocumentContents[doc] = File.ReadAllBytes(file);
            }
            else
            {
                // The name ends at the first '=', so a value may itself contain '='. An argument
                // without '=' makes IndexOf return -1, and Substring throws. Example:
                // "Body=a=b\nc" gives name "Body" and value "a=b", a real new line, then "c".
                string name = args[i].Substring(0, args[i].IndexOf('='));
                // The input name is matched against the attribute values of the action type, and
                // the matching key becomes ElementTypeId.
                properties.ActionInputs.Add(new ActionInput { ElementTypeId = type.Attributes.First(a => a.Value == name).Key, OutputValue = args[i].Substring(name.Length + 1).Replace("\\n", "\n") });
            }
        }

        var result = action.Run(properties);
        Console.WriteLine("Result: " + result.Result);
        foreach (var output in result.Outputs)
        {
            Console.WriteLine("Output " + output.Name + " = " + output.Value);
        }
        // Wizard messages print first, then the messages on the properties.
        foreach (var message in properties.Wizard.Messages.Select(m => m.Text).Concat(properties.Messages))
        {
            Console.WriteLine("Message: " + message);
        }
        // Any result other than Success maps to exit code 1.
        return result.Result == ActionResultType.Success ? 0 : 1;
    }

    static int RunData(xRMDataProvider provider, string[] args)
    {
        // args[0] names the data service and args[1] the sub-command. The service's stored
        // connection string and credentials serve every call below.
        var ds = DataServiceController.DataServices.First(d => d.Name == args[0]);
        string cs = ds.ConnectionString, user = ds.Username, password = ds.Password;
        switch (args[1])
        {
            case "TestConnection":
                Console.WriteLine(provider.TestConnection(cs, user, password, false));
                return 0;
            case "ObjectTypes":
                foreach (var t in provider.ObjectTypes()) Console.WriteLine(t.Name + " " + t.Id);
                return 0;
            case "ObjectList":
                // The optional fourth argument is a prefix for the object list; it is null when
                // absent.
                foreach (var o in provider.ObjectList(cs, ObjectType(provider, args[2]), user, password, false, args.Length > 3 ? args[3] : null)) Console.WriteLine(o);
                return 0;
        }

        // Simple field filters, all of them to hold: field=value.
        DataFilter criteria = null;
        // Filters start at args[4], after datasource, command, query and object type. Example:
        // "name=Contoso" "city=Perth" gives one AND filter with two EqualTo field subfilters.
        if (args.Length > 4)
        {
            criteria = new DataFilter { DataFilterType = ClauseType.AND };
            foreach (var f in args.Skip(4))
            {
                criteria.SubFilters.Add(new DataFilter { DataFilterType = ClauseType.Field, CompareType = ComparisonType.EqualTo, FieldName = f.Substring(0, f.IndexOf('=')), FieldValue = f.Substring(f.IndexOf('=') + 1) });
            }
        }
        // GetData, GetSchema and GetAvailableKeyFields all need args[3], the object type name.
        Guid type = ObjectType(provider, args[3]);
        // Any command other than GetSchema or GetAvailableKeyFields reaches GetData.
        DataTable table = args[1] == "GetSchema" ? provider.GetSchema(cs, args[2], type, criteria, user, password, false)
            : args[1] == "GetAvailableKeyFields" ? provider.GetAvailableKeyFields(cs, args[2], type, criteria, user, password, false)
            : provider.GetData(cs, args[2], type, criteria, user, password, false);
        // With no rows there is nothing to print per row, so the column names and types print
        // instead.
        if (table.Rows.Count == 0)
        {
            foreach (DataColumn c in table.Columns) Console.WriteLine(c.ColumnName + " (" + c.DataType.Name + ")");
            return 0;
        }
        // Rows print the columns that hold a value in some row.
        var columns = table.Columns.Cast<DataColumn>().Where(c => table.Rows.Cast<DataRow>().Any(r => !r.IsNull(c))).ToList();
        Console.WriteLine(string.Join("\t", columns.Select(c => c.ColumnName)));
        foreach (DataRow row in table.Rows)
        {
            // A null cell is DBNull, which Convert.ToString turns into an empty field.
            Console.WriteLine(string.Join("\t", columns.Select(c => Convert.ToString(row[c]))));
        }
        return 0;
    }
}
