// Stand-in for a Dynamics CRM organisation: metadata, records and the request handlers, all computed from the seed file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using T = Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode;

class Opt { public int Value; public int? State; public string Label, Description; }
class Attr { public string Name, Entity; public T Type; public string[] Targets; public List<Opt> Options; public Attr Of; }
class Ent { public string Name, Id, PrimaryName; public Dictionary<string, Attr> Attrs = new Dictionary<string, Attr>(); public Dictionary<Guid, Entity> Rows = new Dictionary<Guid, Entity>(); }
class Rel { public string Name, Referenced, Referencing, Attribute; }

class Organization
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Dictionary<T, Type> Clr = new Dictionary<T, Type>
    {
        [T.String] = typeof(string), [T.Memo] = typeof(string), [T.EntityName] = typeof(string), [T.BigInt] = typeof(long), [T.Integer] = typeof(int),
        [T.Boolean] = typeof(bool), [T.DateTime] = typeof(DateTime), [T.Decimal] = typeof(decimal), [T.Money] = typeof(Money), [T.Double] = typeof(double),
        [T.Uniqueidentifier] = typeof(Guid), [T.Lookup] = typeof(EntityReference), [T.Customer] = typeof(EntityReference), [T.Owner] = typeof(EntityReference),
        [T.Picklist] = typeof(OptionSetValue), [T.State] = typeof(OptionSetValue), [T.Status] = typeof(OptionSetValue), [T.PartyList] = typeof(EntityCollection),
    };
    readonly Dictionary<string, Ent> Defs = new Dictionary<string, Ent>();
    readonly Dictionary<string, List<Opt>> OptionSets;
    readonly List<Rel> Rels;
    readonly List<(string Entity, string[] Attrs)> Rules;
    readonly string Version;
    readonly Guid OrgId, BuId;

    static Exception Err(string message) => new InvalidOperationException(message);
    static List<Opt> Opts(XElement x) => x.Elements("option").Select(o => new Opt { Value = (int)o.Attribute("value"), State = (int?)o.Attribute("state"), Label = (string)o.Attribute("label"), Description = (string)o.Attribute("description") }).ToList();

    public Organization(XElement root)
    {
        Version = (string)root.Attribute("version");
        OrgId = (Guid)root.Attribute("organizationid");
        BuId = (Guid)root.Attribute("businessunitid");
        foreach (var x in root.Elements("entity"))
        {
            var d = Defs[(string)x.Attribute("name")] = new Ent { Name = (string)x.Attribute("name"), Id = (string)x.Attribute("primaryid"), PrimaryName = (string)x.Attribute("primaryname") };
            foreach (var a in x.Elements("attribute"))
                d.Attrs[(string)a.Attribute("name")] = new Attr { Name = (string)a.Attribute("name"), Entity = d.Name, Type = (T)Enum.Parse(typeof(T), (string)a.Attribute("type")), Targets = ((string)a.Attribute("targets"))?.Split(' '), Options = Opts(a) };
            // Like CRM, each lookup and option set attribute has a read-only "<name>name" companion holding its display text.
            foreach (var a in d.Attrs.Values.Where(a => a.Type != T.PartyList && (a.Targets != null || a.Options.Count > 0)).ToList())
                d.Attrs[a.Name + "name"] = new Attr { Name = a.Name + "name", Entity = d.Name, Type = T.String, Options = new List<Opt>(), Of = a };
        }
        OptionSets = root.Elements("optionset").ToDictionary(x => (string)x.Attribute("name"), Opts);
        Rels = root.Elements("relationship").Select(x => new Rel { Name = (string)x.Attribute("name"), Referenced = (string)x.Attribute("referenced"), Referencing = (string)x.Attribute("referencing"), Attribute = (string)x.Attribute("attribute") }).ToList();
        Rules = root.Elements("duplicaterule").Select(x => ((string)x.Attribute("entity"), ((string)x.Attribute("attributes")).Split(' '))).ToList();
        var records = root.Element("records").Elements().ToList();
        foreach (var x in records)
        {
            var d = Def(x.Name.LocalName);
            var id = Guid.Parse((string)x.Attribute(d.Id));
            d.Rows[id] = new Entity(d.Name, id);
        }
        foreach (var x in records)
        {
            var d = Def(x.Name.LocalName);
            var src = new Entity(d.Name);
            foreach (var a in x.Attributes()) { var at = A(d, a.Name.LocalName); src[at.Name] = Wrap(at, Conv(at, a.Value)); }
            Write(d, d.Rows[(Guid)src[d.Id]], src);
        }
    }

    Ent Def(string name) => Defs.TryGetValue(name ?? "", out var d) ? d : throw Err($"The entity with a name = '{name}' was not found in the MetadataCache.");
    static Attr A(Ent d, string name) => d.Attrs.TryGetValue(name ?? "", out var a) ? a : throw Err($"'{d.Name}' entity doesn't contain attribute with Name = '{name}'.");
    static Entity Row(Ent d, Guid id) => d.Rows.TryGetValue(id, out var r) ? r : throw Err($"{d.Name} With Id = {id} Does Not Exist");
    static object Key(object v) => v is OptionSetValue o ? o.Value : v is EntityReference r ? r.Id : v is Money m ? m.Value : v;
    static OrganizationResponse R(OrganizationResponse r, params object[] kv)
    {
        for (int i = 0; i < kv.Length; i += 2) r.Results[(string)kv[i]] = kv[i + 1];
        return r;
    }

    public OrganizationResponse Handle(OrganizationRequest req, Guid caller, string user)
    {
        var p = req.Parameters;
        TV P<TV>(string k) => p.TryGetValue(k, out var v) && v is TV t ? t : throw Err($"Required field '{k}' is missing or has the wrong type.");
        if (caller != Guid.Empty) Row(Def("systemuser"), caller);
        switch (req.RequestName)
        {
            case "Create":
                var detect = p.TryGetValue("SuppressDuplicateDetection", out var s) && s is bool b && !b;
                return R(new CreateResponse(), "id", Create(P<Entity>("Target"), detect, Me(caller, user, false)));
            case "Retrieve":
            {
                var t = P<EntityReference>("Target");
                var d = Def(t.LogicalName);
                return R(new RetrieveResponse(), "Entity", Out(d, Row(d, t.Id), P<ColumnSet>("ColumnSet"), true));
            }
            case "Update":
            {
                var e = P<Entity>("Target");
                var d = Def(e.LogicalName);
                var id = e.Id != Guid.Empty ? e.Id : e.GetAttributeValue<Guid>(d.Id);
                var rec = new Entity(d.Name, id);
                foreach (var kv in Row(d, id).Attributes) rec[kv.Key] = kv.Value;
                Write(d, rec, e);
                d.Rows[id] = rec;
                return new UpdateResponse();
            }
            case "RetrieveMultiple": return R(new RetrieveMultipleResponse(), "EntityCollection", Query(P<QueryBase>("Query")));
            case "Associate":
                Associate(P<EntityReference>("Target"), P<Relationship>("Relationship"), P<EntityReferenceCollection>("RelatedEntities"));
                return new AssociateResponse();
            case "SetState":
                SetState(P<EntityReference>("EntityMoniker"), P<OptionSetValue>("State").Value, P<OptionSetValue>("Status").Value);
                return new SetStateResponse();
            case "WhoAmI": return R(new WhoAmIResponse(), "UserId", Me(caller, user, true), "BusinessUnitId", BuId, "OrganizationId", OrgId);
            case "RetrieveVersion": return R(new RetrieveVersionResponse(), "Version", Version);
            case "RetrieveAttribute": return R(new RetrieveAttributeResponse(), "AttributeMetadata", Meta(A(Def(P<string>("EntityLogicalName")), P<string>("LogicalName"))));
            case "RetrieveEntity": return R(new RetrieveEntityResponse(), "EntityMetadata", Meta(Def(P<string>("LogicalName")), P<EntityFilters>("EntityFilters")));
            case "RetrieveAllEntities": return R(new RetrieveAllEntitiesResponse(), "EntityMetadata", Defs.Values.Select(d => Meta(d, P<EntityFilters>("EntityFilters"))).ToArray());
            case "RetrieveOptionSet":
            {
                var n = P<string>("Name");
                var o = OptionSets.TryGetValue(n, out var l) ? l : throw Err($"Could not find optionset with name '{n}'.");
                return R(new RetrieveOptionSetResponse(), "OptionSetMetadata", new OptionSetMetadata(Options(o, T.Picklist)) { Name = n, IsGlobal = true });
            }
            case "RetrieveDuplicates":
            {
                var d = Def(P<string>("MatchingEntityName"));
                var page = p.TryGetValue("PagingInfo", out var pi) ? pi as PagingInfo : null;
                var found = Duplicates(d, P<Entity>("BusinessEntity")).Select(r => Out(d, r, new ColumnSet(true), true));
                if (page?.Count > 0) found = found.Skip(Math.Max(page.PageNumber - 1, 0) * page.Count).Take(page.Count);
                return R(new RetrieveDuplicatesResponse(), "DuplicateCollection", new EntityCollection(found.ToList()) { EntityName = d.Name });
            }
            // Any request name outside this switch throws here, unlike Dynamics CRM, which serves
            // many more messages such as Delete, Assign and Execute batches.
            default: throw Err($"The request '{req.RequestName}' is not supported by the CRM stand-in.");
        }
    }

    Guid Me(Guid caller, string user, bool required)
    {
        if (caller != Guid.Empty) return caller;
        var u = Def("systemuser").Rows.Values.FirstOrDefault(r => string.Equals(r.GetAttributeValue<string>("domainname"), user, StringComparison.OrdinalIgnoreCase));
        if (u == null && required) throw Err($"The user '{user}' is not a systemuser of the organization.");
        return u?.Id ?? Guid.Empty;
    }

    Guid Create(Entity e, bool detectDuplicates, Guid user)
    {
        var d = Def(e.LogicalName);
        var id = e.Id != Guid.Empty ? e.Id : e.GetAttributeValue<Guid?>(d.Id) ?? Guid.NewGuid();
        if (d.Rows.ContainsKey(id)) throw Err($"Cannot insert duplicate key: a {d.Name} with id {id} already exists.");
        var rec = new Entity(d.Name, id);
        if (d.Attrs.TryGetValue("statecode", out var st)) rec["statecode"] = new OptionSetValue(st.Options[0].Value);
        if (d.Attrs.ContainsKey("ownerid") && user != Guid.Empty) rec["ownerid"] = new EntityReference("systemuser", user);
        Write(d, rec, e);
        var dup = detectDuplicates ? Duplicates(d, rec).FirstOrDefault() : null;
        if (dup != null) throw Err($"A record was not created or updated because a duplicate of the current record already exists ({d.Name} {dup.Id}).");
        d.Rows[id] = rec;
        return id;
    }

    // Copies src's attributes onto rec after checking each against the metadata; "" and null clear an attribute.
    void Write(Ent d, Entity rec, Entity src)
    {
        foreach (var kv in src.Attributes.Where(kv => kv.Key != d.Id))
        {
            var v = Check(A(d, kv.Key), kv.Value);
            if (v == null) rec.Attributes.Remove(kv.Key); else rec[kv.Key] = v;
        }
        rec[d.Id] = rec.Id;
        if (d.Attrs.ContainsKey("firstname") && (src.Contains("firstname") || src.Contains("lastname")) && !src.Contains("fullname"))
            rec["fullname"] = string.Join(" ", new[] { "firstname", "lastname" }.Select(rec.GetAttributeValue<string>).Where(n => n != null));
        if (d.Attrs.TryGetValue("statuscode", out var sa) && rec.GetAttributeValue<OptionSetValue>("statecode") is OptionSetValue state)
        {
            var status = rec.GetAttributeValue<OptionSetValue>("statuscode");
            if (status == null || src.Contains("statecode") && !src.Contains("statuscode"))
                rec["statuscode"] = new OptionSetValue(sa.Options.First(o => o.State == state.Value).Value);
            else if (sa.Options.First(o => o.Value == status.Value).State != state.Value)
                throw Err($"{status.Value} is not a valid status code for state code {state.Value} on {d.Name} with Id {rec.Id}.");
        }
    }

    object Check(Attr a, object v)
    {
        if (a.Of != null) throw Err($"Attribute '{a.Name}' of {a.Entity} is read-only: it holds the name of '{a.Of.Name}'.");
        if (v == null || v as string == "") return null;
        if (!Clr[a.Type].IsInstanceOfType(v)) throw Err($"Incorrect type of attribute value {v.GetType().FullName} for attribute '{a.Name}' of type {a.Type}.");
        if (v is OptionSetValue o && !a.Options.Any(x => x.Value == o.Value)) throw Err($"{o.Value} is not a valid value of option set attribute '{a.Name}' of {a.Entity}.");
        if (v is EntityReference r) return Ref(a, r.LogicalName, r.Id);
        if (a.Type == T.EntityName) Def((string)v);
        if (v is EntityCollection c)
            return new EntityCollection(c.Entities.Select(x =>
            {
                if (x.LogicalName != "activityparty") throw Err($"Attribute '{a.Name}' holds activityparty records, not {x.LogicalName}.");
                var party = new Entity(x.LogicalName, x.Id != Guid.Empty ? x.Id : Guid.NewGuid());
                Write(Def(x.LogicalName), party, x);
                return party;
            }).ToList()) { EntityName = "activityparty" };
        return v;
    }

    EntityReference Ref(Attr a, string name, Guid id)
    {
        if (name == null) name = a.Targets.FirstOrDefault(t => Def(t).Rows.ContainsKey(id)) ?? a.Targets[0];
        if (!a.Targets.Contains(name)) throw Err($"'{name}' is not a valid target of lookup attribute '{a.Name}' of {a.Entity} (targets: {string.Join(", ", a.Targets)}).");
        Row(Def(name), id);
        return new EntityReference(name, id);
    }

    // Converts a query or seed value (text, DateTime, ...) to the comparable form of the attribute's type.
    static object Conv(Attr a, object x)
    {
        if (x == null || x as string == "") return null;
        try
        {
            switch (a.Type)
            {
                case T.String: case T.Memo: case T.EntityName: return Convert.ToString(x, Inv);
                case T.Integer: case T.Picklist: case T.State: case T.Status: return x is OptionSetValue o ? o.Value : Convert.ToInt32(x, Inv);
                case T.BigInt: return Convert.ToInt64(x, Inv);
                case T.Decimal: case T.Money: return x is Money m ? m.Value : Convert.ToDecimal(x, Inv);
                case T.Double: return Convert.ToDouble(x, Inv);
                case T.Boolean: return x as string == "1" || x as string != "0" && Convert.ToBoolean(x, Inv);
                case T.DateTime: return Convert.ToDateTime(x, Inv);
                case T.Uniqueidentifier: case T.Lookup: case T.Customer: case T.Owner: return x is EntityReference r ? r.Id : x is Guid g ? g : Guid.Parse((string)x);
            }
        }
        catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { }
        throw Err($"The value '{x}' is not valid for attribute '{a.Name}' of type {a.Type}.");
    }

    object Wrap(Attr a, object k) => k == null ? null : a.Type is T.Picklist or T.State or T.Status ? new OptionSetValue((int)k)
        : a.Type == T.Money ? new Money((decimal)k) : a.Targets != null ? Ref(a, null, (Guid)k) : k;

    string Display(Attr a, object v) => v is EntityReference r ? (Defs[r.LogicalName].Rows.TryGetValue(r.Id, out var x) ? x.GetAttributeValue<string>(Defs[r.LogicalName].PrimaryName) : null)
        : v is OptionSetValue o ? a.Options.First(p => p.Value == o.Value).Label : null;

    Entity Out(Ent d, Entity rec, ColumnSet cs, bool withId)
    {
        if (cs == null) throw Err("Required field 'ColumnSet' is missing.");
        var cols = cs.AllColumns ? rec.Attributes.Keys.ToList() : cs.Columns.Select(c => A(d, c).Name).Concat(withId ? new[] { d.Id } : new string[0]).Distinct().ToList();
        var e = new Entity(d.Name, cols.Contains(d.Id) ? rec.Id : Guid.Empty);
        foreach (var c in cols)
        {
            if (!rec.Attributes.TryGetValue(c, out var v)) continue;
            if (v is EntityReference r) v = new EntityReference(r.LogicalName, r.Id) { Name = Display(null, r) };
            if (v is OptionSetValue) e.FormattedValues[c] = Display(A(d, c), v);
            if (v is EntityCollection ec) v = new EntityCollection(ec.Entities.Select(p => Out(Def(p.LogicalName), p, new ColumnSet(true), true)).ToList()) { EntityName = ec.EntityName };
            e[c] = v;
        }
        return e;
    }

    EntityCollection Query(QueryBase q)
    {
        string name; ColumnSet cs; FilterExpression f = null; bool distinct;
        if (q is FetchExpression fx)
        {
            var fetch = XElement.Parse(fx.Query);
            var x = fetch.Element("entity");
            // A fetch containing filter, order or link-entity elements throws here, unlike
            // Dynamics CRM, where FetchXML applies them. Only the attribute list and the distinct
            // flag are read.
            if (fetch.Name != "fetch" || x == null || x.Elements().Any(e => e.Name != "attribute" && e.Name != "all-attributes"))
                throw Err("The CRM stand-in reads only <fetch><entity> with <attribute> or <all-attributes /> elements.");
            name = (string)x.Attribute("name");
            distinct = (bool?)fetch.Attribute("distinct") == true;
            cs = x.Element("all-attributes") != null ? new ColumnSet(true) : new ColumnSet(x.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray());
        }
        else if (q is QueryExpression qe && qe.LinkEntities.Count == 0)
        {
            name = qe.EntityName; cs = qe.ColumnSet; f = qe.Criteria; distinct = qe.Distinct;
        }
        else throw Err("The CRM stand-in supports QueryExpression without links and FetchExpression only.");
        var d = Def(name);
        Match(d, new Entity(d.Name), f);
        // Rows come back in dictionary order, and the QueryExpression's Orders, TopCount and
        // PageInfo are never read. Dynamics CRM sorts, limits and pages the results.
        var rows = d.Rows.Values.Where(r => Match(d, r, f)).Select(r => Out(d, r, cs, !distinct));
        if (distinct) rows = rows.GroupBy(r => string.Join("|", r.Attributes.Select(kv => kv.Key + "=" + Key(kv.Value)))).Select(g => g.First());
        return new EntityCollection(rows.ToList()) { EntityName = d.Name };
    }

    bool Match(Ent d, Entity r, FilterExpression f)
    {
        if (f == null) return true;
        var all = f.Conditions.Select(c => Cond(d, r, c)).Concat(f.Filters.Select(s => Match(d, r, s))).ToList();
        return f.FilterOperator == LogicalOperator.And ? all.All(b => b) : all.Count == 0 || all.Any(b => b);
    }

    bool Cond(Ent d, Entity r, ConditionExpression c)
    {
        var a = A(d, c.AttributeName);
        var v = a.Of == null ? (r.Attributes.TryGetValue(a.Name, out var raw) ? Key(raw) : null) : Display(a.Of, r.GetAttributeValue<object>(a.Of.Name));
        if (c.Operator == ConditionOperator.Null) return v == null;
        if (c.Operator == ConditionOperator.NotNull) return v != null;
        // Operators taking several values, such as In or Between, throw here, while Dynamics CRM
        // accepts them. Only the single-value operators in the switch below work, and the
        // remaining ones throw after it.
        if (c.Values.Count != 1) throw Err($"Condition operator {c.Operator} on '{a.Name}' takes one value.");
        var x = Conv(a, c.Values[0]);
        int Cmp() => v is string s ? string.Compare(s, (string)x, StringComparison.OrdinalIgnoreCase) : ((IComparable)v).CompareTo(x);
        bool text = a.Type is T.String or T.Memo or T.EntityName;
        bool Like(string pattern) => v != null && x != null && Regex.IsMatch((string)v, "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        switch (c.Operator)
        {
            // As in SQL, an empty value equals no record: a null attribute is not equal to "".
            case ConditionOperator.Equal: return v != null && x != null && Cmp() == 0;
            case ConditionOperator.NotEqual: return x == null ? v != null : v != null && Cmp() != 0;
            case ConditionOperator.GreaterThan: return v != null && x != null && Cmp() > 0;
            case ConditionOperator.GreaterEqual: return v != null && x != null && Cmp() >= 0;
            case ConditionOperator.LessThan: return v != null && x != null && Cmp() < 0;
            case ConditionOperator.LessEqual: return v != null && x != null && Cmp() <= 0;
            case ConditionOperator.Like when text: return Like((string)x);
            case ConditionOperator.NotLike when text: return v != null && x != null && !Like((string)x);
            case ConditionOperator.BeginsWith when text: return Like(x + "%");
            case ConditionOperator.EndsWith when text: return Like("%" + x);
        }
        throw Err($"Condition operator {c.Operator} is not valid for attribute '{a.Name}' of type {a.Type}.");
    }

    IEnumerable<Entity> Duplicates(Ent d, Entity e) => d.Rows.Values.Where(r => r.Id != e.Id && Rules.Any(u => u.Entity == d.Name && u.Attrs.All(n =>
    {
        object k = Key(e.GetAttributeValue<object>(n)), o = Key(r.GetAttributeValue<object>(n));
        return k != null && k as string != "" && (k is string s ? string.Equals(s, o as string, StringComparison.OrdinalIgnoreCase) : k.Equals(o));
    })));

    void Associate(EntityReference target, Relationship relationship, EntityReferenceCollection related)
    {
        Def(target.LogicalName);
        var r = Rels.FirstOrDefault(x => string.Equals(x.Name, relationship.SchemaName, StringComparison.OrdinalIgnoreCase)) ?? throw Err($"Could not find a relationship named '{relationship.SchemaName}'.");
        if (r.Referenced == r.Referencing && relationship.PrimaryEntityRole == null) throw Err($"The relationship '{r.Name}' is self-referencing: its PrimaryEntityRole must be set.");
        var targetIsReferenced = r.Referenced == r.Referencing ? relationship.PrimaryEntityRole == EntityRole.Referenced : target.LogicalName == r.Referenced;
        foreach (var other in related)
        {
            Def(other.LogicalName);
            var (parent, child) = targetIsReferenced ? (target, other) : (other, target);
            if (parent.LogicalName != r.Referenced || child.LogicalName != r.Referencing)
                throw Err($"The relationship '{r.Name}' links a {r.Referencing} to its {r.Referenced}, not a {child.LogicalName} to a {parent.LogicalName}.");
            var d = Def(child.LogicalName);
            Row(d, child.Id)[r.Attribute] = Ref(A(d, r.Attribute), parent.LogicalName, parent.Id);
        }
    }

    void SetState(EntityReference moniker, int state, int status)
    {
        var d = Def(moniker.LogicalName);
        var rec = Row(d, moniker.Id);
        var s = A(d, "statecode").Options.FirstOrDefault(o => o.Value == state) ?? throw Err($"{state} is not a valid state code on {d.Name}.");
        var statuses = A(d, "statuscode").Options;
        if (status == -1) status = statuses.First(o => o.State == state).Value;
        if (statuses.FirstOrDefault(o => o.Value == status)?.State != state)
            throw Err($"{status} is not a valid status code for state code {d.Name}State.{s.Label} on {d.Name} with Id {moniker.Id}.");
        rec["statecode"] = new OptionSetValue(state);
        rec["statuscode"] = new OptionSetValue(status);
    }

    static void Set(object o, string property, object value) => o.GetType().GetProperty(property).SetValue(o, value);

    static OptionMetadataCollection Options(List<Opt> opts, T type) => new OptionMetadataCollection(opts.Select(o =>
    {
        var m = type == T.Status ? new StatusOptionMetadata(o.Value, o.State) : type == T.State ? new StateOptionMetadata() : new OptionMetadata();
        m.Value = o.Value;
        m.Label = new Label(o.Label, 1033);
        if (o.Description != null) m.Description = new Label(o.Description, 1033);
        return m;
    }).ToList());

    static AttributeMetadata Meta(Attr a)
    {
        var kind = a.Targets != null ? "Lookup" : a.Type == T.Uniqueidentifier ? "UniqueIdentifier" : a.Type.ToString();
        var m = (AttributeMetadata)Activator.CreateInstance(typeof(AttributeMetadata).Assembly.GetType("Microsoft.Xrm.Sdk.Metadata." + kind + "AttributeMetadata"));
        m.LogicalName = m.SchemaName = a.Name;
        Set(m, "EntityLogicalName", a.Entity);
        Set(m, "AttributeType", (T?)a.Type);
        Set(m, "AttributeOf", a.Of?.Name);
        if (m is LookupAttributeMetadata l) l.Targets = a.Targets;
        if (m is EnumAttributeMetadata en) en.OptionSet = new OptionSetMetadata(Options(a.Options, a.Type)) { Name = a.Entity + "_" + a.Name, IsGlobal = false };
        return m;
    }

    static EntityMetadata Meta(Ent d, EntityFilters filters)
    {
        var m = new EntityMetadata { LogicalName = d.Name, SchemaName = d.Name };
        Set(m, "PrimaryIdAttribute", d.Id);
        Set(m, "PrimaryNameAttribute", d.PrimaryName);
        if ((filters & EntityFilters.Attributes) != 0) Set(m, "Attributes", d.Attrs.Values.Select(Meta).ToArray());
        return m;
    }
}
