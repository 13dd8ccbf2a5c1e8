/*
 * Calls the data provider and CrmConnectionHelper.GetOrgService the way the host does, through the
 * shared host fixture. F builds one field clause and Group wraps clauses under AND or OR. Names
 * limits every query to the three seed accounts with a single accountid clause, so accounts
 * created by other tests never change the expected lists. Three kinds of connection are used: the
 * host's CRM connection string, a bare "Url=" with a separate user name and password, and an
 * address where nothing listens, which shows that bracketed field lists are read without
 * contacting CRM.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Intelledox.Controller;
using Intelledox.Datasource;
using Intelledox.Model;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk.Client;
using Xunit;

namespace MicrosoftDynamicsConnector.Tests
{
    // The data provider and the connection helper against the CRM stand-in, as the host calls them.
    [Collection("host")]
    public class DataProviderTests
    {
        /// <summary>
        /// Names depends on an EqualTo clause with a '|'-separated value matching any of the listed
        /// ids; Names() with no conditions returns all three accounts.
        /// </summary>
        private static readonly string SeedAccounts = string.Join("|", Host.Contoso, Host.Fabrikam, Host.AdventureWorks);
        private readonly Host host;

        public DataProviderTests(Host host)
        {
            this.host = host;
        }

        private static DataFilter F(string field, ComparisonType compare, string value)
        {
            return new DataFilter { DataFilterType = ClauseType.Field, FieldName = field, CompareType = compare, FieldValue = value };
        }

        private static DataFilter Group(ClauseType type, params DataFilter[] subFilters)
        {
            var group = new DataFilter { DataFilterType = type };
            group.SubFilters.AddRange(subFilters);
            return group;
        }

        /// <summary>
        /// Every GetData call in these tests goes through the host's CRM connection string.
        /// </summary>
        private DataTable GetData(string query, Guid objectType, DataFilter criteria)
        {
            return host.Provider.GetData(host.CrmConnectionString, query, objectType, criteria, null, null, false);
        }

        // Sorted names of the seed accounts (accountid = a|b|c) that also match the conditions.
        private string Names(params DataFilter[] conditions)
        {
            // The accountid clause comes first and every condition is ANDed with it, so an OR
            // group passed in stays nested inside the AND. Example: Names(F("name", EqualTo,
            // "Fabrikam Inc")) keeps only the seed account named Fabrikam, giving "Fabrikam Inc".
            var criteria = Group(ClauseType.AND, new[] { F("accountid", ComparisonType.EqualTo, SeedAccounts) }.Concat(conditions).ToArray());
            // "account [name]" asks for the name column only; names are sorted and joined with
            // commas, so "" means no match.
            return string.Join(",", GetData("account [name]", Host.EntityType, criteria).Rows.Cast<DataRow>().Select(r => (string)r["name"]).OrderBy(n => n));
        }

        private static string[] Columns(DataTable table)
        {
            return table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
        }

        private static Guid WhoAmI(OrganizationService service)
        {
            // Disposes the service after one WhoAmI call and returns the user CRM sees as the
            // caller, which is the impersonated user when a CallerId is set.
            using (service) return ((WhoAmIResponse)service.Execute(new WhoAmIRequest())).UserId;
        }

        [Fact]
        public void InitializeRegistersConnectorSettingsWithDefaults()
        {
            // Looks the settings up by their fixed ids; the connection string setting has no
            // default value, and each of the other four defaults to "False".
            var settings = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(Guid.NewGuid(), new Guid("f92542ad-fbc6-4c47-92b1-de5c8b286eaa"));
            var expected = new[]
            {
                Tuple.Create("c3d598e5-f31c-4932-a8e1-963df12f9143", "Dynamics Connection String", (string)null),
                Tuple.Create("fd0e601b-716f-404f-bf08-308c9a0e7ac0", "Suppress duplicate detection [True|False]", "False"),
                Tuple.Create("f74187d3-477e-47db-91f5-2f4bf8cae977", "Update duplicate on create [True|False]", "False"),
                Tuple.Create("effe86ee-1f98-406c-bf13-32ed1efc2764", "Debug Mode [true|false]", "False"),
                Tuple.Create("4312923e-40b8-4f96-b93f-585f2311f5af", "Force Impersonate [true|false]", "False"),
            };
            foreach (var e in expected)
            {
                var setting = settings[new Guid(e.Item1)];
                Assert.Equal(e.Item2, setting.Name);
                Assert.Equal(e.Item3, setting.ElementValue);
            }
        }

        [Fact]
        public void ObjectListOffersEachEntityInBothFormsSortedAndByPrefix()
        {
            var p = host.Provider;
            var all = p.ObjectList(host.CrmConnectionString, Host.EntityType, null, null, false, null);
            // Sixteen entries, because each entity appears both bare and with its bracketed key
            // and name fields, and the list comes back already sorted.
            Assert.Equal(16, all.Length);
            Assert.Contains("contact", all);
            Assert.Contains("contact [contactid|fullname]", all);
            Assert.Equal(all.OrderBy(s => s).ToArray(), all);
            // The prefix filter ignores case, so "ACC" matches both forms of account.
            Assert.Equal(new[] { "account", "account [accountid|name]" }, p.ObjectList(host.CrmConnectionString, Host.EntityType, null, null, false, "ACC"));
            // Option sets are never offered in the object list.
            Assert.Empty(p.ObjectList(host.CrmConnectionString, Host.OptionSetType, null, null, false, null));
            Assert.Equal(new[] { Host.EntityType + " Entity", Host.OptionSetType + " Option Set" }, p.ObjectTypes().Select(t => t.Id + " " + t.Name));
        }

        [Fact]
        public void TestConnectionIsTrueWhenCrmReportsVersion()
        {
            Assert.True(host.Provider.TestConnection("Url=" + host.CrmUrl, "CONTOSO\\admin", "x", false));
        }

        [Fact]
        public void SchemaAndKeyFieldsFromBracketsWithoutCrmOrTypedFromMetadata()
        {
            var p = host.Provider;
            // Nothing listens on port 1, so any call that needed CRM here would fail.
            const string offline = "Url=http://localhost:1/";
            var bracketed = p.GetSchema(offline, "account [name|telephone1]", Host.EntityType, null, null, null, false);
            Assert.Equal(new[] { "name", "telephone1" }, Columns(bracketed));
            // Key fields accept ", " as a separator as well as "|", and "(ImpersonateUser)" is
            // always appended as the last key.
            Assert.Equal(new[] { "name", "telephone1", "(ImpersonateUser)" }, Columns(p.GetAvailableKeyFields(offline, "account [name, telephone1]", Host.EntityType, null, null, null, false)));
            Assert.Equal(new[] { "(ImpersonateUser)" }, Columns(p.GetAvailableKeyFields(offline, "budgetstatus", Host.OptionSetType, null, null, null, false)));

            // Without brackets the columns come from CRM metadata, each with its own .NET type;
            // revenue and lookup name columns are plain strings.
            var schema = p.GetSchema(host.CrmConnectionString, "account", Host.EntityType, null, null, null, false);
            Assert.Equal(typeof(int), schema.Columns["numberofemployees"].DataType);
            Assert.Equal(typeof(bool), schema.Columns["creditonhold"].DataType);
            Assert.Equal(typeof(string), schema.Columns["revenue"].DataType);
            Assert.Equal(typeof(long), schema.Columns["versionnumber"].DataType);
            Assert.Equal(typeof(decimal), schema.Columns["exchangerate"].DataType);
            Assert.Equal(typeof(double), schema.Columns["address1_latitude"].DataType);
            Assert.Equal(typeof(string), schema.Columns["primarycontactidname"].DataType);

            var keys = p.GetAvailableKeyFields("Url=" + host.CrmUrl, "contact", Host.EntityType, null, "CONTOSO\\admin", "x", false);
            Assert.Equal(typeof(DateTime), keys.Columns["birthdate"].DataType);
            Assert.Equal("(ImpersonateUser)", Columns(keys).Last());

            var optionSet = p.GetSchema(host.CrmConnectionString, "budgetstatus", Host.OptionSetType, null, null, null, false);
            Assert.Equal(new[] { "Key", "Value", "Description" }, Columns(optionSet));
            Assert.Equal(typeof(int), optionSet.Columns["Value"].DataType);
            // Option set schemas always have the columns Key, Value and Description, with Key
            // limited to 255 characters.
            Assert.Equal(255, optionSet.Columns["Key"].MaxLength);

            // An entity CRM does not know surfaces as IntelledoxDatasourceException.
            Assert.Throws<IntelledoxDatasourceException>(() => p.GetSchema(host.CrmConnectionString, "nosuchentity", Host.EntityType, null, null, null, false));
        }

        [Fact]
        public void GetDataFillsAllColumnsWithOptionSetAndLookupNames()
        {
            // A bare entity name returns every column; option set fields give the raw value as a
            // string plus a "name" column with the label, and lookups give the id plus a "name"
            // column with the target's name.
            var row = GetData("account", Host.EntityType, F("accountid", ComparisonType.EqualTo, Host.Contoso.ToString())).Rows.Cast<DataRow>().Single();
            Assert.Equal("Contoso Ltd", row["name"]);
            Assert.Equal(250, row["numberofemployees"]);
            Assert.Equal(false, row["creditonhold"]);
            Assert.Equal("1500000", row["revenue"]);
            Assert.Equal("0", row["statecode"]);
            Assert.Equal("Active", row["statecodename"]);
            Assert.Equal("Preferred Customer", row["accountcategorycodename"]);
            Assert.Equal(Host.Jane.ToString(), row["primarycontactid"]);
            Assert.Equal("Jane Citizen", row["primarycontactidname"]);
            Assert.Equal("CRM Admin", row["owneridname"]);
            // The provider is read-only: Update throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => host.Provider.Update(host.CrmConnectionString, "account", Host.EntityType, null, new DataTable(), null, null, false));
        }

        [Fact]
        public void GetDataReaderWithoutFilterReadsThroughFetchXml()
        {
            var seen = new List<string>();
            using (var reader = host.Provider.GetDataReader(host.CrmConnectionString, "account [name|address1_city]", Host.EntityType, null, null, null, false))
            {
                while (reader.Read())
                {
                    // telephone1 is outside the bracket list, so it reads as empty here even for
                    // Contoso, which has a phone number.
                    seen.Add(reader["name"] + "/" + reader["address1_city"] + "/" + reader["telephone1"]);
                }
            }
            Assert.Contains("Contoso Ltd/Sydney/", seen);
            Assert.Contains("Fabrikam Inc/Melbourne/", seen);
            Assert.Contains("Adventure Works/Sydney/", seen);

            // A null filter returns every contact, so Jane is picked out by her id.
            var jane = GetData("contact", Host.EntityType, null).Rows.Cast<DataRow>().Single(r => (string)r["contactid"] == Host.Jane.ToString());
            Assert.Equal("jane@contoso.com", jane["emailaddress1"]);
            Assert.Equal("Female", jane["gendercodename"]);
            Assert.Equal("Contoso Ltd", jane["parentcustomeridname"]);
        }

        [Fact]
        public void FormFiltersBecomeCrmConditions()
        {
            Assert.Equal("Adventure Works,Contoso Ltd,Fabrikam Inc", Names());
            Assert.Equal("Fabrikam Inc", Names(F("name", ComparisonType.EqualTo, "Fabrikam Inc")));
            Assert.Equal("Adventure Works,Contoso Ltd", Names(F("name", ComparisonType.NotEqualTo, "Fabrikam Inc")));
            // Contains ignores case, so "works" matches "Adventure Works".
            Assert.Equal("Adventure Works", Names(F("name", ComparisonType.Contains, "works")));
            Assert.Equal("Contoso Ltd", Names(F("name", ComparisonType.StartsWith, "Con")));
            Assert.Equal("Contoso Ltd", Names(F("numberofemployees", ComparisonType.GreaterThan, "100")));
            // Comparing with an empty string matches accounts where the field is unset.
            Assert.Equal("Adventure Works,Fabrikam Inc", Names(F("telephone1", ComparisonType.EqualTo, "")));
            // The same filter without the seed restriction confirms Contoso, which has a phone
            // number, is excluded.
            var unset = GetData("account [name]", Host.EntityType, F("telephone1", ComparisonType.EqualTo, "")).Rows.Cast<DataRow>().Select(r => (string)r["name"]).ToList();
            Assert.Contains("Fabrikam Inc", unset);
            Assert.DoesNotContain("Contoso Ltd", unset);
            Assert.Equal("Contoso Ltd", Names(F("telephone1", ComparisonType.NotEqualTo, "")));
            // The "{NULL}" token matches accounts with no employee count.
            Assert.Equal("Adventure Works", Names(F("numberofemployees", ComparisonType.EqualTo, "{NULL}")));
            Assert.Equal("Contoso Ltd,Fabrikam Inc", Names(Group(ClauseType.OR, F("name", ComparisonType.StartsWith, "Fab"), F("numberofemployees", ComparisonType.GreaterThan, "100"))));
            // An unknown field name yields no rows rather than an exception.
            Assert.Empty(GetData("account", Host.EntityType, F("nosuchfield", ComparisonType.EqualTo, "x")).Rows);
        }

        [Fact]
        public void CurrentUserIdIsWhoAmIOrTheImpersonatedUser()
        {
            // "{currentuserid}" is matched in any case and becomes the WhoAmI user, the admin who
            // owns Adventure Works and Contoso.
            Assert.Equal("Adventure Works,Contoso Ltd", Names(F("ownerid", ComparisonType.EqualTo, "{currentuserid}")));
            // The "(ImpersonateUser)" clause filters no data; it makes jsmith the caller, so the
            // token resolves to jsmith, who owns Fabrikam.
            Assert.Equal("Fabrikam Inc", Names(F("ownerid", ComparisonType.EqualTo, "{CurrentUserId}"), F("(ImpersonateUser)", ComparisonType.EqualTo, "CONTOSO\\jsmith")));
        }

        [Fact]
        public void GetDataReadsGlobalAndEntityOptionSets()
        {
            Func<string, string[]> options = name => GetData(name, Host.OptionSetType, null).Rows.Cast<DataRow>()
                .Select(r => r["Key"] + "/" + r["Value"] + "/" + r["Description"]).ToArray();
            Assert.Equal(new[]
            {
                "No Committed Budget/0/No budget has been set aside.", "May Buy/1/Budget may be found.",
                "Can Buy/2/Budget is available.", "Will Buy/3/Budget is committed."
            }, options("budgetstatus"));
            Assert.Equal(new[] { "Preferred Customer/1/", "Standard/2/" }, options("account.accountcategorycode"));
        }

        [Fact]
        public void GetOrgServiceResolvesDatasourceAndImpersonates()
        {
            var bu = host.NewBusinessUnit();
            // A name in braces is looked up, ignoring case, among the business unit's data
            // sources.
            Assert.Equal(Host.CrmAdmin, WhoAmI(CrmConnectionHelper.GetOrgService("{Sales CRM}", bu)));
            var impersonating = CrmConnectionHelper.GetOrgService("{sales crm}", bu, "CONTOSO\\jsmith");
            // Impersonation sets CallerId on the proxy, and CRM then reports jsmith as the caller.
            Assert.Equal(Host.CrmJsmith, ((OrganizationServiceProxy)impersonating.InnerService).CallerId);
            Assert.Equal(Host.CrmJsmith, WhoAmI(impersonating));
            // A user name CRM cannot find throws ApplicationException instead of silently running
            // as the admin.
            var ex = Assert.Throws<ApplicationException>(() => CrmConnectionHelper.GetOrgService("{Sales CRM}", bu, "CONTOSO\\nobody"));
            Assert.Contains("Unable to find user for impersonation", ex.Message);
            // A plain connection string is accepted in place of a braced data source name.
            Assert.Equal(Host.CrmAdmin, WhoAmI(CrmConnectionHelper.GetOrgService(host.CrmConnectionString, bu)));
        }

        [Fact]
        public void GivenCredentialsOverrideTheConnectionStringsAndBlankOnesKeepThem()
        {
            string url = "Url=" + host.CrmUrl;
            Assert.Equal(Host.CrmJsmith, WhoAmI(CrmConnectionHelper.GetOrgService(url + "; Domain=FABRIKAM; Username=admin; Password=x", "CONTOSO\\jsmith", "y")));
            // A user name without a domain keeps the Domain from the connection string.
            Assert.Equal(Host.CrmJsmith, WhoAmI(CrmConnectionHelper.GetOrgService(url + "; Domain=CONTOSO; Username=admin", "jsmith", null)));
            // A blank user name and an empty password leave the connection string's own
            // credentials in use, so the caller stays the admin.
            Assert.Equal(Host.CrmAdmin, WhoAmI(CrmConnectionHelper.GetOrgService(host.CrmConnectionString, " ", "")));
        }
    }
}
