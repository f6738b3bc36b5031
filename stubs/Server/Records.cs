// Stand-in for the business server's JSON-RPC: service "object", methods execute and execute_kw,
// signed in by database, user and token; search_read (domains with "=" and "ilike"), read, create
// and fields_get over the stored records, and the case lookups of the AI pane.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public sealed partial class StandInServer
    {
        /// <summary>A refusal the caller sees as a JSON-RPC error.</summary>
        private class Fault : Exception { public Fault(string message) : base(message) { } }

        private JToken JsonRpc(string text)
        {
            JObject request;
            try { request = Parse(text); }
            catch (Exception ex) { return RpcError(null, -32700, "Parse error: " + ex.Message); }
            try
            {
                JToken call = request["params"];
                var args = (JArray)call["args"];
                if ((string)call["service"] != "object") throw new Fault("Unknown service " + call["service"]);
                if ((string)args[0] != (string)Settings["database"]) throw new Fault("database \"" + args[0] + "\" does not exist");
                if ((string)args[1] != (string)Settings["user"] || (string)args[2] != (string)Settings["token"]) throw new Fault("Access Denied");
                JArray positional;
                JObject named = new JObject();
                if ((string)call["method"] == "execute") positional = new JArray(args.Skip(5));
                else if ((string)call["method"] == "execute_kw")
                {
                    positional = args.Count > 5 ? (JArray)args[5] : new JArray();
                    if (args.Count > 6) named = (JObject)args[6];
                }
                else throw new Fault("Unknown method " + call["method"]);
                return new JObject { ["jsonrpc"] = "2.0", ["id"] = request["id"], ["result"] = Call((string)args[3], (string)args[4], positional, named) };
            }
            catch (Exception ex) { return RpcError(request["id"], 200, ex.Message); }
        }

        /// <summary>
        /// The real server's error carries "Odoo Server Error" as its message and the name of the
        /// raised exception class in data.name; this stub always gives "Server Error" and
        /// "StandIn.Fault", with code -32700 only for unparsable text.
        /// </summary>
        private static JObject RpcError(JToken id, int code, string message)
        {
            return new JObject
            {
                ["jsonrpc"] = "2.0", ["id"] = id,
                ["error"] = new JObject { ["code"] = code, ["message"] = "Server Error", ["data"] = new JObject { ["name"] = "StandIn.Fault", ["message"] = message } }
            };
        }

        private JToken Call(string model, string method, JArray positional, JObject named)
        {
            if (model == "fendefen_mcp_chat") return Chat(method, positional, named);
            if (model == "fendefen_mcp_redaction_cache") return Cache(method, named);
            if (model == "fendefen_mcp_redaction_vocabulary") return Vocabulary(method, named);
            Model(model);
            Func<int, string, JToken> arg = (i, name) => positional.Count > i ? positional[i] : named[name];
            switch (method)
            {
                case "fields_get": return Model(model)["fields"];
                case "search_read": return new JArray(Search(model, arg(0, "domain")).Select(r => Out(model, r, arg(1, "fields"))));
                case "read":
                    JToken ids = arg(0, "ids");
                    return new JArray((ids is JArray ? ids.Select(i => (int)i) : new[] { (int)ids }).Select(id => Out(model, Find(model, id), arg(1, "fields"))));
                case "create":
                    JToken values = arg(0, "vals_list");
                    return values is JArray ? new JArray(values.Select(v => Create(model, (JObject)v))) : Create(model, (JObject)values);
            }
            throw new Fault("The method '" + method + "' does not exist on the model '" + model + "'");
        }

        private JObject Model(string model)
        {
            return (JObject)_db["models"][model ?? ""] ?? throw new Fault("Object " + model + " doesn't exist");
        }

        private JObject Field(string model, string field)
        {
            return (JObject)Model(model)["fields"][field] ?? throw new Fault("Invalid field '" + field + "' on model '" + model + "'");
        }

        /// <summary>The stored records; ir.model lists the models themselves.</summary>
        private IEnumerable<JObject> Records(string model)
        {
            // The real ir.model records carry many more fields; here each model has only id, model
            // and name, and its id is its position in the stored list, counting from 1.
            if (model == "ir.model")
                return ((JObject)_db["models"]).Properties().Select((m, i) => new JObject { ["id"] = i + 1, ["model"] = m.Name, ["name"] = m.Value["name"] });
            return Model(model)["records"].Cast<JObject>();
        }

        private JObject Find(string model, int id)
        {
            return Records(model).FirstOrDefault(r => (int)r["id"] == id)
                ?? throw new Fault("Record does not exist or has been deleted. (Record: " + model + "(" + id + ",))");
        }

        private static string Plain(JToken value)
        {
            return value == null || value.Type == JTokenType.Null ? "" : value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.None);
        }

        private IEnumerable<JObject> Search(string model, JToken domain)
        {
            IEnumerable<JObject> rows = Records(model);
            // Entries of the domain that are not lists, such as the "|", "&" and "!" prefix
            // operators of the real server's domains, are skipped here, so every term is joined by
            // AND; the real server applies those operators. It also accepts many operators besides
            // "=" and "ilike", which this stub refuses with a Fault.
            foreach (JArray term in (domain ?? new JArray()).OfType<JArray>().Where(t => t.Count > 0))
            {
                string field = (string)term[0], op = (string)term[1], wanted = Plain(term[2]);
                if (field != "id") Field(model, field);
                if (op == "=") rows = rows.Where(r => Plain(r[field]) == wanted);
                else if (op == "ilike") rows = rows.Where(r => Plain(r[field]).IndexOf(wanted.Trim('%'), StringComparison.OrdinalIgnoreCase) >= 0);
                else throw new Fault("Invalid operator " + op + " in domain");
            }
            return rows.ToList();
        }

        /// <summary>A record as the server answers it: many2one as [id, name], one2many as ids, unset as false.</summary>
        private JObject Out(string model, JObject record, JToken fields)
        {
            var names = fields != null && fields.Any() ? fields.Select(f => (string)f) : ((JObject)Model(model)["fields"]).Properties().Select(p => p.Name);
            var result = new JObject { ["id"] = record["id"] };
            foreach (string name in names.Where(n => n != "id"))
            {
                JObject field = Field(model, name);
                string type = (string)field["type"], relation = (string)field["relation"];
                if (type == "one2many")
                    result[name] = new JArray(Records(relation).Where(r => Plain(r[(string)field["relation_field"]]) == Plain(record["id"])).Select(r => r["id"]));
                else if (type == "many2one" && record[name] != null && record[name].Type == JTokenType.Integer)
                    result[name] = new JArray(record[name], Find(relation, (int)record[name])["name"]);
                else result[name] = record[name] ?? false;
            }
            return result;
        }

        private JToken Create(string model, JObject values)
        {
            var record = new JObject();
            foreach (var value in values.Properties())
            {
                JObject field = Field(model, value.Name);
                if ((string)field["type"] == "one2many") throw new Fault("The field '" + value.Name + "' cannot be written here");
                record[value.Name] = (string)field["type"] == "many2one" && Plain(value.Value) != "" && Plain(value.Value) != "false"
                    ? Find((string)field["relation"], (int)value.Value)["id"] : value.Value;
            }
            foreach (var required in ((JObject)Model(model)["fields"]).Properties().Where(p => (bool?)p.Value["required"] == true))
                if (Plain(record[required.Name]) == "") throw new Fault("The field '" + required.Value["string"] + "' is required");
            var records = (JArray)Model(model)["records"];
            int id = records.Count == 0 ? 1 : records.Max(r => (int)r["id"]) + 1;
            record.AddFirst(new JProperty("id", id));
            records.Add(record);
            Save();
            return id;
        }

        /// <summary>
        /// The case's values the redaction should know: the record's own fields and those of the
        /// contacts it links to, each field reported with what became of it.
        /// </summary>
        private JToken MatterEntities(JObject named)
        {
            string model = (string)named["res_model"];
            int id = (int?)named["res_id"] ?? 0;
            var result = new JObject { ["entities"] = new JArray(), ["problems"] = new JArray(), ["fields"] = new JArray() };
            JObject record = _db["models"][model ?? ""] == null ? null : Records(model).FirstOrDefault(r => (int)r["id"] == id);
            if (record == null) ((JArray)result["problems"]).Add("There is no " + model + " record " + id + " to read the case from.");
            else Gather(model, record, "", "", result, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            return result;
        }

        private void Gather(string model, JObject record, string path, string label, JObject result, HashSet<string> seen)
        {
            foreach (var field in ((JObject)Model(model)["fields"]).Properties())
            {
                string type = (string)field.Value["type"], kind = (string)field.Value["entity_kind"], relation = (string)field.Value["relation"];
                string fieldLabel = label + (string)field.Value["string"];
                if (type == "many2one" && path == "")
                {
                    bool contact = ((JObject)Model(relation)["fields"]).Properties().Any(f => f.Value["entity_kind"] != null);
                    if (contact && record[field.Name] != null && record[field.Name].Type == JTokenType.Integer)
                        Gather(relation, Find(relation, (int)record[field.Name]), field.Name + ".", fieldLabel + " / ", result, seen);
                    else
                        ((JArray)result["fields"]).Add(new JObject { ["path"] = field.Name, ["status"] = contact ? "empty" : "not_a_contact", ["model"] = relation, ["label"] = fieldLabel, ["value"] = "", ["kind"] = "", ["advisory"] = false });
                    continue;
                }
                if (kind == null) continue;
                if (kind == "party") kind = (bool?)record["is_company"] == true ? "organisation" : "person";
                string value = record[field.Name] != null && record[field.Name].Type == JTokenType.String ? ((string)record[field.Name]).Trim() : "";
                string status = value == "" ? "empty" : value.Length < 3 ? "too_short" : !seen.Add(value) ? "duplicate" : "entity";
                if (status == "entity")
                    ((JArray)result["entities"]).Add(new JObject { ["value"] = value, ["kind"] = kind, ["origin"] = model + "," + record["id"] + "." + field.Name });
                ((JArray)result["fields"]).Add(new JObject { ["path"] = path + field.Name, ["status"] = status, ["model"] = model, ["label"] = fieldLabel, ["value"] = value, ["kind"] = kind, ["advisory"] = kind == "locality" });
            }
        }

        /// <summary>Records of the case model whose name holds the pattern, by name, plus the one asked to be included.</summary>
        private JToken MatterSearch(JObject named)
        {
            string model = (string)named["res_model"], pattern = ((string)named["pattern"] ?? "").Trim();
            int limit = (int?)named["limit"] ?? 100, include = (int?)named["include_id"] ?? 0;
            if (_db["models"][model ?? ""] == null)
                return new JObject { ["records"] = new JArray(), ["truncated"] = false, ["problem"] = "This server has no model " + model + " to choose a case from." };
            var hits = Records(model).Where(r => Plain(r["name"]).IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(r => Plain(r["name"])).ToList();
            var rows = hits.Take(limit).ToList();
            rows.AddRange(Records(model).Where(r => (int)r["id"] == include && !rows.Contains(r)));
            return new JObject
            {
                ["records"] = new JArray(rows.Select(r => new JObject { ["id"] = r["id"], ["name"] = r["name"] })),
                ["truncated"] = hits.Count > limit, ["problem"] = ""
            };
        }
    }
}
