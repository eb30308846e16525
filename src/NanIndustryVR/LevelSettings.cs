/*
 * Editor panel that shows the current level's title, author, input-step count, hidden block kinds
 * and background, and writes changes back into World.level_file and World.model. Start fills the
 * controls and wires the toggles; the public handlers are expected to be hooked to UI events.
 * Handlers that end the panel set finished to 1, -1 or 3.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace NanIndustryVR {
public class LevelSettings : MonoBehaviour {

	internal int finished;
	
	/// <summary>
	/// Looks up a child by path; a missing path makes GetComponent run on null and throw.
	/// </summary>
	T Elem<T>(string name) {
		return transform.Find(name).GetComponent<T>();
	}
	
	void Start() {
		Elem<InputField>("Main/Field Title").text = World.level_file.title;
		Elem<InputField>("Main/Field Author").text = World.level_file.author;
		Elem<Slider>("Settings/Slider MinInputSteps").value = World.model.MinInputSteps;
		// Each enum member must have a toggle named "Settings/Toggle <name>"; the toggle is on
		// when that kind of block is shown, that is, when its bit is clear.
		foreach(var t in (Level.HiddenBlocks[])Enum.GetValues(typeof(Level.HiddenBlocks))) {
			var name = t.ToString();
			var shown = (World.level_file.hidden_blocks & (int)t) == 0;
			var toggle = Elem<Toggle>("Settings/Toggle " + name);
			toggle.isOn = shown;
			toggle.onValueChanged.AddListener((bool on) => HiddenBlockChanged((int)t, on));
		}
		LoadSkyCheckboxes();
	}
	
	string new_author;
	/// <summary>
	/// A blank author name is never written to the local file, and the file is saved only when the
	/// name has changed.
	/// </summary>
	public void Finish() {
		finished = 1;
		foreach(var comp in GetComponentsInChildren<InputField>()) {
			comp.DeactivateInputField();
		}
		if(!String.IsNullOrEmpty(new_author)) {
			var local = Level.GetLocalFile();
			if(local.user_name != new_author) {
				local.user_name = new_author;
				Level.SaveLocalFile(local);
			}
		}
	}
	
	public void MinInputStepsChanged(float new_value) {
		int mis = Mathf.RoundToInt(new_value);
		// A value of 1 is shown as "max".
		Elem<Text>("Settings/Value MinInputSteps").text = mis == 1 ? "max" : mis.ToString();
		World.model.ChangeMinInputSteps(mis, true);
	}
	
	void HiddenBlockChanged(int value, bool on) {
		if(on) World.level_file.hidden_blocks &= ~(int)value;
		else   World.level_file.hidden_blocks |= (int)value;
		World.model.Modify(false);
	}
	
	/// <summary>
	/// Listeners are removed before isOn is set so that refreshing the boxes does not call
	/// SkyChanged again.
	/// </summary>
	void LoadSkyCheckboxes() {
		foreach(var comp2 in Elem<Transform>("Settings").GetComponentsInChildren<Toggle>()) {
			if(comp2.name.StartsWith("Sky ")) {
				var sky_name = comp2.name.Substring(4);
				comp2.onValueChanged.RemoveAllListeners();
				comp2.isOn = World.level_file.background == sky_name;
				comp2.onValueChanged.AddListener((bool on) => SkyChanged(on, sky_name));
			}
		}
	}
	
	public bool IsValidBkgndName(string background) {
		return transform.Find("Settings/Sky " + background) != null;
	}
	
	/// <summary>
	/// Choosing a new sky saves it and closes the panel with finished set to -1. Anything else,
	/// such as unchecking the current sky, redraws the boxes so the current background stays
	/// checked.
	/// </summary>
	void SkyChanged(bool on, string sky_name) {
		if(on && sky_name != World.level_file.background) {
			World.level_file.background = sky_name;
			World.model.Modify(true);
			Finish(); finished = -1;
		} else {
			LoadSkyCheckboxes();
		}
	}
	
	/// <summary>
	/// Blank or unchanged titles are ignored.
	/// </summary>
	public void TitleChanged(string new_title) {
		new_title = new_title.Trim();
		if(new_title != "" && new_title != World.level_file.title) {
			World.level_file.title = new_title;
			World.model.Modify(true);
		}
	}
	
	public void AuthorChanged(string new_author) {
		new_author = new_author.Trim();
		// The trimmed value is kept even when blank, and Finish skips it then.
		this.new_author = new_author;
		if(new_author != "" && new_author != World.level_file.author) {
			World.level_file.author = new_author;
			World.model.Modify(true);
		}
	}
	
	public void ToggleDeleteConfirmation(bool value) {
		Elem<Button>("Delete/Delete Button").interactable = value;
	}
	
	public void DeleteLevel() {
		World.model.RemoveAllBlocks();
		Finish(); finished = 3;
	}
}}
