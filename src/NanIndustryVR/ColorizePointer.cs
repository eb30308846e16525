using System.Collections.Generic;
using UnityEngine;

namespace NanIndustryVR
{
	/// <summary>
	/// Kept on a toolbox entry once it has been greyed out: remembers the renderers' own materials
	/// so they can be put back when the entry is the selected one again.
	/// </summary>
	public class ColorizePointer : MonoBehaviour
	{
		Renderer[] renderers;
		Material[][] original_materials;
		bool grayed_out;

		/// <summary>
		/// Grey copies are shared between every entry that uses the same source material.
		/// </summary>
		static Dictionary<Material, Material> gray_cache = new Dictionary<Material, Material>();

		public static void SetGrayedOutMaterials(GameObject gobj, bool grayed_out)
		{
			var colorize = gobj.GetComponent<ColorizePointer>();
			if (colorize == null)
			{
				// An entry that was never greyed out still has its own materials.
				if (!grayed_out)
					return;
				colorize = gobj.AddComponent<ColorizePointer>();
			}
			colorize.SetGrayedOut(grayed_out);
		}

		void SetGrayedOut(bool grayed)
		{
			if (renderers == null)
			{
				renderers = GetComponentsInChildren<Renderer>(true);
				original_materials = new Material[renderers.Length][];
				for (int i = 0; i < renderers.Length; i++)
					original_materials[i] = renderers[i].sharedMaterials;
			}
			if (grayed == grayed_out)
				return;
			grayed_out = grayed;

			for (int i = 0; i < renderers.Length; i++)
			{
				if (renderers[i] == null)
					continue;
				var mats = (Material[])original_materials[i].Clone();
				if (grayed)
					for (int j = 0; j < mats.Length; j++)
						mats[j] = GetGrayVersion(mats[j]);
				renderers[i].sharedMaterials = mats;
			}
		}

		static Material GetGrayVersion(Material mat)
		{
			if (mat == null)
				return null;
			Material result;
			if (!gray_cache.TryGetValue(mat, out result))
			{
				// The colour's luminance without its hue, halved so the selected entry stands out.
				var c = mat.color;
				float l = (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) * 0.5f;
				result = new Material(mat);
				result.name = mat.name + " (grayed out)";
				result.color = new Color(l, l, l, c.a);
				gray_cache.Add(mat, result);
			}
			return result;
		}
	}
}
