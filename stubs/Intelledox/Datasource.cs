// Stand-in for the host platform's SDK: the datasource provider base class that the host loads.
using System;
using System.Collections.Specialized;
using System.Data;
using Intelledox.Controller;
using Intelledox.Model;

namespace Intelledox.Datasource
{
    public abstract class DatasourceProvider
    {
        public abstract bool CanInsert { get; }
        public abstract bool CanUpdate { get; }

        public virtual void Initialize(string name, NameValueCollection config)
        {
        }

        protected void RegisterConnectorSettingsType(Guid settingsType, string name)
        {
            ConnectorSettingsElementTypeController.SettingsTypes[settingsType] = name;
        }

        protected void RegisterConnectorSettingsElementType(Guid id, Guid settingsType, string name, bool encrypted, int sortOrder, string defaultValue)
        {
            ConnectorSettingsElementTypeController.Register(id, settingsType, name, defaultValue);
        }

        public abstract DataTable GetAvailableKeyFields(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract DataTable GetData(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract IDataReader GetDataReader(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract DataTable GetSchema(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract string[] ObjectList(string connectionString, Guid objectType, string username, string password, bool windowsAuthentication, string prefixText);
        public abstract ObjectType[] ObjectTypes();
        public abstract bool TestConnection(string connectionString, string userName, string password, bool windowsAuthentication);
        public abstract bool Update(string connectionString, string query, Guid objectType, DataFilter criteria, DataTable data, string username, string password, bool windowsAuthentication);

        public static void LogEvent(string message, int level)
        {
            Console.Error.WriteLine("[" + level + "] " + message);
        }

        public class ObjectType
        {
            public ObjectType(Guid id, string name, bool canInsert, bool canUpdate)
            {
                Id = id;
                Name = name;
            }

            public Guid Id { get; private set; }
            public string Name { get; private set; }
        }
    }

    public class IntelledoxDatasourceException : Exception
    {
        public IntelledoxDatasourceException(string message, Exception inner) : base(message, inner) { }
    }
}
