/*
 * Snaps a continuous pose to an integer grid cell and a RotationInt. Hysteresis keeps the result
 * from flickering near boundaries, and the position can optionally be biased toward another active
 * detector's cell.
 */
using UnityEngine;

namespace NanIndustryVR
{
	public class PositionDetector
	{
		public bool Active { get; private set; }
		public Vector3Int Position { get; set; }
		public RotationInt Rotation { get; set; }

		public void Reset()
		{
			Active = false;
		}

		public void UpdatePosition(Vector3 pos, Quaternion rot, PositionDetector reduce_towards = null)
		{
			if (reduce_towards != null && reduce_towards.Active)
			{
				/* pull the position slightly towards the other detector */
				var towards = reduce_towards.Position;
				if (pos.x < towards.x)
					pos.x += 0.15f;
				else
					pos.x -= 0.15f;
				if (pos.y < towards.y)
					pos.y += 0.15f;
				else
					pos.y -= 0.15f;
				if (pos.z < towards.z)
					pos.z += 0.15f;
				else
					pos.z -= 0.15f;
			}

			var new_position = Vector3Int.RoundToInt(pos);
			var new_rotation = RotationInt.RoundToInt(rot);

			if (Active)
			{
				/* hysteresis: stick to the current values unless we moved far enough */
				Vector3 delta = pos - (Vector3)Position;
				// Keeps the old cell until the raw position is 0.6 or more from its center on some
				// axis. From cell x = 2, x must leave (1.4, 2.6), whereas plain rounding would
				// switch at 2.5.
				if (Mathf.Abs(delta.x) < 0.6f && Mathf.Abs(delta.y) < 0.6f && Mathf.Abs(delta.z) < 0.6f)
					new_position = Position;
				// The absolute dot product treats q and -q as the same rotation.
				if (Mathf.Abs(Quaternion.Dot(rot, (Quaternion)Rotation)) > 0.9f)
					new_rotation = Rotation;
			}

			Active = true;
			Position = new_position;
			Rotation = new_rotation;
		}
	}
}
