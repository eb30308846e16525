using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace NanIndustryVR {
/// <summary>
/// The category buttons of the Intro scene. The buttons are the children of this object: the
/// first one is the template, copied until there is one per category.
/// </summary>
public partial class PickLevelGroup : MonoBehaviour {
	/// <summary>
	/// The levels shipped with the game, a text asset under Resources.
	/// </summary>
	public const string BUILTIN_LEVELS = "Levels";
	
	/// <summary>
	/// From one category button to the next, in the canvas's units.
	/// </summary>
	static readonly Vector3 BUTTON_SPACING = new Vector3(0, -60, 0);
	
	public LevelPlatformsBand levelPlatformsBand;
	
	static Level.Store store_cache;
	// Static so that coming back to the Intro scene shows the category last picked.
	static string current_category;
	List<Button> buttons;
	
	/// <summary>
	/// Read once. A missing store, or one written by another (older) version, is replaced by the
	/// built-in levels and saved.
	/// </summary>
	internal static Level.Store GetStore() {
		if(store_cache == null) {
			string filename = Level.GetLevelsStoreFileName();
			var store = Level.LoadJson<Level.Store>(filename);
			if(store == null || store.version != Level.Store.STORE_VERSION || store.levels == null) {
				store = JsonUtility.FromJson<Level.Store>(Resources.Load<TextAsset>(BUILTIN_LEVELS).text);
				Level.SaveJson<Level.Store>(filename, store);
			}
			store_cache = store;
		}
		return store_cache;
	}
	
	/// <summary>
	/// The categories of the store's levels, a category taking the smallest cat_sort of its
	/// levels, then Workshop and Custom, which are always offered.
	/// </summary>
	static List<string> GetCategories() {
		var result = GetStore().levels
			.Where(level => level.category != Level.LevelFile.CATEGORY_WORKSHOP &&
			                level.category != Level.LevelFile.CATEGORY_CUSTOM)
			.OrderBy(level => level.cat_sort)
			.Select(level => level.category)
			.Distinct().ToList();
		result.Add(Level.LevelFile.CATEGORY_WORKSHOP);
		result.Add(Level.LevelFile.CATEGORY_CUSTOM);
		return result;
	}
	
	public string GetCurrentCategory() {
		var categories = GetCategories();
		if(current_category == null || !categories.Contains(current_category))
			current_category = categories[0];
		return current_category;
	}
	
	public List<Level.LevelFile> GetCurrentLevels() {
		string category = GetCurrentCategory();
		IEnumerable<Level.LevelFile> levels;
		if(category == Level.LevelFile.CATEGORY_CUSTOM)
			levels = Level.LoadCustomLevels();
		else
			levels = GetStore().levels.Where(level => level.category == category);
		return levels.OrderBy(level => level.title_sort).ToList();
	}
	
	/// <summary>
	/// A level of the store, built-in or from the workshop; a custom level once published is
	/// one too.
	/// </summary>
	public static bool IsCodeOfNonCustomLevel(string codename) {
		return GetStore().levels.Any(level => level.codename == codename);
	}
	
	void Start() {
		var categories = GetCategories();
		var template = GetComponentsInChildren<Button>(true)[0];
		buttons = new List<Button>();
		for(int i=0; i<categories.Count; i++) {
			var btn = i == 0 ? template : Instantiate(template, template.transform.parent);
			btn.transform.localPosition = template.transform.localPosition + i * BUTTON_SPACING;
			string category = categories[i];
			btn.name = category;
			btn.GetComponentInChildren<Text>().text = category;
			btn.onClick.RemoveAllListeners();
			btn.onClick.AddListener(() => SelectCategory(category));
			buttons.Add(btn);
		}
		MarkCurrentCategory();
		StartCoroutine(UpdateScreenshotsSoon());
	}
	
	void MarkCurrentCategory() {
		string category = GetCurrentCategory();
		foreach(var btn in buttons)
			btn.interactable = btn.GetComponentInChildren<Text>().text != category;
	}
	
	/// <summary>
	/// The handler of the category buttons: shows the category's levels on the band.
	/// </summary>
	public void SelectCategory(string category) {
		SceneLoader.Play3D("Pick Level", transform.position, 1f, 0);
		current_category = category;
		MarkCurrentCategory();
		levelPlatformsBand.UpdateContents();
		StartCoroutine(UpdateScreenshotsSoon());
	}
	
	/// <summary>
	/// Custom levels shown without a screenshot get one. Waits a frame, for the new platforms
	/// to run their Start.
	/// </summary>
	IEnumerator UpdateScreenshotsSoon() {
		yield return null;
		levelPlatformsBand.UpdateScreenshots();
	}
}
}
