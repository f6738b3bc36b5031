using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Net.Http.Headers;

namespace BelviRix
{
	/// <summary>
	/// Base module running as C# based Add-in in Word or Excel.
	/// This module is the Core Module providing the following capabilities:
	/// (1) Automatic connect to Odoo via management API
	/// (2) Automatic connect to Odoo OnlyOffice/FendeFenPDC module
	/// (3) Automatic download of the templates and resources
	/// (4) Automatic upload of the filled templates
	/// </summary>
	public class BelviRix
	{

static private string AZURE_AUTH_URL = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize/";
static private string AZURE_TOKEN_URL = System.Environment.GetEnvironmentVariable("AZURE_TOKEN_URL") ?? "https://login.microsoftonline.com/common/oauth2/v2.0/token/";
/// <summary>
/// The value is concatenated directly with "drives/", so an override must end with "/".
/// </summary>
static private string AZURE_REQ_URL = System.Environment.GetEnvironmentVariable("AZURE_REQ_URL") ?? "https://graph.microsoft.com/v1.0/";

static private string AZURE_CLIENT_ID = "<azure-client-id>";
static private string AZURE_CLIENT_SECRET = "<azure-client-secret>";
static private string AZURE_REDIRECT_URI = "http://localhost:5000/login/authorized";
static private string OPENAI_API_KEY = "";

/// <summary>
/// The refreshToken is stored in ODOO
/// </summary>
/// <param name="database"></param>
/// <param name="serverURL"></param>
/// <param name="userid"></param>
/// <param name="token"></param>
/// <returns></returns>
public static string GetRefreshTokenFromOdoo(string database, string serverURL, string userid, string token)
{
	string jsonRequest = "{\"jsonrpc\":\"2.0\",\"method\":\"call\",\"params\":{\"service\":\"object\",\"method\":\"execute\",\"args\":[\"" + database + "\",\"" + userid + "\",\"" + token + "\",";
	jsonRequest += "\"ir.config_parameter\",\"search_read\",[[\"key\", \"=\", \"fendefen.onedrive.refreshtoken\"]],[\"key\", \"value\"] ]}}";
	JObject jout = RequestJSON(serverURL, "jsonrpc", jsonRequest, HttpMethod.Post);
	// There is no catch here, so a missing parameter or a failed request throws to the caller.
	string refresh_token = (jout["result"][0]["value"]).ToString();
	return refresh_token;
}

/// <summary>
/// Returns the search_pattern to find a project by a given name 
/// </summary>
/// <param name="database"></param>
/// <param name="serverURL"></param>
/// <param name="userid"></param>
/// <param name="token"></param>
/// <returns></returns>
public static string GetProjectSearchCommand(string database, string serverURL, string userid, string token)
{
	// The stored value must be a command fragment of the same form as the default below, closing
	// with "]}}". The literal search_pattern is left in place here.
	string jsonRequest = "\"ir.config_parameter\",\"search_read\",[[\"key\", \"=\", \"fendefen.onedrive.project_search_command\"]],[\"key\", \"value\"] ]}}";
	string command = "\"project.project\",\"search_read\",[[\"name\",\"ilike\",\"search_pattern\"]], [\"name\"] ]}}";
	try
	{
		JToken jout = ExecuteCommand(database, serverURL, userid, token, jsonRequest);
		command = (jout[0]["value"]).ToString();
	}
	catch	{
	}
	// Returns the default when the lookup fails or finds no parameter.
	return command;
}

/// <summary>
/// This function returns a specific ir.config.parameter value
/// </summary>
/// <param name="database"></param>
/// <param name="serverURL"></param>
/// <param name="userid"></param>
/// <param name="token"></param>
/// <param name="ir_param_name"></param>
/// <returns></returns>
public static string GetIrConfigParam(string database, string serverURL, string userid, string token, string ir_param_name)
{
	string jsonRequest = "\"ir.config_parameter\",\"search_read\",[[\"key\", \"=\", \"" + ir_param_name + "\"]],[\"key\", \"value\"] ]}}";
	string results = "";
	try
	{
		// A missing parameter yields an empty array, and [0] throws; the catch then returns "".
		results = (ExecuteCommand(database, serverURL, userid, token, jsonRequest)[0]["value"]).ToString();
		return results;
	}
	catch	{
	}
	return results;
}

/// <summary>
/// Returns a list of all accessible models
/// </summary>
/// <param name="database"></param>
/// <param name="serverURL"></param>
/// <param name="userid"></param>
/// <param name="token"></param>
/// <returns></returns>
public static List< (string Model, string Name) > GetModels(string database, string serverURL, string userid, string token)
{
	string jsonRequest = "\"ir.model\", \"search_read\", [[]], {\"fields\": [\"model\", \"name\"]}]}}";
	List< (string Model, string Name) > models = new List< (string Model, string Name) >();
	try
	{
		// execute_kw takes the positional args list and then a keyword dict, which is how the
		// "fields" option is passed here.
		JToken jout = ExecuteCommand(database, serverURL, userid, token, jsonRequest, "execute_kw");
		foreach (dynamic item in jout.Children())
		{
			string name = item.name;
			string model = item.model;
			models.Add((model, name));
		}
	}
	catch { }
	return models;
}


/// <summary>
/// Create a new Template
/// The name contains a generic name which is used in the drop-down selector.
/// 1. adding a template to FendeFen DT
///
/// 2. adding a template to ODOO
/// </summary>
/// <param name="templateName"></param>
/// <param name="templateDescription"></param>
/// <param name="templateModel"></param>
/// <param name="templateModelGeneric">The model is updated after the document is downloaded</param>
/// <param name="database"></param>
/// <param name="serverURL"></param>
/// <param name="userid"></param>
/// <param name="token"></param>
/// <returns>true if the template was created</returns>
public static bool CreateTemplate(String templateName, String templateDescription, String templateModel, String templateModelGeneric, string database, string serverURL, string userid, string token)
{
	// Each value goes in as a JSON string, so a quote, backslash or line break in a name stays text.
	string jsonRequest = "\"fendefen_dts.fendefen_dt\", \"create\", {\"description\": " + JsonConvert.ToString(templateDescription) + ", \"name\": " + JsonConvert.ToString(templateName) + ", \"template_model\": " + JsonConvert.ToString(templateModel) + ", \"template_model_generic\": " + JsonConvert.ToString(templateModelGeneric) + "}]}}";
	try
	{
		JToken jout = ExecuteCommand(database, serverURL, userid, token, jsonRequest);
		// Any result counts as created. The server error text is discarded.
		if (jout != null) { return true; }
	}
	catch { }
	return false;
}

/// <summary>
/// Return a list of all available fields for the given model
/// 1. get list of fields by the given model
/// </summary>
/// <param name="model"></param>
/// <param name="database"></param>
/// <param name="serverURL"></param>
/// <param name="userid"></param>
/// <param name="token"></param>
/// <returns></returns>
public static List<(string fieldName, string fieldCaption, string fieldType, string tableReference, string fieldDetail)> GetFields(string model, string database, string serverURL, string userid, string token)
{
	string jsonRequest = "\"" + model + "\",\"fields_get\",[]]}}";
	var results = new List<(string fieldName, string fieldCaption, string fieldType, string tableReference, string fieldDetail)>();
	try
	{
		foreach (JToken item in ExecuteCommand(database, serverURL, userid, token, jsonRequest).Children())
		{
			// fields_get answers with an object keyed by field name, so each child is a property
			// whose name is the field. Its value holds string, type, relation and selection.
			string fieldName = ((dynamic)item).Name;
			// The caption falls back to the field name when the server sends no "string". The
			// selection is kept as the JSON text of the array.
			string fieldCaption = fieldName;
			if (item.Children()["string"].Any())
			{
				fieldCaption = ((item.Children()["string"]).Single()).ToString();
			}
			string fieldType = "";
			if (item.Children()["type"].Any())
			{
				fieldType = ((item.Children()["type"]).Single()).ToString();
			}
			string tableReference = "";
			if (item.Children()["relation"].Any())
			{
				tableReference = ((item.Children()["relation"]).Single()).ToString();
			}
			string fieldDetail = "";
			if (item.Children()["selection"].Any())
			{
				fieldDetail = ((item.Children()["selection"]).Single()).ToString();
			}
			results.Add((fieldName, fieldCaption, fieldType, tableReference, fieldDetail));
		}
	}
	catch	{ }
	return results;
}

/// <summary>
/// Get all templates for the given model
/// 1. get list of template models
/// </summary>
/// <param name="model"></param>
/// <param name="database"></param>
/// <param name="serverURL"></param>
/// <param name="userid"></param>
/// <param name="token"></param>
/// <returns></returns>
public static List<(string id, string templateName, string templateModel, string templateDescription, List<string> templateVersions)> GetTemplates(string model, string database, string serverURL, string userid, string token)
{
	string jsonRequest = "\"" + model + "\",\"search_read\", [], [\"name\", \"template_model\", \"template_model_generic\", \"description\", \"version_ids\"]]}}";
	var results = new List<(string id, string templateName, string templateModel, string templateDescription, List<string> templateVersions)>();
	try
	{
		foreach (JToken template in ExecuteCommand(database, serverURL, userid, token, jsonRequest).Children())
		{
			string templateName = template.Value<string>("name");
			string id = template.Value<string>("id");
			string templateModel = template.Value<string>("template_model");
			string templateModelGeneric = template.Value<string>("template_model_generic");
			// A template stored as "generic" reports its template_model_generic value as its
			// model.
			if (templateModel == "generic") { templateModel = templateModelGeneric; }
			// Paragraph tags are dropped and line breaks become sentence breaks. For example,
			// "<p>A<br/>B</p>" becomes "A. B". A missing description gives "".
			string templateDescription = (template.Value<string>("description") ?? "").Replace("<p>", "").Replace("</p>", "").Replace("<br/>", ". ").Replace("<br>", ". ");
			List<string> templateVersions = new List<string>();
			foreach (JToken version in template["version_ids"].Children())
			{
				templateVersions.Add((version).ToString());
			}

			results.Add((id, templateName, templateModel, templateDescription, templateVersions));
		}
	}
	catch { }
	return results;
}

/// <summary>
/// This is how to connect:
/// 1. using username/password
/// 	*) obtain the userid to use the odoo_connector
/// 2. automatically using api_key
/// 	*) try to access over the search node for res_users - if it is allowed then the api_key is valid
/// </summary>
/// <param name="serverURL"></param>
/// <param name="userid"></param>
/// <param name="token">the encrypted userName:password</param>
/// <returns></returns>
public static bool TestConnectionToServer(string database, string serverURL, string userid, string token)
{
  string jsonRequest = "\"res.users\",\"search_read\",[],[\"name\"] ]}}";
	try
	{
		JToken jout = ExecuteCommand(database, serverURL, userid, token, jsonRequest);
		// Any result means the credentials were accepted. An error reply or a failed request
		// returns false.
		if (jout != null) { return true; }
	}
	catch	{
	}
	return false;
}

/// <summary>
/// Executes a website request code in JSON format and returns the response as JToken object.
/// </summary>
/// <param name="serverURL"></param>
/// <param name="command"></param>
/// <returns></returns>
public static JToken ExecuteCommand(string database, string serverURL, string userid, string token, string command, string execute_method = "execute")
{
  return ExecuteCommand(database, serverURL, userid, token, command, execute_method, out _);
}


public static JToken ExecuteCommand(string database, string serverURL, string userid, string token, string command, string execute_method, out string serverError)
{
	// Builds the JSON-RPC envelope up to the credentials; the command must supply the model, the
	// method and its arguments, and close the args array, the params object and the outer object
	// with "]}}". For model "res.partner" and command "\"res.partner\",\"fields_get\",[]]}}", the
	// args become ["db","2","tok","res.partner","fields_get",[]].
	string jsonRequest = "{\"jsonrpc\":\"2.0\",\"method\":\"call\",\"params\":{\"service\":\"object\",\"method\":\"" + execute_method + "\",\"args\":[\"" + database + "\",\"" + userid + "\",\"" + token + "\",";
	jsonRequest += command;
	serverError = null;
	var jout = RequestJSON(serverURL, "jsonrpc", jsonRequest, HttpMethod.Post);
	// When the HTTP status is not OK, RequestJSON returns null and this indexer throws. Callers
	// with an empty catch turn that into their empty or false result.
	var result = jout["result"];
	if (result != null)
	{
		return result; // successful result
	}

	var error = jout["error"];
	if (error != null)
	{
		//pick error
		string serrorMessage = error["data"] != null ? (string)error["data"]["message"] : null;
		if (string.IsNullOrWhiteSpace(serrorMessage)) serrorMessage = (string)error["message"];
		if (!string.IsNullOrWhiteSpace(serrorMessage))
		{
			serrorMessage = serrorMessage.Trim();
			var idx = serrorMessage.IndexOf('\n');
			if (idx > 0) serrorMessage = serrorMessage.Substring(0, idx).Trim();
			serverError = serrorMessage;
		}
	}

	return null;
}

/// <summary>
/// Returns the JSON received back from the website
/// </summary>
/// <param name="server"></param>
/// <param name="command"></param>
/// <param name="jsonRequestBody"></param>
/// <param name="method"></param>
/// <returns></returns>
private static JObject RequestJSON(string server, string command, string jsonRequestBody, HttpMethod method)
{
	var response = RequestResponse(server, command, jsonRequestBody, method);
	if (response.StatusCode == System.Net.HttpStatusCode.OK)
	{
		string cleanedResults = response.Content.ReadAsStringAsync().Result;
		// JObject.Parse accepts only an object, so a top-level array reply is wrapped under
		// "fields". For example, [1,2] becomes { "fields":[1,2]}.
		if (cleanedResults.StartsWith("["))
		{
			cleanedResults = "{ \"fields\":" + cleanedResults + "}";
		}
		return JObject.Parse(cleanedResults);
	}
	return null;
}

/// <summary>
/// Returns the base 64 encoded value received back from the website
/// </summary>
/// <param name="server"></param>
/// <param name="command"></param>
/// <param name="jsonRequestBody"></param>
/// <param name="method"></param>
/// <returns></returns>
private static string RequestBase64(string server, string command, string jsonRequestBody, HttpMethod method)
{
	// The body is returned whatever the HTTP status is.
	return RequestResponse(server, command, jsonRequestBody, method).Content.ReadAsStringAsync().Result;
}

private static System.Net.Http.HttpResponseMessage RequestResponse(string server, string command, string jsonRequestBody, HttpMethod method)
{
	HttpClient httpClient = new HttpClient();
	httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
	// to avoid SSL/TSL trust errors
	System.Net.ServicePointManager.Expect100Continue = true;
	// ServicePointManager settings are process-wide, so this limits every such connection in the
	// process to TLS 1.2, not just this request.
	System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
	// build request header content
	System.Uri uri = new System.Uri(new Uri(server), command);
	HttpRequestMessage request = new HttpRequestMessage(method, uri)
	{
		Headers = {
				{ System.Net.HttpRequestHeader.ContentType.ToString(), "application/json" }
		},
		Content = new StringContent(jsonRequestBody, Encoding.UTF8, "application/json")
	};

	return httpClient.SendAsync(request).Result;
}


/// <summary>
/// Download a template from the server
/// </summary>
/// <param name="database"></param>
/// <param name="serverURL"></param>
/// <param name="userid"></param>
/// <param name="token"></param>
/// <param name="model"></param>
/// <param name="fullPath"></param>
/// <param name="template_id"></param>
/// <param name="fields"></param>
/// <returns></returns>
public static string DownloadTemplate(string database, string serverURL, string userid, string token, string model, string fullPath, string template_id = "", string fields = "")
{
	// Optional arguments get a leading ", " only when non-empty, so they follow "read" as extra
	// positional args. With template_id "[5]" and fields "[\"document\"]", the tail becomes
	// "read", [5], ["document"]]}}.
	if (fields != "") { fields = ", " + fields; }
	if (template_id != "") { template_id = ", " + template_id; }
	string jsonRequest = "{\"jsonrpc\":\"2.0\",\"method\":\"call\",\"params\":{\"service\":\"object\",\"method\":\"execute\",\"args\":[\"" + database + "\",\"" + userid + "\",\"" + token + "\",";
	jsonRequest += "\"" + model + "\",\"read\"" + template_id + fields + "]}}";

	dynamic jout = RequestJSON(serverURL, "jsonrpc", jsonRequest, HttpMethod.Post);
	dynamic results = jout.result;
	// Only a reply with exactly one record is written. Zero or several records return "".
	// FileMode.Create overwrites an existing file of the same name.
	if (results.Count == 1)
	{
		string documentBase64 = results[0].document;
		byte[] document = Convert.FromBase64CharArray(documentBase64.ToCharArray(), 0, documentBase64.Length);

		// The file name comes from the server, and Path.Combine returns it unchanged when it is
		// rooted. The check below therefore returns "" for any name that resolves outside
		// fullPath, for example "..\x.docx".
		string fullPathFileName = Path.Combine(fullPath, results[0].document_filename.ToString());
		if (!IsPathInsideFolder(fullPath, fullPathFileName))
		{
			return "";
		}
		using (FileStream fs = new FileStream(fullPathFileName, FileMode.Create, FileAccess.Write))
		{
			BinaryWriter writer = new BinaryWriter(fs);
			writer.Write(document);
			writer.Close();
			fs.Close();
		}

		return fullPathFileName;
	}

	return "";
}

private static bool IsPathInsideFolder(string folder, string path)
{
	string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
	if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
	{
		baseFull += Path.DirectorySeparatorChar;
	}
	string target = Path.GetFullPath(path);
	// The trailing separator added above keeps a sibling folder from matching, so "C:\tmp" does
	// not accept "C:\tmp2\a". The comparison ignores case, and an empty folder means the current
	// directory.
	return target.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Upload a filled template back to the server
/// </summary>
/// <param name="database"></param>
/// <param name="serverURL"></param>
/// <param name="userid"></param>
/// <param name="token"></param>
/// <param name="fullPathFileName"></param>
/// <param name="template_id"></param>
/// <returns></returns>
public static bool UploadTemplate(string database, string serverURL, string userid, string token, string model, string fullPathFileName, string template_id)
{
	string document = Convert.ToBase64String(File.ReadAllBytes(fullPathFileName));
	// Backslashes become '/' first, so the file name is split off the same way on any platform.
	string document_filename = Path.GetFileName(fullPathFileName.Replace('\\', '/'));
	string jsonRequest = "{\"jsonrpc\":\"2.0\",\"method\":\"call\",\"params\":{\"service\":\"object\",\"method\":\"execute\",\"args\":[\"" + database + "\",\"" + userid + "\",\"" + token + "\",";
	// template_id goes in without quotes, so it must already be a JSON number literal. The date is
	// local time in the form 2-digit month, day, hour, minute and second after a 4-digit year.
	jsonRequest += "\"" + model + "\",\"create\",[{\"template_id\" : " + template_id + ",\"date\": \"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",\"document_filename\": \"" + document_filename + "\",\"document\": \"" + document + "\"}]]}}";

	dynamic jout = RequestJSON(serverURL, "jsonrpc", jsonRequest, HttpMethod.Post);
	// A non-OK HTTP status leaves jout null, and member access on a null dynamic throws here
	// rather than returning false.
	dynamic results = jout.result;

	// A server that refuses the version answers with an error and no result.
	return results != null;
}

/// <summary>
/// Ask server to send a signature document to other uses
/// </summary>
/// <param name="creator_url"></param>
/// <param name="server_url"></param>
/// <param name="document_filename"></param>
/// <param name="insert_signature_datetime"></param>
/// <param name="email_template_subject"></param>
/// <param name="email_template_text"></param>
/// <param name="email_template_html"></param>
/// <param name="email_post_template_subject"></param>
/// <param name="email_post_template_text"></param>
/// <param name="email_post_template_html"></param>
/// <param name="Disclaimer1"></param>
/// <param name="Disclaimer2"></param>
/// <param name="Disclaimer3"></param>
/// <returns></returns>
public static bool SendDocumentForSignature
(
  string creator_url,
  string document_filename,
  string preview_filename,
	// lang: language in which you want to use in the sent emails (preview, after signature and for *prepare*). Supported: de, en, mt
	string language,
	// insert_signature_datetime: flag to enable/disable the autoinsersion of signature datetime when create signature preview
	bool insert_signature_datetime,
	// signature_datetime_format: format used to insert signature date when customer create the preview. Datetime object need to be formatted as a string according to python3 standards. Useful to change the displayed timezoned if needed.
	string signature_datetime_format,
	// email to create *prepare* template (for the signatories)
	string signature1_receiver,
	// email to create *view* template (for the signatories)
	string signature2_receiver,
	// email to create *preview* template (for the signatories)
	string signature3_receiver,
	// email to create *final* template (for the signatories)
	string signature4_receiver,
	// send_email_template_subject (english default): subject line to enable you to send an email together with the document and the signature requests (to the signatories)
	string Signature_RequestEmail_Subject,
	// send_email_template_text (english default): text of the email body if you send the email together with the document and the signature requests (to the signatories)
	string Signature_RequestEmail_Text,
	// send_email_template_html (english default): html text of the email body if you send the email together with the document and the signature requests (to the signatories)
	string Signature_RequestEmail_Html,
	// email_post_template_subject (english default): subject line to enable you to send an email together with the final document signed (to all signatories)
	string Signature_ConfirmEmail_Subject,
	// email_post_template_text (english default): text of the email body if you send the email together with the final document signed (to all signatories)
	string Signature_ConfirmEmail_Text,
	// email_post_template_html (english default): html text of the email body if you send the email together with the final document signed (to all signatories)
	string Signature_ConfirmEmail_Html,
	string Disclaimer1,
	string Disclaimer2,
	string Disclaimer3
)
{
	// create the JSON body
	string document = Convert.ToBase64String(File.ReadAllBytes(document_filename));
	string preview = Convert.ToBase64String(File.ReadAllBytes(preview_filename));
	dynamic parameters = new System.Dynamic.ExpandoObject();
	string fields = "{ ";

	parameters.document = document;
	parameters.document_filename = Path.GetFileName(document_filename);
	parameters.preview_document = preview;
	parameters.preview_filename = Path.GetFileName(preview_filename);
	parameters.insert_signature_datetime = insert_signature_datetime;
	parameters.signature_datetime_format = signature_datetime_format;
	// Only these two full names are mapped to codes. Any other value, such as "de", is passed on
	// as given, and a null language throws.
	if (language.ToLower().Trim() == "english") { language = "en"; }
	if (language.ToLower().Trim() == "misntech") { language = "mt"; }
	parameters.lang = language;

	parameters.email_template_subject = Signature_RequestEmail_Subject;
	parameters.email_template_text = Signature_RequestEmail_Text;
	parameters.email_template_html = Signature_RequestEmail_Html;

	parameters.email_post_template_subject = Signature_ConfirmEmail_Subject;
	parameters.email_post_template_text = Signature_ConfirmEmail_Text;
	parameters.email_post_template_html = Signature_ConfirmEmail_Html;

	parameters.disclaimer1 = Disclaimer1;
	parameters.disclaimer2 = Disclaimer2;
	parameters.disclaimer3 = Disclaimer3;

	// Each signatory address is written under the key "static|signatureN" inside the fields
	// object.
	fields += "\"static|signature1\" : \"" + signature1_receiver + "\",";
	fields += "\"static|signature2\" : \"" + signature2_receiver + "\",";
	fields += "\"static|signature3\" : \"" + signature3_receiver + "\",";
	fields += "\"static|signature4\" : \"" + signature4_receiver + "\",";
	fields += "}";
	parameters.fields = JsonConvert.DeserializeObject(fields);
	string json_param = JsonConvert.SerializeObject(parameters);

	// Success means HTTP 200 only. The response body is not read.
	var response = RequestResponse(creator_url, "/director/sign", json_param, HttpMethod.Post);

	if (response.StatusCode == System.Net.HttpStatusCode.OK)
	{
		return true;
	}

	return false;
}

/// <summary>
/// Returns the JSON received back from the creator server
/// </summary>
/// <param name="server"></param>
/// <param name="command"></param>
/// <param name="jsonRequestBody"></param>
/// <param name="method"></param>
/// <returns></returns>
private static async Task<JObject> RequestCreatorJSON(string server, string command, string jsonRequestBody, HttpMethod method)
{
	HttpClient httpClient = new HttpClient();
	httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
	// to avoid SSL/TSL trust errors
	System.Net.ServicePointManager.Expect100Continue = true;
	System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
	// build request header content
	System.Uri uri = new System.Uri(new Uri(server), command);
	HttpRequestMessage request = new HttpRequestMessage(method, uri)
	{
		Headers = {
						{ System.Net.HttpRequestHeader.ContentType.ToString(), "application/json" }
				},
		Content = new StringContent(jsonRequestBody, Encoding.UTF8, "application/json")
	};

	// ConfigureAwait(false) lets the continuation run without the caller's synchronization
	// context, such as the Office UI thread.
	var response = await httpClient.SendAsync(request).ConfigureAwait(false);
	if (response.StatusCode == System.Net.HttpStatusCode.OK)
	{
		string cleanedResults = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
		if (cleanedResults.StartsWith("["))
		{
			cleanedResults = "{ \"fields\":" + cleanedResults + "}";
		}
		return JObject.Parse(cleanedResults);
	}
	return null;
}

/// <summary>
/// 1. request the Access Token from the server
/// </summary>
/// <param name="RefreshToken"></param>
/// <returns></returns>
public static string GetAccessTokenByRefreshToken(string RefreshToken)
{
	string svrCredentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(AZURE_CLIENT_ID + ":" + AZURE_CLIENT_SECRET));

	var request = new HttpRequestMessage(HttpMethod.Post, AZURE_TOKEN_URL);
	request.Headers.TryAddWithoutValidation("Accept", "application/json");
	request.Headers.TryAddWithoutValidation("Authorization", "Basic " + svrCredentials);

	var collection = new List<string>();
	// The client credentials travel in the Basic header, and the body carries only the grant type
	// and the refresh token.
	collection.Add("grant_type=refresh_token");
	collection.Add("refresh_token=" + RefreshToken);

	request.Content = new StringContent(string.Join("&", collection));
	request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/x-www-form-urlencoded");


	using (var client = new HttpClient())
	{
		using (var response = client.SendAsync(request).Result) // using ensures we cleanup our response
		{
			dynamic data = JsonConvert.DeserializeObject(response.Content.ReadAsStringAsync().Result);
			return data["access_token"];
		}
	}
}

public static object CreateOneDriveFolder(string accessToken, string rootDrive, string rootFolderID, string newFolderName)
{
	HttpClientHandler hch = new HttpClientHandler();
	HttpClient httpClient = new HttpClient(hch);
	httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
	httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

	// With conflictBehavior "replace", an existing item with the same name in that folder is
	// replaced rather than the request failing.
	var content = new StringContent("{\"name\":\"" + newFolderName + "\",\"folder\": { }, \"@microsoft.graph.conflictBehavior\":\"replace\"}");
	content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

	var response = httpClient.PostAsync(AZURE_REQ_URL + "drives/" + rootDrive + "/items/" + rootFolderID + "/children", content).Result;
	// Graph answers 201 for a new item and 200 otherwise. Any other status returns null.
	if (response.StatusCode == System.Net.HttpStatusCode.Created || (response.StatusCode == System.Net.HttpStatusCode.OK))
	{
		dynamic results = JsonConvert.DeserializeObject(response.Content.ReadAsStringAsync().Result);
		return results;
	}
	return null;
}

public static string UploadFile(string accessToken, string rootDrive, string rootFolderID, string sourceFullPathFilename, string uploadedFilename)
{
	HttpClientHandler hch = new HttpClientHandler();
	HttpClient httpClient = new HttpClient(hch);
	httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
	httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

	MultipartFormDataContent form = new MultipartFormDataContent();
	FileStream fs = new FileStream(sourceFullPathFilename, FileMode.Open);
	HttpContent content = new StringContent("");
	content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = uploadedFilename, FileName = uploadedFilename };
	content = new StreamContent(fs);
	form.Add(content, uploadedFilename);
	content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

	// The path-addressed form items/{parent}:/{name}:/content uploads to that name under the
	// parent. The name is escaped so it stays one segment, for example "a b.docx" becomes
	// "a%20b.docx". The request body is the raw file stream alone.
	var response = httpClient.PutAsync(AZURE_REQ_URL + "drives/" + rootDrive + "/items/" + rootFolderID + ":/" + Uri.EscapeDataString(uploadedFilename) + ":/content", content).Result;
	// The stream must stay open until the PUT has completed, which is why it is disposed only
	// after .Result returns.
	fs.Dispose();
	if (response.StatusCode == System.Net.HttpStatusCode.Created || (response.StatusCode == System.Net.HttpStatusCode.OK))
	{
		dynamic results = JsonConvert.DeserializeObject(response.Content.ReadAsStringAsync().Result);
		string webUrl = results["webUrl"];
		return webUrl;
	}

	return "";
}


public static string Encrypt(string textToEncrypt, string publickey, string secretkey)
{
  try
  {
    string
        ToReturn = "";
    byte[]
    secretkeyByte = new byte[0];
    secretkeyByte = Encoding.UTF8.GetBytes(secretkey);
    byte[]
    publickeybyte = new byte[0];
    publickeybyte = Encoding.UTF8.GetBytes(publickey);
    byte[]
    inputbyteArray = Encoding.UTF8.GetBytes(textToEncrypt);

    // The UTF-8 bytes of publickey are the DES key and those of secretkey are the IV. Both must be
    // 8 bytes or the encryptor throws. Output is padded to whole 8-byte blocks, so a 5-byte input
    // gives 8 bytes, which is 12 base64 characters.
    using (System.Security.Cryptography.DESCryptoServiceProvider des = new System.Security.Cryptography.DESCryptoServiceProvider())
    {
        MemoryStream
        ms = new MemoryStream();
        System.Security.Cryptography.CryptoStream
        cs = new System.Security.Cryptography.CryptoStream(ms, des.CreateEncryptor(publickeybyte, secretkeyByte), System.Security.Cryptography.CryptoStreamMode.Write);
        cs.Write(inputbyteArray, 0, inputbyteArray.Length);
        cs.FlushFinalBlock();
        ToReturn = Convert.ToBase64String(ms.ToArray());
    }
    return ToReturn;
  }
  catch (Exception ae)
  {
    // The rethrow keeps the message and the inner exception, but the exception type becomes plain
    // Exception.
    throw new Exception(ae.Message, ae.InnerException);
  }
}

public static string Decrypt(string textToDecrypt, string publickey, string secretkey)
{
  try
  {
    string
        ToReturn = "";
    byte[]
    privatekeyByte = new byte[0];
    privatekeyByte = Encoding.UTF8.GetBytes(secretkey);
    byte[]
    publickeybyte = new byte[0];
    publickeybyte = Encoding.UTF8.GetBytes(publickey);
    MemoryStream ms = null;
    byte[]
    inputbyteArray = new byte[textToDecrypt.Replace(" ", "+").Length];
    // Spaces are turned back into '+', so base64 text whose '+' became spaces, as after form or
    // query decoding, still decodes.
    inputbyteArray = Convert.FromBase64String(textToDecrypt.Replace(" ", "+"));
    using (System.Security.Cryptography.DESCryptoServiceProvider des = new System.Security.Cryptography.DESCryptoServiceProvider())
    {
        ms = new MemoryStream();
        System.Security.Cryptography.CryptoStream
        cs = new System.Security.Cryptography.CryptoStream(ms, des.CreateDecryptor(publickeybyte, privatekeyByte), System.Security.Cryptography.CryptoStreamMode.Write);
        cs.Write(inputbyteArray, 0, inputbyteArray.Length);
        cs.FlushFinalBlock();
        Encoding encoding = Encoding.UTF8;
        ToReturn = encoding.GetString(ms.ToArray());
    }
    return ToReturn;
  }
  catch (Exception ae)
  {
    // The rethrow keeps the message and the inner exception, but the exception type becomes plain
    // Exception.
    throw new Exception(ae.Message, ae.InnerException);
  }
}
	}
}
