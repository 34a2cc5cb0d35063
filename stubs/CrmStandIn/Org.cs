// Stand-in for the CRM (it can't be had here): the in-memory org behind the SOAP and REST endpoints
// of CrmServer. One user, one REST client app, five objects with their fields, and the stored records.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CrmStandIn
{
    public class FieldDef
    {
        public string Name;
        public bool Createable;
        public bool Required;

        public FieldDef(string name, bool createable = true, bool required = false)
        {
            Name = name;
            Createable = createable;
            Required = required;
        }
    }

    public class ObjectDef
    {
        public string Name;
        public string Prefix;
        public List<FieldDef> Fields;

        public FieldDef Field(string name)
        {
            return Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public FieldDef RequireField(string name)
        {
            return Field(name) ?? throw new OrgException("INVALID_FIELD", "No such column '" + name + "' on entity '" + Name + "'.");
        }
    }

    public class Org
    {
        public string UserName = "admin@example.com";
        public string Password = "secret";
        public string SecurityToken = "TOKEN1";
        public bool IsSandbox;
        public bool PasswordExpired;
        public string ClientId = "client-key";
        public string ClientSecret = "client-secret";

        /// <summary>
        /// Only five objects, each with a handful of fields, where a real org has many more
        /// standard objects and fields; any other object name is treated as unsupported.
        /// </summary>
        public readonly List<ObjectDef> Objects = new List<ObjectDef>
        {
            Define("Account", "001", new FieldDef("Name", required: true), new FieldDef("Phone"), new FieldDef("Website"), new FieldDef("Industry")),
            Define("Campaign", "701", new FieldDef("Name", required: true), new FieldDef("Status"), new FieldDef("Type")),
            Define("Contact", "003", new FieldDef("FirstName"), new FieldDef("LastName", required: true), new FieldDef("Email"), new FieldDef("Phone")),
            Define("Lead", "00Q", new FieldDef("FirstName"), new FieldDef("LastName", required: true), new FieldDef("Company", required: true), new FieldDef("Email"), new FieldDef("Phone")),
            Define("Case", "500", new FieldDef("Subject"), new FieldDef("Description"), new FieldDef("Status"), new FieldDef("SuppliedEmail"))
        };

        /// <summary>Records by object name; each record maps field name to value and holds its Id.</summary>
        public readonly Dictionary<string, List<Dictionary<string, string>>> Records =
            new Dictionary<string, List<Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);

        private readonly HashSet<string> _sessions = new HashSet<string>();
        private int _counter;

        private static ObjectDef Define(string name, string prefix, params FieldDef[] fields)
        {
            var all = new List<FieldDef> { new FieldDef("Id", createable: false) };
            all.AddRange(fields);
            return new ObjectDef { Name = name, Prefix = prefix, Fields = all };
        }

        public ObjectDef Object(string name)
        {
            return Objects.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public bool CheckUser(string userName, string passwordAndToken)
        {
            // The security token is always required after the password, while the real service
            // accepts the password alone from trusted IP ranges.
            return string.Equals(userName, UserName, StringComparison.OrdinalIgnoreCase) && passwordAndToken == Password + SecurityToken;
        }

        /// <summary>
        /// Sessions last until ended or revoked; unlike real ones, they never time out after
        /// inactivity.
        /// </summary>
        public string NewSession()
        {
            lock (_sessions)
            {
                var id = "00D" + Guid.NewGuid().ToString("N");
                _sessions.Add(id);
                return id;
            }
        }

        public bool IsValidSession(string id)
        {
            lock (_sessions) return id != null && _sessions.Contains(id);
        }

        /// <summary>Ends every session and access token, as an expiry or a revocation does.</summary>
        public void RevokeAll()
        {
            lock (_sessions) _sessions.Clear();
        }

        public void EndSession(string id)
        {
            lock (_sessions) _sessions.Remove(id);
        }

        /// <summary>Checks the fields against the object, then stores a new record; returns its id.</summary>
        public string Create(string objectName, IDictionary<string, string> fields)
        {
            var def = Check(objectName, fields);
            foreach (var required in def.Fields.Where(f => f.Required))
            {
                string value;
                if (!TryGet(fields, required.Name, out value) || string.IsNullOrWhiteSpace(value))
                    throw new OrgException("REQUIRED_FIELD_MISSING", "Required fields are missing: [" + required.Name + "]");
            }

            lock (Records)
            {
                var id = def.Prefix + (++_counter).ToString().PadLeft(15, '0');
                var record = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "Id", id } };
                // Values are kept as the strings given, without the type checks the real service
                // does.
                foreach (var field in fields) record[def.Field(field.Key).Name] = field.Value;
                RecordsOf(def.Name).Add(record);
                return id;
            }
        }

        public void Update(string objectName, string id, IDictionary<string, string> fields)
        {
            var def = Check(objectName, fields);
            lock (Records)
            {
                var record = Find(def.Name, id);
                if (record == null) throw new OrgException("ENTITY_IS_DELETED", "entity is deleted or does not exist: " + id);
                foreach (var field in fields) record[def.Field(field.Key).Name] = field.Value;
            }
        }

        public Dictionary<string, string> Find(string objectName, string id)
        {
            lock (Records) return RecordsOf(objectName).FirstOrDefault(r => r["Id"] == id);
        }

        public List<Dictionary<string, string>> RecordsOf(string objectName)
        {
            List<Dictionary<string, string>> list;
            if (!Records.TryGetValue(objectName, out list)) Records[objectName] = list = new List<Dictionary<string, string>>();
            return list;
        }

        private ObjectDef Check(string objectName, IDictionary<string, string> fields)
        {
            var def = Object(objectName);
            if (def == null) throw new OrgException("INVALID_TYPE", "sObject type '" + objectName + "' is not supported.");
            foreach (var name in fields.Keys)
            {
                var field = def.RequireField(name);
                if (!field.Createable) throw new OrgException("INVALID_FIELD_FOR_INSERT_UPDATE", "Unable to create/update fields: " + field.Name + ".");
            }
            return def;
        }

        private static bool TryGet(IDictionary<string, string> fields, string name, out string value)
        {
            var key = fields.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            value = key == null ? null : fields[key];
            return key != null;
        }
    }

    public class OrgException : Exception
    {
        public string Code;

        public OrgException(string code, string message) : base(message)
        {
            Code = code;
        }
    }
}
