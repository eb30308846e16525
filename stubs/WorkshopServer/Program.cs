// Stand-in for the game's workshop server, written from the game's calls (PickLevelGroup's network
// half): a small HTTP server on 127.0.0.1 that keeps in memory the levels, withdrawals and scores
// the game sends, and answers from them.
//   GET  /store?since=N  -> Level.StoreUpdate as JSON: "revision" (the latest one), "mod_levels"
//                           (levels published or withdrawn after revision N; a withdrawn one comes
//                           with no blocks) and "scores" (one line "codename:score_stats" per level
//                           with scores; score_stats is "cycles;blocks", each the players' best
//                           values, ascending and comma-separated)
//   POST /level          <- a Level.LevelFile as JSON (its "ident" is the sender's machine): no
//                           blocks withdraws the codename, else publishes it -> "OK:..." or an error
//   POST /score          <- a Level.AddScore as JSON -> "OK:" and that level's score_stats, or an
//                           error
// Usage: WorkshopServer [port]; the port defaults to env NANINDUSTRY_WORKSHOP_PORT, then 8765.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

class WorkshopServer {
	class Published {
		public JsonObject level;    // null once withdrawn
		public string owner;
		public int revision;
	}

	int revision;
	readonly Dictionary<string, Published> levels = new Dictionary<string, Published>();
	readonly Dictionary<string, Dictionary<string, int[]>> scores = new Dictionary<string, Dictionary<string, int[]>>();

	static void Main(string[] args) {
		string port = args.Length > 0 ? args[0]
			: Environment.GetEnvironmentVariable("NANINDUSTRY_WORKSHOP_PORT") ?? "8765";
		var listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		Console.WriteLine("workshop server listening on http://127.0.0.1:" + port + "/");
		var server = new WorkshopServer();
		while(true) {
			var ctx = listener.GetContext();
			string answer;
			int status = 200;
			try {
				string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
				answer = server.Answer(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath,
				                       ctx.Request.QueryString["since"], body);
			} catch(Exception ex) {
				answer = "Error: bad request (" + ex.Message + ")";
			}
			if(answer == null) { answer = "Error: unknown request"; status = 404; }
			else if(answer.StartsWith("Error")) status = 400;
			Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " -> " + answer.Split('\n')[0]);
			var bytes = Encoding.UTF8.GetBytes(answer);
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = answer.StartsWith("{") ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.Close();
		}
	}

	string Answer(string method, string path, string since, string body) {
		if(method == "GET" && path == "/store") return StoreUpdate(since == null ? 0 : int.Parse(since));
		if(method == "POST" && path == "/level") return Upload(JsonNode.Parse(body).AsObject());
		if(method == "POST" && path == "/score") return AddScore(JsonNode.Parse(body).AsObject());
		return null;
	}

	static string Str(JsonObject obj, string name) {
		return obj[name]?.GetValue<string>() ?? "";
	}

	string StoreUpdate(int since) {
		var mod_levels = new JsonArray();
		foreach(var kv in levels.Where(kv => kv.Value.revision > since).OrderBy(kv => kv.Value.revision))
			mod_levels.Add(kv.Value.level?.DeepClone() ?? new JsonObject { ["codename"] = kv.Key, ["blocks"] = new JsonArray() });
		var lines = scores.Select(kv => kv.Key + ":" + ScoreStats(kv.Key));
		return new JsonObject {
			["revision"] = revision, ["mod_levels"] = mod_levels, ["scores"] = string.Join("\n", lines)
		}.ToJsonString();
	}

	string Upload(JsonObject level) {
		string codename = Str(level, "codename"), owner = Str(level, "ident");
		var blocks = level["blocks"] as JsonArray;
		if(codename == "" || owner == "") return "Error: the level has no codename or no sender.";
		levels.TryGetValue(codename, out var pub);
		if(pub != null && pub.owner != owner) return "Error: this level was shared by someone else.";
		if(blocks == null || blocks.Count == 0) {
			if(pub == null || pub.level == null) return "Error: this level is not on the Workshop.";
			pub.level = null;
			pub.revision = ++revision;
			return "OK: " + codename + " withdrawn from the Workshop.";
		}
		level.Remove("ident");    // the sender's machine is not shown to other players
		levels[codename] = new Published { level = level, owner = owner, revision = ++revision };
		return "OK: " + codename + " published on the Workshop.";
	}

	string AddScore(JsonObject score) {
		string codename = Str(score, "codename"), ident = Str(score, "ident");
		int ncycles = (int)score["ncycles"], nblocks = (int)score["nblocks"];
		if(codename == "" || ident == "" || ncycles <= 0 || nblocks < 0) return "Error: invalid score.";
		if(!scores.TryGetValue(codename, out var by_player)) scores[codename] = by_player = new Dictionary<string, int[]>();
		// Each player counts once, with the best cycles and the best blocks, as the game's solved
		// marks do.
		if(by_player.TryGetValue(ident, out var best))
			by_player[ident] = new[] { Math.Min(best[0], ncycles), Math.Min(best[1], nblocks) };
		else
			by_player[ident] = new[] { ncycles, nblocks };
		return "OK:" + ScoreStats(codename);
	}

	string ScoreStats(string codename) {
		var by_player = scores[codename].Values;
		string Column(int i) => string.Join(",", by_player.Select(b => b[i]).OrderBy(v => v));
		return Column(0) + ";" + Column(1);
	}
}
