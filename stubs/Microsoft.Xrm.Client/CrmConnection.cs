// Stand-in for Microsoft.Xrm.Client: connection settings parsed from "Url=...; Domain=...; Username=...; Password=...".
using System;
using System.Data.Common;
using Microsoft.Xrm.Sdk;

namespace Microsoft.Xrm.Client
{
    public class CrmConnection
    {
        internal string Url, Domain, Username;
        public bool ProxyTypesEnabled { get; set; }
        public Guid CallerId { get; set; }

        /// <summary>
        /// Keeps only Url, Domain and Username. Password and every other key are read but dropped.
        /// </summary>
        public static CrmConnection Parse(string connectionString)
        {
            var b = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string V(string k) => b.TryGetValue(k, out var v) ? v.ToString() : null;
            var url = V("Url") ?? throw new ArgumentException("The CRM connection string has no Url.");
            return new CrmConnection { Url = url, Domain = V("Domain"), Username = V("Username") };
        }
    }

    public static class EntityExtensions
    {
        public static string GetFormattedAttributeValue(this Entity entity, string attributeLogicalName)
            => entity.FormattedValues.TryGetValue(attributeLogicalName, out var v) ? v : null;
    }
}
