// Stand-in for the host platform's SDK: controllers over in-memory state that the host (the example) fills.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using Intelledox.Model;

namespace Intelledox.Controller
{
    public static class ConnectorSettingsElementTypeController
    {
        public static readonly Dictionary<Guid, string> SettingsTypes = new Dictionary<Guid, string>();
        public static readonly Dictionary<Guid, ConnectorSettingsElementType> ElementTypes = new Dictionary<Guid, ConnectorSettingsElementType>();
        // Values set for a business unit, keyed by (business unit, element type); others read their default.
        public static readonly Dictionary<Tuple<Guid, Guid>, string> Values = new Dictionary<Tuple<Guid, Guid>, string>();

        internal static void Register(Guid id, Guid settingsType, string name, string defaultValue)
        {
            ElementTypes[id] = new ConnectorSettingsElementType { ElementTypeGuid = id, SettingsTypeGuid = settingsType, Name = name, DefaultValue = defaultValue };
        }

        public static KeyedCollection<Guid, ConnectorSettingsElementType> GetConnectorSettingsElementTypes(Guid businessUnitGuid, Guid settingsType)
        {
            var result = new ElementCollection();
            foreach (var e in ElementTypes.Values.Where(e => e.SettingsTypeGuid == settingsType))
            {
                string value;
                result.Add(new ConnectorSettingsElementType
                {
                    ElementTypeGuid = e.ElementTypeGuid, SettingsTypeGuid = settingsType, Name = e.Name, DefaultValue = e.DefaultValue,
                    ElementValue = Values.TryGetValue(Tuple.Create(businessUnitGuid, e.ElementTypeGuid), out value) ? value : e.DefaultValue
                });
            }
            return result;
        }

        private class ElementCollection : KeyedCollection<Guid, ConnectorSettingsElementType>
        {
            protected override Guid GetKeyForItem(ConnectorSettingsElementType item) { return item.ElementTypeGuid; }
        }
    }

    public static class BusinessUnitController
    {
        public static readonly List<BusinessUnit> BusinessUnits = new List<BusinessUnit>();

        public static BusinessUnit GetBusinessUnit(Guid businessUnitGuid)
        {
            return BusinessUnits.First(b => b.BusinessUnitGuid == businessUnitGuid);
        }
    }

    public static class DataServiceController
    {
        public static readonly List<DataService> DataServices = new List<DataService>();

        // The list holds no connection details; GetDataService with the business unit's key reads them.
        public static IList<DataService> GetDataServices(Guid businessUnitGuid)
        {
            return DataServices.Where(d => d.BusinessUnitGuid == businessUnitGuid)
                .Select(d => new DataService { DataServiceGuid = d.DataServiceGuid, BusinessUnitGuid = d.BusinessUnitGuid, Name = d.Name, ProviderName = d.ProviderName, CredentialMethod = d.CredentialMethod })
                .ToList();
        }

        public static DataService GetDataService(Guid dataServiceGuid, byte[] tenantKey)
        {
            var ds = DataServices.First(d => d.DataServiceGuid == dataServiceGuid);
            if (tenantKey == null || !tenantKey.SequenceEqual(BusinessUnitController.GetBusinessUnit(ds.BusinessUnitGuid).TenantKey))
            {
                throw new UnauthorizedAccessException("Tenant key does not match the datasource's business unit.");
            }
            return ds;
        }
    }

    public static class DataObjectController
    {
        public static readonly List<DataObject> DataObjects = new List<DataObject>();

        public static IList<DataObject> GetDataObjects(Guid dataServiceGuid)
        {
            return DataObjects.Where(o => o.DataServiceGuid == dataServiceGuid).ToList();
        }
    }

    public static class UserController
    {
        public static readonly List<User> Users = new List<User>();

        public static User GetUser(Guid userGuid)
        {
            return Users.First(u => u.UserGuid == userGuid);
        }
    }

    public static class DatabaseController
    {
        public static void ExecuteSQLScript(string script)
        {
            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString))
            using (var cmd = new SqlCommand(script, conn))
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
