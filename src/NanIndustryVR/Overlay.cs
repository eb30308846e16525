/*
 * A placed overlay that remembers the prefab it came from, so OverlayList can decide whether to
 * reuse it. It also sets its local pose.
 */
using UnityEngine;

namespace NanIndustryVR
{
	public class Overlay : MonoBehaviour
	{
		internal Overlay overlay_prefab;

		internal void InitResources()
		{
			// Shrinks to 95% and stops every child renderer from receiving shadows.
			transform.localScale = Vector3.one * 0.95f;
			foreach (var render in GetComponentsInChildren<Renderer>())
			{
				render.receiveShadows = false;
			}
		}

		public void SetPosition(Vector3 position, Quaternion rotation)
		{
			var transform = this.transform;
			transform.localPosition = position;
			transform.localRotation = rotation;
		}

		public void SetPositionScale(Vector3 position, Quaternion rotation, Vector3 scale)
		{
			var transform = this.transform;
			transform.localPosition = position;
			transform.localRotation = rotation;
			transform.localScale = scale;
		}
	}
}
