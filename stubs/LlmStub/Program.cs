// Stand-in for the OpenAI-compatible language-model endpoint ([LIVE_DIALOG] LLM_BASE_URL + LLM_API_KEY):
// answers POST .../chat/completions on 127.0.0.1 with a chat.completion body whose text is made from the request
// (its system prompt and last user message, in the form the caller asked for). No bearer key, no answer (401).
// Usage: mono LlmStub.exe [port=39880] [key=local-llm-key]
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace LlmStub
{
	public sealed class StubServer : IDisposable
	{
		public const int DefaultPort = 39880;
		public const string DefaultKey = "local-llm-key";
		readonly HttpListener _listener = new HttpListener();
		readonly string _key;
		int _count;
		public Action<string> Log = Console.WriteLine;

		public StubServer(int port, string key)
		{
			_key = key ?? "";
			_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			_listener.Start();
			new Thread(Loop) { IsBackground = true, Name = "LlmStub" }.Start();
		}

		public int Requests => _count;

		public void Dispose() { try { _listener.Close(); } catch { } }

		void Loop()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = _listener.GetContext(); } catch { return; }
				ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
			}
		}

		void Handle(HttpListenerContext ctx)
		{
			var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
			int status = 200;
			object body;
			string path = ctx.Request.Url.AbsolutePath;
			string user = "", reply = "";
			try
			{
				// Only a POST whose path ends in /chat/completions is answered here; any other
				// method or endpoint gets 404, whereas the real API also serves models, embeddings
				// and more.
				if (ctx.Request.HttpMethod != "POST" || !path.TrimEnd('/').EndsWith("/chat/completions"))
				{
					status = 404;
					body = Error("Unknown request URL: " + ctx.Request.HttpMethod + " " + path, "invalid_request_error", "unknown_url");
				}
				else if (ctx.Request.Headers["Authorization"] != "Bearer " + _key)
				{
					status = 401;
					body = Error("Incorrect API key provided.", "invalid_request_error", "invalid_api_key");
				}
				else
				{
					string raw;
					using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) raw = r.ReadToEnd();
					// Only messages, model and response_format are read from the body; stream,
					// max_tokens, temperature and the rest are ignored, so a streaming request
					// still gets one plain JSON body rather than server-sent events.
					var req = json.DeserializeObject(raw) as Dictionary<string, object>;
					var system = new StringBuilder();
					foreach (var m in (req["messages"] as object[] ?? new object[0]).OfType<Dictionary<string, object>>())
					{
						string text = Text(m.ContainsKey("content") ? m["content"] : null);
						if (Equals(m["role"], "system")) system.AppendLine(text);
						else if (Equals(m["role"], "user")) user = text;
					}
					var fmt = req.ContainsKey("response_format") ? req["response_format"] as Dictionary<string, object> : null;
					// The content comes from MakeReply, a fixed rework of the prompt's own words
					// rather than a model, so the same request always gets the same reply.
					reply = MakeReply(system.ToString(), user, fmt != null && Equals(fmt["type"], "json_object"));
					int n = Interlocked.Increment(ref _count);
					// finish_reason is always stop because the reply is never cut to max_tokens,
					// and usage is characters divided by four (a 400-character prompt counts as
					// 100 prompt_tokens) rather than a tokenizer count.
					body = new Dictionary<string, object> {
						{ "id", "chatcmpl-stub-" + n }, { "object", "chat.completion" },
						{ "created", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds },
						{ "model", req.ContainsKey("model") ? req["model"] : "stub" },
						{ "choices", new object[] { new Dictionary<string, object> { { "index", 0 },
							{ "message", new Dictionary<string, object> { { "role", "assistant" }, { "content", reply } } },
							{ "finish_reason", "stop" } } } },
						{ "usage", new Dictionary<string, object> { { "prompt_tokens", (system.Length + user.Length) / 4 },
							{ "completion_tokens", reply.Length / 4 }, { "total_tokens", (system.Length + user.Length + reply.Length) / 4 } } } };
				}
			}
			catch (Exception ex)
			{
				// Every failure while handling the request ends here as 400 with this parse
				// message, including a missing messages key, where the real API names the missing
				// parameter instead.
				status = 400;
				body = Error("Could not parse the JSON body of your request: " + ex.Message, "invalid_request_error", null);
			}
			try
			{
				byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
				ctx.Response.StatusCode = status;
				ctx.Response.ContentType = "application/json";
				ctx.Response.ContentLength64 = bytes.Length;
				ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
				ctx.Response.Close();
			}
			catch { }
			try { Log?.Invoke("[llm] " + status + " " + path + (status == 200 ? " user=\"" + Clip(user, 60) + "\" -> " + Clip(reply.Replace("\n", " | "), 160) : "")); } catch { }
		}

		static Dictionary<string, object> Error(string message, string type, string code) =>
			new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "message", message }, { "type", type }, { "param", null }, { "code", code } } } };

		// A content is a string or a list of parts ({"type":"text","text":...}, image parts are skipped).
		static string Text(object content) =>
			content is string s ? s : content is IEnumerable parts
				? string.Join("\n", parts.OfType<Dictionary<string, object>>().Where(p => p.ContainsKey("text")).Select(p => p["text"] as string))
				: "";

		static string Clip(string s, int n) => s == null ? "" : s.Length <= n ? s : s.Substring(0, n) + "...";

		static readonly string[] Numbers = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten" };
		static readonly HashSet<string> Stop = new HashSet<string>(("the and that this with write your you now only output reply tweet body for from into just " +
			"are was has have its not but they them then than what when who will would about it's i'm generate one short use").Split(' '));

		// The reply is built from the request: who speaks (the persona line), what it answers (the quoted words,
		// the prior post, the context or the event line, else the user's own message) and the form the prompt
		// asks for (a flat JSON object with the keys of its template, a JSON array, N lines or bars, 'A: ...' labels).
		public static string MakeReply(string system, string user, bool jsonObject)
		{
			system = system ?? ""; user = user ?? "";
			string all = system + "\n" + user;
			string persona = Field(system, "YOU VOICE NPC:", "YOU VOICE:", "YOU ARE:", "Name:", "A is ") ?? "";
			string speaker = Regex.Split(persona, @"[(,.]")[0].Trim().ToLowerInvariant();
			string ask = user.Trim().Split('\n').Last();
			if (!Words(ask).Any())
			{
				string[] sentences = Regex.Split(system.Trim(), @"(?<=[.!?])\s+");
				ask = sentences[Math.Min(1, sentences.Length - 1)];
			}
			Match quoted = Regex.Match(all, "^\\s+\"(.+)\"\\s*$", RegexOptions.Multiline);
			string topic = quoted.Success ? quoted.Groups[1].Value
				: Field(all, "with this:", "replied:", "PRIOR TWEET FROM RIVAL:", "CONTEXT:", " just ", "OPP SET:", "PLAYER:") ?? ask;
			topic = Clip(topic.Trim(), 90).ToLowerInvariant();
			var words = Words(topic + " " + persona + " " + user).Distinct().ToList();
			if (words.Count == 0) words.Add(speaker.Length > 0 ? speaker : "word");
			string tokens = string.Join(" ", Regex.Matches(all, @"\{\{\w+\}\}").Cast<Match>().Select(m => m.Value).Distinct());
			int shift = speaker.Sum(c => (int)c) % words.Count;
			Func<int, string> line = k => (k > 0 ? "" : (speaker.Length > 0 ? speaker + " on " : "") + "\"" + topic + "\": ")
				+ string.Join(" ", Enumerable.Range(k * 3, Math.Min(k > 0 ? 4 : 3, words.Count)).Select(i => words[(i + shift) % words.Count])) + (tokens.Length > 0 ? " " + tokens : "");

			var ser = new JavaScriptSerializer();
			int jsonAt = all.IndexOf("JSON", StringComparison.Ordinal);
			bool noJson = all.IndexOf("No JSON", StringComparison.OrdinalIgnoreCase) >= 0;
			Match tpl = Regex.Match(jsonAt < 0 ? "" : all.Substring(jsonAt), "\\{\"\\w+\":[^}]*\\}");
			if ((jsonObject || (jsonAt >= 0 && tpl.Success)) && !noJson && all.IndexOf("JSON array", StringComparison.OrdinalIgnoreCase) < 0)
			{
				var obj = new Dictionary<string, object>();
				foreach (Match kv in Regex.Matches(tpl.Success ? tpl.Value : "{\"text\":\"\"}", "\"(\\w+)\":\"([^\"]*)\""))
				{
					string key = kv.Groups[1].Value, val = kv.Groups[2].Value;
					string pick = val.Split('|').FirstOrDefault(o => o != "string" && o != "null" && o != "..." && o.Length > 0);
					if (obj.Count == 0) obj[key] = line(0);
					else if (pick != null) obj[key] = pick;
				}
				return ser.Serialize(obj);
			}
			Match n = Regex.Match(all, @"\b(\d+|" + string.Join("|", Numbers) + @")(?:\s*-\s*\d+)?\s+(?:lines|bars|items)\b", RegexOptions.IgnoreCase);
			int count = !n.Success ? 1 : char.IsDigit(n.Groups[1].Value[0]) ? int.Parse(n.Groups[1].Value) : Array.IndexOf(Numbers, n.Groups[1].Value.ToLowerInvariant());
			count = Math.Max(1, Math.Min(40, count));
			var lines = Enumerable.Range(0, count).Select(line).ToList();
			if (all.IndexOf("JSON array", StringComparison.OrdinalIgnoreCase) >= 0 && !noJson)
				return ser.Serialize(lines);
			var labels = Regex.Matches(system, @"'(\w+): \.\.\.'").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
			if (labels.Count > 0)
				lines = labels.Select((l, i) => l + ": " + line(i)).ToList();
			return string.Join("\n", lines);
		}

		static IEnumerable<string> Words(string text) =>
			Regex.Matches(text, @"[@\w']{3,}").Cast<Match>().Select(m => m.Value.ToLowerInvariant()).Where(w => !Stop.Contains(w));

		// The rest of the first line that carries one of the labels (or the next line when the label ends its line).
		static string Field(string text, params string[] labels)
		{
			foreach (string label in labels)
			{
				int i = text.IndexOf(label, StringComparison.Ordinal);
				if (i < 0) continue;
				string rest = text.Substring(i + label.Length);
				rest = rest.TrimStart(' ', '\r', '\n');
				int nl = rest.IndexOf('\n');
				rest = (nl < 0 ? rest : rest.Substring(0, nl)).Trim();
				if (rest.Length > 0) return rest;
			}
			return null;
		}
	}

	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : StubServer.DefaultPort;
			string key = args.Length > 1 ? args[1] : StubServer.DefaultKey;
			using (new StubServer(port, key))
			{
				Console.WriteLine("LlmStub: POST http://127.0.0.1:" + port + "/v1/chat/completions (Authorization: Bearer " + key + "); Ctrl+C stops it.");
				Thread.Sleep(Timeout.Infinite);
			}
			return 0;
		}
	}
}
