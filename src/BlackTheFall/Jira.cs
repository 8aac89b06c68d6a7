using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BlackTheFall
{
	/// <summary>
	/// Files an issue on the tracker through its REST API (basic authentication): creates the
	/// issue from the fields set, then attaches the files in filePaths to it.
	/// </summary>
	public class Jira
	{
		public string Url;
		public string UserName;
		public string Password;
		public string ProjectKey;
		public string Summary;
		public string Description;
		public string IssueType;
		public string Estimate;
		public string Component;
		public string Priority;
		public string EpicKey;
		public List<string> filePaths;

		/// <summary>
		/// The tracker's custom field that links an issue to its epic.
		/// </summary>
		public const string c_epicLinkField = "customfield_10008";

		static readonly JsonSerializerOptions s_jsonOptions = new JsonSerializerOptions
		{
			IncludeFields = true,
			PropertyNameCaseInsensitive = true,
			NumberHandling = JsonNumberHandling.AllowReadingFromString
		};

		/// <summary>
		/// Returns the new issue's key, or null when the tracker refused it or could not be reached.
		/// A file that cannot be attached is logged and skipped.
		/// </summary>
		public string AddJiraIssue()
		{
			try
			{
				using (HttpClient client = new HttpClient())
				{
					client.BaseAddress = new Uri(Url.EndsWith("/") ? Url : Url + "/");
					client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
						Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password)));

					HttpRequestMessage create = new HttpRequestMessage(HttpMethod.Post, "rest/api/2/issue");
					create.Content = new StringContent(_IssueJson(), Encoding.UTF8, "application/json");
					JiraRESTResponse issue = _Send<JiraRESTResponse>(client, create);
					if (issue == null || string.IsNullOrEmpty(issue.key))
						return null;

					Debug.Log("[JIRA] Created issue " + issue.key);

					if (filePaths != null)
					{
						foreach (string path in filePaths)
							_Attach(client, issue.key, path);
					}
					return issue.key;
				}
			}
			catch (Exception e)
			{
				Debug.LogError("[JIRA] Could not create the issue: " + e.Message);
				return null;
			}
		}

		string _IssueJson()
		{
			JsonObject fields = new JsonObject
			{
				["project"] = new JsonObject { ["key"] = ProjectKey },
				["summary"] = Summary,
				["description"] = Description,
				["issuetype"] = new JsonObject { ["name"] = IssueType }
			};
			if (!string.IsNullOrEmpty(Estimate))
				fields["timetracking"] = new JsonObject { ["originalEstimate"] = Estimate };
			if (!string.IsNullOrEmpty(Component))
				fields["components"] = new JsonArray(new JsonObject { ["name"] = Component });
			if (!string.IsNullOrEmpty(Priority))
				fields["priority"] = new JsonObject { ["name"] = Priority };
			if (!string.IsNullOrEmpty(EpicKey))
				fields[c_epicLinkField] = EpicKey;

			return new JsonObject { ["fields"] = fields }.ToJsonString();
		}

		void _Attach(HttpClient client, string issueKey, string path)
		{
			if (!File.Exists(path))
			{
				Debug.LogWarning("[JIRA] Attachment not found: " + path);
				return;
			}

			MultipartFormDataContent form = new MultipartFormDataContent();
			ByteArrayContent file = new ByteArrayContent(File.ReadAllBytes(path));
			file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
			form.Add(file, "file", Path.GetFileName(path));

			HttpRequestMessage attach = new HttpRequestMessage(HttpMethod.Post, "rest/api/2/issue/" + issueKey + "/attachments");
			// The tracker refuses uploads without this header (its cross-site request check).
			attach.Headers.Add("X-Atlassian-Token", "no-check");
			attach.Content = form;
			_Send<JsonArray>(client, attach);
		}

		static T _Send<T>(HttpClient client, HttpRequestMessage request) where T : class
		{
			using (HttpResponseMessage response = client.Send(request))
			{
				string body = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
				if (!response.IsSuccessStatusCode)
				{
					Debug.LogError("[JIRA] " + request.RequestUri + " answered " + (int)response.StatusCode + ": " + body);
					return null;
				}
				return JsonSerializer.Deserialize<T>(body, s_jsonOptions);
			}
		}
	}
}
