/*
 * Backs a toolbox entry. It forwards execute and hover to IExecuteCmd and IHoverCmd components on
 * the same GameObject, and it shows or hides its own GameObject from IOptionalTool. It grays out
 * top-level tools that are not selected and lazily builds a transparent copy of its tool prefab.
 * OverlayList reuses Overlay instances across passes: call Start, then NextOverlay once per
 * overlay, then Done, which destroys the ones not requested in that pass.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NanIndustryVR
{
	public class GrayTool : MonoBehaviour
	{
		public Overlay toolPrefab;
		public string toolName;
		public Color textHintColor;
		public float tweakVerticalPosition;
		public bool toolNameAlternatePosition;
		public bool isCommand;
		public bool initiallySelected;
		public string soundName;

		public Vector3 tool_xyz { get; set; }
		public Vector3 original_xyz { get; set; }
		public float original_size { get; set; }


		/*********** Commands ***********/

		public bool HasCommand()
		{
			return isCommand;
		}

		public void ExecuteCmd(BaroqueUI.Controller ctrl)
		{
			// Requires an IExecuteCmd component on this GameObject.
			GetComponent<IExecuteCmd>().Execute(ctrl);
		}

		public void HoverCmd(BaroqueUI.Controller ctrl)
		{
			var icmd = GetComponent<IHoverCmd>();
			if (icmd != null)
				icmd.Hover(ctrl);
		}


		/*********** Optional tools ***********/

		public bool ShowTool()
		{
			var ioptional_tool = GetComponent<IOptionalTool>();
			// Without an IOptionalTool component the tool is always shown.
			return ioptional_tool == null || ioptional_tool.ShowTool();
		}

		public bool ToolDisabled()
		{
			var itool_disabled = GetComponent<IToolDisabled>();
			return itool_disabled != null && itool_disabled.ToolDisabled();
		}

		public void ToolBoxActivate()
		{
			if (ShowTool())
			{
				gameObject.SetActive(true);
				// Hover state is reset each time the toolbox shows this tool.
				var ihover = GetComponent<IHoverCmd>();
				if (ihover != null)
					ihover.HoverReset();
			}
			else
			{
				gameObject.SetActive(false);
			}
		}

		public void ToolBoxDeactivate()
		{
			gameObject.SetActive(false);
		}

		public bool ToolBoxIsActive()
		{
			return gameObject.activeSelf;
		}


		/*********** Top level tools ***********/

		public void EnsureSelected()
		{
			// Only tools that have a tool prefab are hidden here.
			if (toolPrefab != null)
				gameObject.SetActive(false);
		}

		public static void UpdateMaterialColorOnTopLevelTools(GrayTool[] all_tools, GrayTool selected)
  {
			foreach (var tg in all_tools)
				if (tg.toolPrefab == null)
					tg.UpdateMaterialColor(tg == selected);
  }

  void UpdateMaterialColor(bool selected)
		{
			ColorizePointer.SetGrayedOutMaterials(gameObject, !selected);
		}


		/*********** Other ***********/

		Overlay tool_prefab_fade;
		public Overlay GetToolPrefabFade()
		{
			if (tool_prefab_fade == null)
			{
				var prefab_parent = SceneLoader.game_prefabs;

				// Built once and cached, then destroyed in OnDestroy; each renderer's shared
				// materials are swapped for their transparent versions.
				tool_prefab_fade = Instantiate(toolPrefab, prefab_parent.GetPrefabParent());
				foreach (var render in tool_prefab_fade.GetComponentsInChildren<MeshRenderer>())
				{
					var mats = render.sharedMaterials;
					for (int i = 0; i < mats.Length; i++)
						mats[i] = prefab_parent.GetTransparentVersion(mats[i], false);
					render.sharedMaterials = mats;
				}
			}
			return tool_prefab_fade;
		}

		void OnDestroy()
		{
			if (tool_prefab_fade != null)
				Destroy(tool_prefab_fade.gameObject);
		}
	}


	/*********** One-off lists of overlays ***********/

	public class OverlayList
	{
		Transform parent;
 List<Overlay> list;

    void Initialize()
		{
			// The parent is created lazily under the world with an identity local transform, so
			// overlays' local poses are relative to the world object. After Destroy, Unity's null
			// check lets the next Start rebuild both the parent and the list.
			if (!parent)
			{
				var world = SceneLoader.world;
				parent = new GameObject("overlay list").transform;
				parent.SetParent(world.transform);
				parent.localPosition = Vector3.zero;
				parent.localRotation = Quaternion.identity;
				parent.localScale = Vector3.one;
				list = new List<Overlay>();
			}
		}

		public void Destroy()
		{
			if (parent) GameObject.DestroyImmediate(parent.gameObject);
		}


		/// <summary>
		/// -1 outside a pass; otherwise the index of the next overlay to hand out.
		/// </summary>
		int current = -1;

		public void Start()
		{
			Initialize(); current = 0;
		}
  public void Done()
		{
			if (current < list.Count)
			{
				// Trims overlays left over from a longer earlier pass. For example, with 5 cached
				// and 3 requested, indices 3 and 4 are destroyed.
				for (int i = current; i < list.Count; i++)
					GameObject.DestroyImmediate(list[i].gameObject);
				list.RemoveRange(current, list.Count - current);
			}
			current = -1;
		}

		/// <summary>
		/// Must be called between Start and Done. The cached overlay at the current slot is reused
		/// if it came from the same prefab; otherwise a new one is instantiated, tagged with its
		/// prefab and initialized.
		/// </summary>
		public Overlay NextOverlay(Overlay prefab)
		{
			Overlay result;
			int c = current;
			if (c == list.Count)
			{
				result = GameObject.Instantiate(prefab, parent);
				result.overlay_prefab = prefab;
				result.InitResources();
				list.Add(result);
			}
			else
			{
				result = list[c];
				if (result.overlay_prefab != prefab)
				{
					GameObject.DestroyImmediate(result.gameObject);

					result = GameObject.Instantiate(prefab, parent);
					result.overlay_prefab = prefab;
					result.InitResources();
					list[c] = result;
				}
			}
			current = c + 1;
			return result;
		}
	}
}
