using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FendeFen
{
    /// <summary>
    /// Thin client for the server-side AI chat (fendefen_mcp).
    ///
    /// The agentic turn - model call, tool loop, verified edits - runs on the Odoo
    /// server; this side only opens a conversation, sends messages and polls for
    /// the reply. Every call reuses the editor's existing Odoo connection
    /// (database/URL/user/API key) and its command channel, so the
    /// add-in holds no third-party AI credentials and makes no third-party calls.
    ///
    /// ALL of these calls are made from background worker threads - it must never
    /// run on the Word UI thread, or the editor blanks.
    /// </summary>
    public static class FendeFenMcpChat
    {
        // The model the chat service lives in; the add-in never names it again.
        private const string ChatModel = "fendefen_mcp_chat";

        internal static string Json(string value)
        {
            // JSON-escapes and quotes a value for splicing into a hand-built request; null becomes
            // the empty string literal, so callers never emit a bare null.
            return JsonConvert.ToString(value ?? "");
        }

        /// <summary>Run one command against the chat service's model.</summary>
        private static JToken Call(FendeFenOdvjetnikRibbon ribbon, string method, string args, string kwargs)
        {
            return CallModel(ribbon, ChatModel, method, args, kwargs);
        }

        /// <summary>
        /// Run one command against any model over the command channel. Raises FendeFenServerException on
        /// failure, translated so the panel states what probably caused it.
        /// </summary>
        internal static JToken CallModel(FendeFenOdvjetnikRibbon ribbon, string model, string method, string args, string kwargs)
        {
            // Checked before any network work so an unconfigured add-in reports the setup problem
            // instead of a connection failure.
            if (ribbon == null || string.IsNullOrEmpty(ribbon._odoo_url))
            {
                throw new FendeFenServerException(
                    "The FendeFen connection is not configured - set it in the add-in configuration.", false, null);
            }

            // A server already confirmed unreachable short-circuits the attempt, so a second surface cannot wait
            // out another timeout to learn the same thing.
            if (FendeFenServerLink.IsKnownOffline)
            {
                throw new FendeFenServerException(FendeFenServerLink.OfflineMessage(ribbon), true, null);
            }

            // The trailing "]}}" closes a JSON envelope that ExecuteCommand is expected to open,
            // so args and kwargs must already be valid JSON fragments; building them by
            // concatenation is why every string goes through Json first.
            string req = Json(model) + "," + Json(method) + "," + args + "," + kwargs + "]}}";

            JToken result;
            string returnMessage;
            try
            {
                result = BelviRix.BelviRix.ExecuteCommand(
                    ribbon._odoo_db, ribbon._odoo_url, ribbon._odoo_user, ribbon._odoo_token,
                    req, "execute_kw", out returnMessage);
            }
            catch (Exception ex)
            {
                // Every transport failure leaves through Interpret, so callers only ever see
                // FendeFenServerException, never the raw exception.
                throw FendeFenServerLink.Interpret(ex, ribbon, method);
            }

            // Reached the server, so the link is up - clear the flag rather than waiting for the
            // background check to notice.
            FendeFenServerLink.NoteReachable();

            // A null result with no exception means the server answered but refused;
            // returnMessage, when present, carries its reason into the panel text.
            if (result == null)
            {
                throw new FendeFenServerException(string.IsNullOrEmpty(returnMessage)
                    ? "The FendeFen server refused " + method + ". Check the configured database and token."
                    : "The FendeFen server refused " + method + ": " + returnMessage, false, null);
            }
            return result;
        }

        /// <summary>
        /// The server's protocol contract, or the no-module status when the
        /// module is absent or too old to negotiate.
        /// </summary>
        public static FendeFenPluginContract.Status Contract(FendeFenOdvjetnikRibbon ribbon)
        {
            try
            {
                // The response is read as an object; a server too old to know this method fails
                // the call and lands in the catch below instead.
                JToken result = Call(ribbon, "plugin_api_version", "[]", "{}");
                return FendeFenPluginContract.Describe(
                    (int?)result["api_version"] ?? 0,
                    (int?)result["api_minimum"] ?? 0,
                    (string)result["module_version"] ?? "",
                    (string)result["download_url"] ?? "");
            }
            catch (FendeFenServerException ex)
            {
                // An outage is not the no-module state: it is passed on so a caller can retry.
                if (ex.IsOffline) throw;

                // A refusing or pre-contract server: treat both alike, with a zero api_version.
                return FendeFenPluginContract.Describe(0, 0, "", "");
            }
        }

        /// <summary>The personas a chat can be started with, or an empty list.</summary>
        public static List<McpNamedRecord> Personas(FendeFenOdvjetnikRibbon ribbon)
        {
            // The implicit conversion treats the reply as enumerable; a null reply yields an empty
            // list, not an exception.
            IEnumerable<JToken> result = Call(ribbon, "plugin_personas", "[]", "{}");
            List<McpNamedRecord> personas = new List<McpNamedRecord>();
            if (result == null) return personas;
            foreach (JToken item in result)
            {
                personas.Add(new McpNamedRecord
                {
                    Id = (int?)item["id"] ?? 0,
                    Name = (string)item["name"] ?? ""
                });
            }
            return personas;
        }

        /// <summary>
        /// Start a new chat for a document - always fresh, not bound to the record.
        /// </summary>
        public static int Open(FendeFenOdvjetnikRibbon ribbon, string resModel, int resId, string documentUuid,
                               int personaId = 0, string title = null, string privacyLevel = null)
        {
            // bind_record is always false here, which is what keeps every Open a fresh chat rather
            // than one attached to the record.
            string kwargs = "{\"res_model\":" + Json(resModel) + ",\"res_id\":" + resId.ToString() +
                            ",\"bind_record\":false,\"document_uuid\":" + Json(documentUuid ?? "");
            // Persona, title and privacy are sent only when set, so the server's own defaults
            // apply otherwise; a persona id of 0 or less counts as unset.
            if (personaId > 0) kwargs += ",\"persona_id\":" + personaId.ToString();
            if (!string.IsNullOrWhiteSpace(title)) kwargs += ",\"title\":" + Json(title);
            if (!string.IsNullOrEmpty(privacyLevel)) kwargs += ",\"privacy_level\":" + Json(privacyLevel);
            kwargs += "}";
            JToken result = Call(ribbon, "plugin_open", "[]", kwargs);
            // The explicit cast throws if chat_id is missing or null, so a malformed open reply
            // surfaces as an error rather than a chat id of 0.
            return (int)result["chat_id"];
        }

        /// <summary>
        /// Forget a chat. Does nothing for chat id 0.
        /// </summary>
        public static void Forget(FendeFenOdvjetnikRibbon ribbon, int chatId)
        {
            // Chat id 0 is the "no chat" value used by Resume, so forgetting it is a no-op with no
            // server call.
            if (chatId == 0) return;
            // The chat id travels as a one-element id list inside the positional args, the shape
            // the server's record methods take.
            Call(ribbon, "plugin_forget", "[[" + chatId.ToString() + "]]", "{}");
        }

        /// <summary>
        /// Resume the newest chat for this document, or report that there is none.
        ///
        /// Privacy comes from the server's persisted record, never from the caller.
        ///
        /// ChatId is 0 when nothing resumable exists.
        /// </summary>
        public static McpResumedChat Resume(FendeFenOdvjetnikRibbon ribbon, string documentUuid)
        {
            string kwargs = "{\"document_uuid\":" + Json(documentUuid ?? "") + "}";
            JToken result = Call(ribbon, "plugin_resume", "[]", kwargs);
            return new McpResumedChat
            {
                ChatId = (int?)result["chat_id"] ?? 0,
                PersonaId = (int?)result["persona_id"] ?? 0,
                PrivacyLevel = (string)result["privacy_level"] ?? "normal"
            };
        }

        /// <summary>Send a message. Returns null or a refusal reason (e.g. busy).</summary>
        public static string Send(FendeFenOdvjetnikRibbon ribbon, int chatId, string prompt, string document = null, bool redacted = true)
        {
            string kwargs = "{\"prompt\":" + Json(prompt);
            if (document != null)
            {
                // redacted is only sent together with the document; a prompt-only message carries
                // neither field.
                kwargs += ",\"document\":" + Json(document) + ",\"redacted\":" + (redacted ? "true" : "false");
            }
            kwargs += "}";
            JToken result = Call(ribbon, "plugin_send", "[[" + chatId.ToString() + "]]", kwargs);
            // Only an explicit ok of true counts as accepted; a missing ok with no reason is
            // reported as "refused".
            return (bool?)result["ok"] == true ? null : ((string)result["reason"] ?? "refused");
        }

        /// <summary>The run state and any messages after afterMessageId.</summary>
        public static McpPollResult Poll(FendeFenOdvjetnikRibbon ribbon, int chatId, int afterMessageId)
        {
            // afterMessageId makes polling incremental: pass the highest message id already shown,
            // or 0 for the full history.
            string kwargs = "{\"after_message_id\":" + afterMessageId.ToString() + "}";
            JToken result = Call(ribbon, "plugin_poll", "[[" + chatId.ToString() + "]]", kwargs);

            McpPollResult poll = new McpPollResult
            {
                RunState = (string)result["run_state"] ?? "idle",
                IsRunning = (bool?)result["is_running"] ?? false,
                Decision = ReadDecision(result["decision"])
            };
            JToken budget = result["tokens"];
            // The token budget is optional; when absent or not an object, the three counters keep
            // their defaults.
            if (budget != null && budget.Type == JTokenType.Object)
            {
                poll.TokensSpent = (int?)budget["spent"] ?? 0;
                poll.TokensNext = (int?)budget["next"] ?? 0;
                poll.TokensWindow = (int?)budget["window"] ?? 0;
            }
            JToken messages = result["messages"];
            if (messages != null)
            {
                foreach (JToken msg in messages)
                {
                    poll.Messages.Add(new McpChatMessage
                    {
                        Id = (int?)msg["id"] ?? 0,
                        Role = (string)msg["role"] ?? "",
                        Speaker = (string)msg["speaker"] ?? "",
                        Text = (string)msg["text"] ?? "",
                        Html = (string)msg["html"] ?? ""
                    });
                }
            }
            return poll;
        }

        /// <summary>The drafts a decision asked for, or null when none is waiting.</summary>
        private static McpDecision ReadDecision(JToken offered)
        {
            // Anything other than a JSON object, including null or false, means no decision is
            // pending.
            if (offered == null || offered.Type != JTokenType.Object) return null;

            McpDecision decision = new McpDecision { Question = (string)offered["question"] ?? "" };
            JToken drafts = offered["drafts"];
            if (drafts != null)
            {
                foreach (JToken draft in drafts)
                {
                    string text = (string)draft["text"];
                    // Drafts with empty text are dropped, since there would be nothing to insert.
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    decision.Drafts.Add(new McpDecisionDraft
                    {
                        Label = (string)draft["label"] ?? "",
                        Rationale = (string)draft["rationale"] ?? "",
                        Text = text
                    });
                }
            }
            // A decision whose drafts were all dropped is reported as no decision, so the bar
            // never opens empty.
            return decision.Drafts.Count > 0 ? decision : null;
        }

        /// <summary>Close the decision bar. Safe to call when nothing was waiting.</summary>
        public static void DecisionTaken(FendeFenOdvjetnikRibbon ribbon, int chatId)
        {
            // Called with no pending decision, this still makes the server round trip.
            Call(ribbon, "plugin_decision_taken", "[[" + chatId.ToString() + "]]", "{}");
        }

        /// <summary>Ask a running chat turn to stop.</summary>
        public static void Stop(FendeFenOdvjetnikRibbon ribbon, int chatId)
        {
            // Only asks; the turn may still finish, so the run state must be read back through
            // Poll.
            Call(ribbon, "plugin_stop", "[[" + chatId.ToString() + "]]", "{}");
        }

        /// <summary>
        /// Visibility into the matter context the assistant works from - so a missing fact is diagnosable instead
        /// of silently ignored.
        /// </summary>
        public class MatterFieldNote
        {
            public string Path;
            public string Status;
            public string Model;
            public string Label;
            public string Value;
            public string Kind;
            public bool Advisory;
        }

        /// <summary>
        /// A matter record's non-empty field values.
        ///
        /// problems (optional): when supplied, also collects any problem the
        /// server noted while gathering the values.
        /// </summary>
        public static List<KnownEntity> MatterEntities(FendeFenOdvjetnikRibbon ribbon, string resModel, int resId,
                                                       List<string> problems = null, List<MatterFieldNote> consulted = null)
        {
            string kwargs = "{\"res_model\":" + Json(resModel) + ",\"res_id\":" + resId.ToString() +
                            ",\"with_problems\":true}";
            JToken result = Call(ribbon, "plugin_matter_entities", "[]", kwargs);

            // A server predating problem collection returns a bare array, so handle both shapes.
            JArray entities = result as JArray;
            // With problem collection, the reply is an object holding entities, problems and
            // fields; older servers send the entities array alone.
            if (entities == null && result != null)
            {
                JToken reported = result["problems"];
                if (reported != null)
                {
                    foreach (JToken p in reported)
                    {
                        string text = (string)p;
                        // Problems are read even when the caller passed no list, but only kept
                        // when one was supplied and the text is not blank.
                        if (problems != null && !string.IsNullOrWhiteSpace(text)) problems.Add(text);
                    }
                }
                // The full provenance, so the caller can show what was actually consulted.
                if (consulted != null)
                {
                    JToken fields = result["fields"];
                    if (fields != null)
                    {
                        foreach (JToken f in fields)
                        {
                            consulted.Add(new MatterFieldNote
                            {
                                Path = (string)f["path"] ?? "",
                                Status = (string)f["status"] ?? "",
                                Model = (string)f["model"] ?? "",
                                Label = (string)f["label"] ?? "",
                                Value = (string)f["value"] ?? "",
                                Kind = (string)f["kind"] ?? "",
                                Advisory = (bool?)f["advisory"] ?? false
                            });
                        }
                    }
                }
                entities = result["entities"] as JArray;
            }

            List<KnownEntity> found = new List<KnownEntity>();
            // A reply with no entities array yields an empty list rather than an exception.
            foreach (JToken e in entities ?? new JArray())
            {
                string value = (string)e["value"];
                // Entities with a blank value are skipped, matching the promise of non-empty
                // values only; a missing kind defaults to "entity".
                if (string.IsNullOrWhiteSpace(value)) continue;
                found.Add(new KnownEntity(value, (string)e["kind"] ?? "entity", (string)e["origin"]));
            }
            return found;
        }

        /// <summary>
        /// Records whose name contains the given text, at most 100 plus the included id, and whether the
        /// list was cut short, for the Law Case / Case selection dropdown.
        /// </summary>
        public static List<McpNamedRecord> SearchMatters(FendeFenOdvjetnikRibbon ribbon, string resModel, string pattern,
                                                     int includeId, out bool truncated, out string problem)
        {
            truncated = false;
            problem = null;
            // include_id asks the server to return that record even when it falls outside the
            // pattern or the 100-row limit, so a current selection stays listed; ids of 0 or less
            // are not sent.
            string kwargs = "{\"res_model\":" + Json(resModel) + ",\"pattern\":" + Json(pattern) + ",\"limit\":100,\"with_meta\":true" +
                            (includeId > 0 ? ",\"include_id\":" + includeId.ToString() : "") + "}";
            JToken result = Call(ribbon, "plugin_matter_search", "[]", kwargs);

            JArray rows = result as JArray;
            // As with matter entities, an older server returns a bare array and then truncated
            // stays false and problem stays null.
            if (rows == null && result != null)
            {
                truncated = (bool?)result["truncated"] ?? false;
                string why = (string)result["problem"];
                // A blank problem string is treated as no problem, so problem stays null.
                if (!string.IsNullOrWhiteSpace(why)) problem = why;
                rows = result["records"] as JArray;
            }

            List<McpNamedRecord> found = new List<McpNamedRecord>();
            foreach (JToken r in rows ?? new JArray())
            {
                found.Add(new McpNamedRecord { Id = (int?)r["id"] ?? 0, Name = (string)r["name"] ?? "" });
            }
            return found;
        }
    }
}
