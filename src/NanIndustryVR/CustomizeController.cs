using UnityEngine;
using BaroqueUI;

namespace NanIndustryVR
{
	/// <summary>
	/// Given to each controller by SceneLoader: its touchpad shows what pressing it does now, as
	/// ToolBase.IsCurrentlyTracking tells.
	/// </summary>
	public class CustomizeController : MonoBehaviour
	{
		/// <summary>
		/// Plain: nothing special; MenuIcon: opens the tool menu; Cancel: stops the tool in use. The
		/// others are the icons of the run speeds, set by CmdSpeed.
		/// </summary>
		public enum ETouchpadHighlight
		{
			Plain, MenuIcon, Cancel,
			Rewind, Pause, Play, Fast, Faster, Stop,
		}

		/// <summary>
		/// One icon per ETouchpadHighlight value, in the order of the enum; only the current one is
		/// active.
		/// </summary>
		public GameObject[] touchpadIcons;

		internal Controller controller;
		ETouchpadHighlight? shown;

		void Update()
		{
			if (controller != null)
				ShowHighlight(ToolBase.IsCurrentlyTracking(controller));
		}

		public void ShowHighlight(ETouchpadHighlight highlight)
		{
			if (shown == highlight)
				return;
			shown = highlight;
			for (int i = 0; i < touchpadIcons.Length; i++)
				touchpadIcons[i].SetActive(i == (int)highlight);
		}
	}
}
