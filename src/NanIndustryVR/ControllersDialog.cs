using System.Collections.Generic;
using System.Linq;
using BaroqueUI;
using UnityEngine;

namespace NanIndustryVR {
/// <summary>
/// What the gaze and the controllers' triggers act on in the Intro scene (the level platforms).
/// </summary>
public interface IControllerDialog {
	void Enter(ControllersDialog.Track track);
	void Hover(ControllersDialog.Track track, Controller controller, Camera cam);
	void Leave(ControllersDialog.Track track);
	void TriggerDown(ControllersDialog.Track track, Camera cam);
	void TriggerUp(ControllersDialog.Track track, Camera cam);
}

/// <summary>
/// Each frame the head's gaze picks the IControllerDialog it rests on. One Track per controller:
/// a track follows the gaze, except from its trigger's press to its release, when it keeps the
/// target it pressed on (a drag scrolls the band). The thumbsticks scroll the band too.
/// </summary>
public class ControllersDialog : MonoBehaviour {
	public class Track {
		internal Vector3? grab_position;
		internal bool grab_move;
		internal IControllerDialog target;
		internal bool trigger_pressed, holding;
	}
	
	Track[] tracks;
	
	void Update() {
		var controllers = Baroque.GetControllers();
		var cam = Baroque.GetHeadTransform().GetComponent<Camera>();
		if(tracks == null) {
			// A trigger already held (the click that opened the scene) is no press.
			tracks = new Track[controllers.Length];
			for(int i=0; i<tracks.Length; i++)
				tracks[i] = new Track { trigger_pressed = controllers[i].triggerPressed };
		}
		IControllerDialog gaze_target;
		LevelPlatform.FindDistanceTarget(cam, out gaze_target);
		
		// A target is left when no track rests on it any more, and entered when a first track
		// comes on it.
		var previous = tracks.Select(track => track.target).ToArray();
		foreach(var track in tracks)
			if(!track.holding) track.target = gaze_target;
		var left = new HashSet<IControllerDialog>();
		var entered = new HashSet<IControllerDialog>();
		for(int i=0; i<tracks.Length; i++) {
			var old = previous[i];
			if(old != null && !tracks.Any(track => track.target == old) && left.Add(old))
				old.Leave(tracks[i]);
		}
		for(int i=0; i<tracks.Length; i++) {
			var target = tracks[i].target;
			if(target != null && !previous.Contains(target) && entered.Add(target))
				target.Enter(tracks[i]);
		}
		
		for(int i=0; i<tracks.Length; i++) {
			var track = tracks[i];
			bool pressed = controllers[i].triggerPressed;
			if(pressed && !track.trigger_pressed && track.target != null) {
				track.holding = true;
				track.target.TriggerDown(track, cam);
			}
			else if(!pressed && track.holding) {
				track.holding = false;
				track.target.TriggerUp(track, cam);
			}
			track.trigger_pressed = pressed;
		}
		
		// Holding tracks first, so that a target hovered by several tracks gets the drag; each
		// target is hovered once a frame.
		var hovered = new HashSet<IControllerDialog>();
		foreach(int i in Enumerable.Range(0, tracks.Length).OrderBy(i => tracks[i].holding ? 0 : 1)) {
			var target = tracks[i].target;
			if(target != null && hovered.Add(target))
				target.Hover(tracks[i], controllers[i], cam);
		}
		
		foreach(var ctrl in controllers)
			LevelPlatform.HandleScroll(ctrl.touchpadPosition);
	}
	
	/// <summary>
	/// Disabled while a level zooms in: every target is left and every grab dropped.
	/// </summary>
	void OnDisable() {
		if(tracks == null) return;
		var left = new HashSet<IControllerDialog>();
		foreach(var track in tracks) {
			track.grab_position = null;
			if(track.target != null && left.Add(track.target))
				track.target.Leave(track);
		}
		tracks = null;
	}
}
}
