// Stand-in for the business server's AI chat (fendefen_mcp_chat), its redaction cache
// (fendefen_mcp_redaction_cache) and its office vocabulary (fendefen_mcp_redaction_vocabulary).
// The AI turn is a plain stand-in: after reply_delay_ms its reply is made from the message it got.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public sealed partial class StandInServer
    {
        private static readonly Regex Placeholder = new Regex(@"\[\[E\d+(?:-[^\]]*)?\]\]");

        private JArray Chats { get { return (JArray)_db["chats"]; } }

        private int Next(string counter)
        {
            int next = (int?)_db[counter] ?? 1;
            _db[counter] = next + 1;
            return next;
        }

        private JToken Chat(string method, JArray positional, JObject named)
        {
            switch (method)
            {
                case "plugin_api_version":
                    return new JObject { ["api_version"] = Settings["api_version"], ["api_minimum"] = Settings["api_minimum"], ["module_version"] = Settings["module_version"], ["download_url"] = Url + "/versions.json" };
                case "plugin_personas": return _db["personas"];
                case "plugin_matter_entities": return MatterEntities(named);
                case "plugin_matter_search": return MatterSearch(named);
                case "plugin_open":
                    var opened = new JObject
                    {
                        ["id"] = Next("next_chat_id"), ["res_model"] = named["res_model"], ["res_id"] = named["res_id"], ["document_uuid"] = named["document_uuid"],
                        ["persona_id"] = named["persona_id"] ?? 0, ["title"] = named["title"] ?? "", ["privacy_level"] = named["privacy_level"] ?? "normal",
                        ["messages"] = new JArray(), ["run_state"] = "idle", ["spent"] = 0
                    };
                    Chats.Add(opened);
                    Save();
                    return new JObject { ["chat_id"] = opened["id"] };
                case "plugin_resume":
                    string uuid = (string)named["document_uuid"] ?? "";
                    JToken newest = Chats.LastOrDefault(c => uuid != "" && (string)c["document_uuid"] == uuid);
                    return newest == null ? new JObject { ["chat_id"] = 0 }
                        : new JObject { ["chat_id"] = newest["id"], ["persona_id"] = newest["persona_id"], ["privacy_level"] = newest["privacy_level"] };
            }
            int id = positional.Count > 0 && positional[0] is JArray && positional[0].Any() ? (int)positional[0][0] : 0;
            JObject chat = (JObject)Chats.FirstOrDefault(c => (int)c["id"] == id)
                ?? throw new Fault("Record does not exist or has been deleted. (Record: fendefen_mcp_chat(" + id + ",))");
            Finish(chat);
            switch (method)
            {
                case "plugin_forget": chat.Remove(); break;
                case "plugin_decision_taken": chat.Remove("decision"); break;
                case "plugin_stop":
                    if (chat["pending"] != null) { chat.Remove("pending"); chat["run_state"] = "stopped"; }
                    break;
                case "plugin_send":
                    string prompt = (string)named["prompt"] ?? "";
                    if (chat["pending"] != null) return new JObject { ["ok"] = false, ["reason"] = "busy - the previous question is still being answered" };
                    if (prompt.Trim() == "") return new JObject { ["ok"] = false, ["reason"] = "the message is empty" };
                    if (named["document"] != null) { chat["document"] = named["document"]; chat["redacted"] = named["redacted"]; }
                    ((JArray)chat["messages"]).Add(new JObject { ["id"] = Next("next_message_id"), ["role"] = "user", ["speaker"] = Find("res.users", int.Parse((string)Settings["user"]))["name"], ["text"] = prompt, ["html"] = "" });
                    chat["pending"] = new JObject { ["prompt"] = prompt, ["due"] = DateTime.UtcNow.AddMilliseconds((int)Settings["reply_delay_ms"]).Ticks };
                    chat["run_state"] = "running";
                    Save();
                    return new JObject { ["ok"] = true };
                case "plugin_poll":
                    int after = (int?)named["after_message_id"] ?? 0;
                    var messages = (JArray)chat["messages"];
                    return new JObject
                    {
                        ["run_state"] = chat["run_state"], ["is_running"] = chat["pending"] != null,
                        ["messages"] = new JArray(messages.Where(m => (int)m["id"] > after)),
                        ["decision"] = chat["decision"] ?? false,
                        ["tokens"] = new JObject
                        {
                            ["spent"] = chat["spent"], ["window"] = Settings["token_window"],
                            ["next"] = (((string)chat["document"] ?? "").Length + messages.Sum(m => ((string)m["text"]).Length)) / 4
                        }
                    };
                default: throw new Fault("The method '" + method + "' does not exist on the model 'fendefen_mcp_chat'");
            }
            Save();
            return true;
        }

        /// <summary>Stores the reply of a run whose time has come.</summary>
        private void Finish(JObject chat)
        {
            JToken pending = chat["pending"];
            if (pending == null || DateTime.UtcNow.Ticks < (long)pending["due"]) return;
            string prompt = (string)pending["prompt"], document = (string)chat["document"];
            string speaker = (string)_db["personas"].Where(p => (int)p["id"] == (int)chat["persona_id"]).Select(p => p["name"]).FirstOrDefault() ?? "FendeFen assistant";
            JObject decision;
            string text, html;
            Reply(prompt, document, out text, out html, out decision);
            ((JArray)chat["messages"]).Add(new JObject { ["id"] = Next("next_message_id"), ["role"] = "assistant", ["speaker"] = speaker, ["text"] = text, ["html"] = html });
            if (decision != null) chat["decision"] = decision;
            chat["spent"] = (int)chat["spent"] + (prompt.Length + (document ?? "").Length + text.Length) / 4;
            chat["run_state"] = "idle";
            chat.Remove("pending");
            Save();
        }

        private static string Between(string text, string start, string end)
        {
            int from = start == null ? 0 : text.LastIndexOf(start, StringComparison.Ordinal);
            int to = end == null ? text.Length : text.LastIndexOf(end, StringComparison.Ordinal);
            if (from < 0 || to < 0 || to < from) return null;
            from += start == null ? 0 : start.Length;
            return text.Substring(from, to - from).Trim();
        }

        private static string[] Words(string text)
        {
            return Regex.Matches(text ?? "", @"\S+").Cast<Match>().Select(m => m.Value).ToArray();
        }

        /// <summary>
        /// The stand-in AI turn: it quotes the question, counts the document's words, repeats the
        /// placeholders it was sent and, asked for options, offers drafts made from the passage.
        /// </summary>
        private static void Reply(string prompt, string document, out string text, out string html, out JObject decision)
        {
            string question = Between(prompt, "--- END OF EXTRACT ---", null) ?? Between(prompt, "--- END OF SELECTION ---", null) ?? prompt.Trim();
            string selection = Between(prompt, "--- SELECTED FROM THE DOCUMENT ---", "--- END OF SELECTION ---");
            string extract = document ?? Between(prompt, "--- DOCUMENT EXTRACT ---", "--- END OF EXTRACT ---") ?? "";
            var names = Placeholder.Matches(extract + "\n" + prompt).Cast<Match>().Select(m => m.Value).Distinct().ToList();
            var plain = new StringBuilder();
            var page = new StringBuilder();
            Action<string, string> section = (heading, body) =>
            {
                plain.AppendLine(heading).AppendLine(body).AppendLine();
                page.Append("<h2>").Append(WebUtility.HtmlEncode(heading)).Append("</h2><p>").Append(WebUtility.HtmlEncode(body)).Append("</p>");
            };
            section("Your question", "You asked: \"" + question + "\"");
            section("The document", "The document I was given has " + Words(extract).Length + " words"
                + (selection == null ? "." : "; the passage you selected has " + Words(selection).Length + "."));
            section("Parties", names.Count == 0 ? "No redacted names reached me." : "It names " + names.Count + ": " + string.Join(", ", names) + ".");
            decision = null;
            if (Regex.IsMatch(question, @"\b(options?|alternatives?|drafts?|choices?)\b", RegexOptions.IgnoreCase))
            {
                string passage = selection ?? extract.Split(new[] { '.', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).FirstOrDefault(s => s != "") ?? question;
                string[] words = Words(passage);
                string shorter = string.Join(" ", words.Take((words.Length + 1) / 2)).TrimEnd('.', ',', ';', ':') + ".";
                var drafts = new JArray(
                    new JObject { ["label"] = "Option A", ["rationale"] = "Keeps the passage as it stands (" + words.Length + " words).", ["text"] = passage },
                    new JObject { ["label"] = "Option B", ["rationale"] = "Keeps only its first " + Words(shorter).Length + " words.", ["text"] = shorter });
                if (names.Count > 0)
                    drafts.Add(new JObject { ["label"] = "Option C", ["rationale"] = "Names the parties expressly.", ["text"] = passage.TrimEnd('.') + ", as between " + string.Join(" and ", names) + "." });
                decision = new JObject { ["question"] = question, ["drafts"] = drafts };
                section("Options", "Choose one of " + drafts.Count + " drafts: " + string.Join("; ", drafts.Select(d => d["label"] + ": " + d["text"])));
            }
            text = plain.ToString().Trim();
            html = page.ToString();
        }

        /// <summary>The document's redaction history, kept per document_uuid; it stores roles too.</summary>
        private JToken Cache(string method, JObject named)
        {
            string uuid = (string)named["document_uuid"] ?? "";
            if (uuid == "") throw new Fault("document_uuid is required");
            var caches = (JObject)_db["caches"];
            var cache = (JObject)caches[uuid] ?? new JObject { ["ops"] = new JArray(), ["matter_model"] = "", ["matter_id"] = 0, ["document_label"] = "" };
            if (method == "cache_load")
                return new JObject { ["ops"] = cache["ops"], ["matter_model"] = cache["matter_model"], ["matter_id"] = cache["matter_id"], ["roles"] = true };
            if (method != "cache_append") throw new Fault("The method '" + method + "' does not exist on the model 'fendefen_mcp_redaction_cache'");
            foreach (JToken op in named["ops"] ?? new JArray()) ((JArray)cache["ops"]).Add(op);
            if (((int?)named["matter_id"] ?? 0) != 0) { cache["matter_id"] = named["matter_id"]; cache["matter_model"] = named["matter_model"]; }
            cache["document_label"] = named["document_label"] ?? "";
            caches[uuid] = cache;
            Save();
            return new JObject { ["ok"] = true, ["count"] = ((JArray)cache["ops"]).Count };
        }

        /// <summary>The office's do-not-redact list: single words, compared without regard to case.</summary>
        private JToken Vocabulary(string method, JObject named)
        {
            var list = (JArray)_db["vocabulary"];
            var asked = (named["words"] ?? new JArray()).Select(w => ((string)w ?? "").Trim()).Where(w => w != "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Func<string, bool> listed = w => list.Any(x => string.Equals((string)x, w, StringComparison.OrdinalIgnoreCase));
            var result = new JObject();
            if (method == "vocabulary_add")
            {
                var refused = asked.Where(w => w.Any(char.IsWhiteSpace) || !w.Any(char.IsLetter)).ToList();
                var added = asked.Except(refused).Where(w => !listed(w)).ToList();
                foreach (string word in added) list.Add(word);
                result["added"] = new JArray(added);
                if (refused.Count > 0) result["reason"] = "Only single words go on the office list: " + string.Join(", ", refused);
            }
            else if (method == "vocabulary_remove")
            {
                var removed = list.Where(x => asked.Contains((string)x, StringComparer.OrdinalIgnoreCase)).ToList();
                foreach (JToken word in removed) word.Remove();
                result["removed"] = new JArray(removed.Select(x => (string)x));
            }
            else if (method != "vocabulary_get") throw new Fault("The method '" + method + "' does not exist on the model 'fendefen_mcp_redaction_vocabulary'");
            if (method != "vocabulary_get") Save();
            result["words"] = new JArray(list.Select(x => (string)x));
            return result;
        }
    }
}
