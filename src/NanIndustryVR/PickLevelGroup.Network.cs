using System;
using System.Collections;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace NanIndustryVR {
/// <summary>
/// The network half: talks to the workshop server, whose address is the setting
/// NANINDUSTRY_WORKSHOP_URL. Requests run on a background task; their answers reach the scripts
/// on the main thread. Routes: GET store?since=REVISION (a StoreUpdate), POST level (a LevelFile)
/// and POST score (an AddScore), each answering "OK:..." or an error text.
/// </summary>
public partial class PickLevelGroup {
	public class FinishToken {
		public bool finished;
	}
	
	static readonly HttpClient http_client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
	
	/// <summary>
	/// Every time the Intro scene opens, the store catches up with the workshop.
	/// </summary>
	void Awake() {
		StartFetchingStoreUpdate(null, this);
	}
	
	/// <summary>
	/// The answer is the server's text, or an error text if it can't be reached; a coroutine on
	/// the boot object hands it to on_response on the main thread, even after a scene change.
	/// </summary>
	static void StartRequest(string route, string json, Action<string> on_response) {
		string url = Environment.GetEnvironmentVariable("NANINDUSTRY_WORKSHOP_URL");
		var task = Task.Run(async () => {
			if(string.IsNullOrWhiteSpace(url))
				return "Error: no workshop server is set (NANINDUSTRY_WORKSHOP_URL).";
			try {
				string uri = url.TrimEnd('/') + "/" + route;
				var response = json == null ? await http_client.GetAsync(uri)
					: await http_client.PostAsync(uri, new StringContent(json, Encoding.UTF8, "application/json"));
				string text = await response.Content.ReadAsStringAsync();
				return text != "" ? text : "Error: the workshop server answered " + (int)response.StatusCode + ".";
			} catch(Exception ex) {
				return "Error: the workshop server can't be reached (" + ex.Message + ").";
			}
		});
		SceneLoader.StartCustomCoroutine(WaitForAnswer(task, on_response));
	}
	
	static IEnumerator WaitForAnswer(Task<string> task, Action<string> on_response) {
		while(!task.IsCompleted) yield return null;
		on_response(task.Result);
	}
	
	/// <summary>
	/// Publishes the level, or withdraws it if it has no blocks. It goes as a copy signed with
	/// this machine's ident, so that only this machine may republish or withdraw it.
	/// </summary>
	public static void StartUploadingLevel(Level.LevelFile level, Action<string> on_response) {
		var upload = JsonUtility.FromJson<Level.LevelFile>(JsonUtility.ToJson(level));
		upload.ident = Level.GetLocalFile().machine_ident;
		upload.version = Level.LevelFile.VERSION;
		StartRequest("level", JsonUtility.ToJson(upload), on_response);
	}
	
	/// <summary>
	/// Sends the level's best solved cycles and blocks. A level just solved in play gets the
	/// answered statistics, for its success panel; a level just published or withdrawn makes the
	/// store catch up, so that it is found there (or no longer) at once.
	/// </summary>
	public static FinishToken StartSendingScore(Level.LevelFile level, bool published) {
		var token = new FinishToken();
		void Done() {
			if(published)
				StartFetchingStoreUpdate(token, null);
			else
				token.finished = true;
		}
		int ncycles, nblocks;
		if(!Level.WasSolved(level, out ncycles, out nblocks)) {
			Done();
			return token;
		}
		var score = new Level.AddScore {
			codename = level.codename, ident = Level.GetLocalFile().machine_ident,
			ncycles = ncycles, nblocks = nblocks, version = Level.LevelFile.VERSION
		};
		StartRequest("score", JsonUtility.ToJson(score), delegate(string response) {
			if(!response.StartsWith("OK:"))
				Debug.LogWarning("score not sent: " + response);
			else if(!published)
				level.score_stats = response.Substring(3);
			Done();
		});
		return token;
	}
	
	/// <summary>
	/// Levels published or withdrawn since the store's revision replace the store's copies
	/// and the store is saved; the statistics, not kept in the file, come whole each time. The
	/// band is refreshed if it shows the Workshop and that changed.
	/// </summary>
	static void StartFetchingStoreUpdate(FinishToken token, PickLevelGroup group) {
		StartRequest("store?since=" + GetStore().latest_revision, null, delegate(string response) {
			if(!response.StartsWith("{")) {
				Debug.LogWarning("workshop levels not updated: " + response);
			} else {
				var update = JsonUtility.FromJson<Level.StoreUpdate>(response);
				var store = GetStore();
				var levels = store.levels.ToList();
				foreach(var mod in update.mod_levels ?? new Level.LevelFile[0]) {
					levels.RemoveAll(level => level.codename == mod.codename);
					if(!mod.IsEmpty) {
						mod.category = Level.LevelFile.CATEGORY_WORKSHOP;
						levels.Add(mod);
					}
				}
				store.levels = levels.ToArray();
				store.latest_revision = update.revision;
				Level.SaveJson<Level.Store>(Level.GetLevelsStoreFileName(), store);
				// One line "codename:score_stats" per level with scores.
				foreach(var line in (update.scores ?? "").Split('\n')) {
					int colon = line.IndexOf(':');
					if(colon <= 0) continue;
					string codename = line.Substring(0, colon);
					foreach(var level in store.levels)
						if(level.codename == codename)
							level.score_stats = line.Substring(colon + 1);
				}
				if(group && update.mod_levels != null && update.mod_levels.Length > 0 &&
				   group.GetCurrentCategory() == Level.LevelFile.CATEGORY_WORKSHOP)
					group.levelPlatformsBand.UpdateContents();
			}
			if(token != null) token.finished = true;
		});
	}
}
}
