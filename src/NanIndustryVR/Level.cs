/*
 * Reads and writes the JSON files the game keeps under Application.persistentDataPath: level
 * files, per-level solutions, custom levels and local settings. Every load and save goes through
 * LoadJson and SaveJson, which log exceptions and report failure as null or false. Saving
 * something empty does not write it; SaveJson instead moves the existing file to ".bak", and the
 * backup helpers can move it back. Custom levels and the local file are cached in static fields;
 * saving a custom level clears its cache.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using System.Text;

namespace NanIndustryVR {
public static class Level {
	/// <summary>
	/// Sentinels that GetSolvedState leaves in its out values when no solution is solved.
	/// </summary>
	public const int CYCLES_INF = 1000000, BLOCKS_INF = 100000;
	
	public static T LoadJson<T>(string filename) where T: class {
		if(!File.Exists(filename)) return null;
		try {
			return JsonUtility.FromJson<T>(File.ReadAllText(filename, Encoding.UTF8));
		} catch(Exception ex) { Debug.LogException(ex); return null; }
	}
	
	/// <summary>
	/// With erase set, obj is ignored: any existing file replaces the previous ".bak" and true is
	/// returned even if there was nothing to move. Otherwise the JSON is written to a "~" file
	/// first, so a failed write leaves the old file in place.
	/// </summary>
	public static bool SaveJson<T>(string filename, T obj, bool erase = false) {
		try {
			if(erase) {
				if(File.Exists(filename)) {
					if(File.Exists(filename + ".bak")) File.Delete(filename + ".bak");
					File.Move(filename, filename + ".bak");
				}
				return true;
			}
			var json = JsonUtility.ToJson(obj);
			File.WriteAllText(filename + "~", json, Encoding.UTF8);
			if(File.Exists(filename)) {
				File.Delete(filename);
			}
			File.Move(filename + "~", filename);
			return true;
		} catch(Exception ex) { Debug.LogException(ex); return false; }
	}
	
	static bool BackupFileExists(string filename) {
		return File.Exists(filename + ".bak");
	}
	
	/// <summary>
	/// Overwrites the current file with the ".bak" copy and consumes the backup.
	/// </summary>
	static bool RestoreBackupFile(string filename) {
		try {
			if(File.Exists(filename)) File.Delete(filename);
			File.Move(filename + ".bak", filename);
			return true;
		} catch(Exception ex) {
			Debug.LogException(ex);
			return false;
		}
	}
	
	[Serializable]
	public class LevelFile : NanIndustryVR.Model.ILevel {
		public const string
			CATEGORY_WORKSHOP = "Workshop", CATEGORY_CUSTOM = "Custom",
			VERSION = "1.0.9q";
		
		public string codename, ident, title, author, category, version, achievement;
		public float title_sort, cat_sort;
		public int min_input_steps;
		public string background;
		public int hidden_blocks;
		public int[] blocks;
		
		int NanIndustryVR.Model.ILevel.MinInputSteps { get { return min_input_steps; } set { min_input_steps = value; } }
		int[] NanIndustryVR.Model.ILevel.Blocks { get { return blocks; } set { blocks = value; } }
		
		internal string score_stats;
		/// <summary>
		/// True for both a missing array and a zero-length one; SaveCustomLevelFromEditor treats
		/// either as a request to erase.
		/// </summary>
		internal bool IsEmpty { get { return blocks == null || blocks.Length == 0; } }
		internal bool IsCustom { get { return category == CATEGORY_CUSTOM; } }
	}
	
	/// <summary>
	/// Bit flags stored in LevelFile.hidden_blocks; a set bit hides that kind of block, and
	/// LevelSettings uses the member names to find the toggles that match them.
	/// </summary>
	[Flags]
	public enum HiddenBlocks {
		Platform   = 1,
		Conveyor   = 2,
		Welder     = 4,
		Sensor     = 8,
		Conduit    = 16,
		Pusher     = 32,
		Blocker    = 64,
		Eviscerator = 512,
		Rotator    = 33554432
	}
	
	/// <summary>
	/// Names slot sol_num as "&lt;codename&gt;.s&lt;sol_num&gt;.jsl" in the Solutions folder, which
	/// is created if missing. The rest of this class uses slots 1 to 3.
	/// </summary>
	static string GetSolutionFileName(LevelFile level, int sol_num) {
		string path = Application.persistentDataPath + "/Solutions";
		if(!Directory.Exists(path)) Directory.CreateDirectory(path);
		return path + "/" + level.codename + ".s" + sol_num + ".jsl";
	}
	
	[Serializable]
	public class SolutionFile : NanIndustryVR.Model.ILevel {
		public int min_input_steps;
		public int solved_cycles;
		public int[] blocks;
		
		int NanIndustryVR.Model.ILevel.MinInputSteps { get { return min_input_steps; } set { min_input_steps = value; } }
		int[] NanIndustryVR.Model.ILevel.Blocks { get { return blocks; } set { blocks = value; } }
		
		/// <summary>
		/// Four ints per block, so 12 entries make 3 blocks; a trailing remainder is dropped.
		/// </summary>
		internal int BlockCount { get { return blocks != null ? blocks.Length / 4 : 0; } }
		internal string source_file;
	}
	
	public static SolutionFile LoadSolution(LevelFile level, int sol_num) {
		string filename = GetSolutionFileName(level, sol_num);
		// A missing or unreadable file yields an empty solution that still remembers its path, so
		// saving it later creates the file. It starts at the level's input rate.
		var result = LoadJson<SolutionFile>(filename) ?? new SolutionFile { min_input_steps = level.min_input_steps };
		result.source_file = filename;
		return result;
	}
	
	/// <summary>
	/// A solution with no blocks is erased (moved to ".bak") instead of being written.
	/// </summary>
	public static void SaveSolution(SolutionFile solution) {
		SaveJson<SolutionFile>(solution.source_file, solution, solution.BlockCount == 0);
	}
	
	/// <summary>
	/// Copies into the lowest free slot from 1 to 3 and does nothing if all three files exist. With
	/// slots 1 and 2 taken, the copy goes to slot 3. The copy is saved as unsolved.
	/// </summary>
	public static void DuplicateSolution(LevelFile level, int sol_num) {
		int new_sol_num = 1;
		while(File.Exists(GetSolutionFileName(level, new_sol_num))) {
			new_sol_num ++;
			if(new_sol_num > 3) return;
		}
		var solution = LoadSolution(level, sol_num);
		solution.source_file = GetSolutionFileName(level, new_sol_num);
		solution.solved_cycles = 0;
		SaveSolution(solution);
	}
	
	public static void EraseSolution(LevelFile level, int sol_num) {
		// Passes null because the erase path never serializes the object.
		SaveJson<SolutionFile>(GetSolutionFileName(level, sol_num), null, erase:true);
	}
	
	public static bool SolutionHasBackupFile(LevelFile level, int sol_num) {
		return BackupFileExists(GetSolutionFileName(level, sol_num));
	}
	
	public static bool RestoreBackupSolution(LevelFile level, int sol_num) {
		return RestoreBackupFile(GetSolutionFileName(level, sol_num));
	}
	
	public enum SolvedState { NotStarted, InProgress, Solved }
	
	/// <summary>
	/// Loads slots 1 to 3. Any slot with solved_cycles above zero makes the result Solved, and only
	/// a slot with blocks and no solve can make it InProgress. The cycle and block minima are taken
	/// separately: solves of 120 cycles/10 blocks and 90 cycles/14 blocks report 90 and 10.
	/// </summary>
	static SolvedState GetSolvedState(LevelFile level, out int ncycles, out int nblocks) {
		var result = SolvedState.NotStarted;
		ncycles = CYCLES_INF; nblocks = BLOCKS_INF;
		for(int i=1; i<=3; i++) {
			var solution = LoadSolution(level, i);
			if(solution.solved_cycles > 0) {
				if(solution.solved_cycles < ncycles) ncycles = solution.solved_cycles;
				if(solution.BlockCount < nblocks) nblocks = solution.BlockCount;
				result = SolvedState.Solved;
			} else if(solution.BlockCount > 0 && result == SolvedState.NotStarted) {
				result = SolvedState.InProgress;
			}
		}
		return result;
	}
	
	public static bool WasSolved(LevelFile level) {
		int ncycles, nblocks;
		return GetSolvedState(level, out ncycles, out nblocks) == SolvedState.Solved;
	}
	
	public static bool WasSolved(LevelFile level, out int ncycles, out int nblocks) {
		return GetSolvedState(level, out ncycles, out nblocks) == SolvedState.Solved;
	}
	
	/// <summary>
	/// Rejects a blank title, the default "Unnamed" title in any letter case, and a blank author.
	/// </summary>
	public static bool ValidTitle(LevelFile level) {
		if(String.IsNullOrWhiteSpace(level.title)) return false;
		if(String.Equals(level.title, "Unnamed", StringComparison.CurrentCultureIgnoreCase)) return false;
		if(String.IsNullOrWhiteSpace(level.author)) return false;
		return true;
	}
	
	public static void RemoveAllSolvedMarks(LevelFile level) {
		for(int i=1; i<=3; i++) {
			var solution = LoadSolution(level, i);
			if(solution.solved_cycles > 0) {
				solution.solved_cycles = 0;
				SaveSolution(solution);
			}
		}
	}
	
	/// <summary>
	/// Returns a check mark (or nothing), a tab, the title and a trailing tab.
	/// </summary>
	public static string GetDisplayNameAndMark(LevelFile level, out SolvedState solved) {
		int ncycles, nblocks;
		solved = GetSolvedState(level, out ncycles, out nblocks);
		return (solved == SolvedState.Solved ? "✓" : "") + "\t" + level.title + "\t";
	}
	
	static List<LevelFile> custom_levels_cache;
	
	/// <summary>
	/// Both names share the same base path; only the ".jlv" name is returned, and the ".png" name
	/// comes back through the out parameter.
	/// </summary>
	public static string GetCustomLevelFileName(string codename, out string screenshotname) {
		string path = Application.persistentDataPath + "/CustomLevels";
		if(!Directory.Exists(path)) Directory.CreateDirectory(path);
		string fn = path + "/" + codename;
		screenshotname = fn + ".png";
		return fn + ".jlv";
	}
	
	/// <summary>
	/// Built once and reused until SaveCustomLevelFromEditor clears it. Only ".jlv" files count,
	/// their category is forced to Custom whatever the file says, and files that fail to parse are
	/// skipped. An exception while listing files is logged and whatever was loaded so far is still
	/// cached.
	/// </summary>
	public static List<LevelFile> LoadCustomLevels() {
		if(custom_levels_cache == null) {
			string path = Application.persistentDataPath + "/CustomLevels";
			var list = new List<LevelFile>();
			try {
				if(Directory.Exists(path)) foreach(var fn in Directory.GetFiles(path)) {
					if(Path.GetExtension(fn).ToLower() != ".jlv") continue;
					var cl = LoadJson<LevelFile>(fn);
					if(cl != null) {
						cl.category = LevelFile.CATEGORY_CUSTOM;
						list.Add(cl);
					}
				}
			} catch(Exception ex) { Debug.LogException(ex); }
			custom_levels_cache = list;
		}
		return custom_levels_cache;
	}
	
	static void RemoveIfFileExists(string fn) {
		if(File.Exists(fn)) {
			try {
				File.Delete(fn);
			} catch(Exception ex) { Debug.LogException(ex); }
		}
	}
	
	public static bool ScreenshotFileExists(LevelFile level_file) {
		string screenshotname;
		GetCustomLevelFileName(level_file.codename, out screenshotname);
		return File.Exists(screenshotname);
	}
	
	public static void SaveScreenshotFile(LevelFile level_file, byte[] rawdata) {
		string screenshotname;
		GetCustomLevelFileName(level_file.codename, out screenshotname);
		try {
			File.WriteAllBytes(screenshotname, rawdata);
		} catch(Exception ex) { Debug.LogException(ex); }
	}
	
	/// <summary>
	/// An empty level is erased to ".bak" instead of saved. Each save deletes the screenshot, so
	/// ScreenshotFileExists reports false afterwards.
	/// </summary>
	public static void SaveCustomLevelFromEditor(LevelFile level_file) {
		bool erase = level_file.IsEmpty;
		string screenshotname;
		string fn = GetCustomLevelFileName(level_file.codename, out screenshotname);
		SaveJson<LevelFile>(fn, level_file, erase);
		RemoveIfFileExists(screenshotname);
		custom_levels_cache = null;
	}
	
	/// <summary>
	/// Produces "C-" followed by 11 random capital letters, 13 characters in all.
	/// </summary>
	static string CreateNewCodeName() {
		List<char> codename = new List<char> { 'C', '-' };
		for(int i=2; i<13; i++) codename.Add((char)('A' + UnityEngine.Random.Range(0, 26)));
		return String.Join("", codename);
	}
	
	public static LevelFile NewLevel() {
		string cn = CreateNewCodeName();
		var epoch = new DateTime(2019, 8, 1);
		// title_sort holds the tick count since a fixed epoch, so newer levels get larger keys; as
		// a float this keeps only about seven significant digits.
		return new LevelFile {
			codename = cn, title = "Unnamed", author = GetLocalFile().user_name,
			category = LevelFile.CATEGORY_CUSTOM, title_sort = (DateTime.Now.Ticks - epoch.Ticks),
			background = "Red",
			min_input_steps = 4, blocks = new int[0]
		};
	}
	
	public static string GetLevelsStoreFileName() {
		return Application.persistentDataPath + "/Levels.jlv";
	}
	
	[Serializable]
	public class Store {
		public const string STORE_VERSION = "1.0.9q";
		
		public string version;
		public int latest_revision;
		public LevelFile[] levels;
	}
	
	[Serializable]
	public class StoreUpdate {
		public int revision;
		public LevelFile[] mod_levels;
		public string scores;
	}
	
	static string GetLocalFileName() {
		return Application.persistentDataPath + "/Local.jsl";
	}
	
	static Local local_file_cache;
	/// <summary>
	/// Loaded once and then served from cache. A missing or wrong-length machine_ident is replaced
	/// with 16 random lowercase letters and saved straight away. A blank user_name gets the
	/// fallback name, which is saved only when something else saves the file.
	/// </summary>
	public static Local GetLocalFile() {
		if(local_file_cache != null) return local_file_cache;
		
		var local_file = LoadJson<Local>(GetLocalFileName()) ?? new Local();
		if(local_file.machine_ident == null || local_file.machine_ident.Length != 16) {
			List<char> cs = new List<char>(16);
			for(int i=0; i<16; i++) cs.Add((char)('a' + UnityEngine.Random.Range(0, 26)));
			local_file.machine_ident = String.Join("", cs);
			SaveLocalFile(local_file);
		}
		if(string.IsNullOrWhiteSpace(local_file.user_name)) {
			local_file.user_name = GetUserName();
		}
		
		local_file_cache = local_file;
		return local_file;
	}
	
	[Serializable]
	public class Local {
		public string machine_ident;
		public string user_name;
		public float effects_volume = 1.0f, music_volume = 0.7f;
	}
	
	static string GetUserName() {
		return "anonymous";
	}
	
	public static void SaveLocalFile(Local local) {
		SaveJson<Local>(GetLocalFileName(), local, false);
	}
	
	[Serializable]
	public class AddScore {
		public string codename, ident;
		public int ncycles, nblocks;
		public string version;
	}
}}
