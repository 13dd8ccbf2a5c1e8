// Stand-in for the host platform's SDK: the model classes that the plug-in reads and the example fills.
using System;
using System.Collections.Generic;

namespace Intelledox.Model
{
    public enum ClauseType { Field, AND, OR }

    public enum ComparisonType { Contains, DoesNotContain, EndsWith, EqualTo, GreaterThan, GreaterThanOrEqualTo, LessThan, LessThanOrEqualTo, NotEqualTo, StartsWith }

    public enum CredentialMethodType { Stored, WindowsHttp }

    public class DataFilter
    {
        public ClauseType DataFilterType { get; set; }
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
        public ComparisonType CompareType { get; set; }
        public List<DataFilter> SubFilters { get; } = new List<DataFilter>();
    }

    public class ActionInput
    {
        public Guid ElementTypeId { get; set; }
        public string OutputValue { get; set; }
    }

    public class ActionOutput
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class RoutingOption
    {
        public Guid ElementTypeId { get; set; }
        public string OutputValue { get; set; }
        public Guid RoutingOptionGuid { get; set; }
        public int RoutingOptionId { get; set; }
    }

    public class RoutingOptionCollection : List<RoutingOption> { }

    public class Document
    {
        public Guid DocumentId { get; set; }
        public Guid ProjectDocumentGuid { get; set; }
        public string DisplayName { get; set; }
        public string Extension { get; set; }
    }

    public class ConnectorSettingsElementType
    {
        public Guid ElementTypeGuid { get; set; }
        public Guid SettingsTypeGuid { get; set; }
        public string Name { get; set; }
        public string DefaultValue { get; set; }
        public string ElementValue { get; set; }
    }

    public class DataService
    {
        public Guid DataServiceGuid { get; set; }
        public Guid BusinessUnitGuid { get; set; }
        public string Name { get; set; }
        public string ProviderName { get; set; }
        public string ConnectionString { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public CredentialMethodType CredentialMethod { get; set; }
    }

    public class DataObject
    {
        public Guid DataServiceGuid { get; set; }
        public string Name { get; set; }
        public Guid ObjectType { get; set; }
    }

    public class User
    {
        public Guid UserGuid { get; set; }
        public string Username { get; set; }
    }

    public class BusinessUnit
    {
        public Guid BusinessUnitGuid { get; set; }
        public byte[] TenantKey { get; set; }
    }
}
