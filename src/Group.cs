/*
 * Holds a single movement direction, as a UnitVector3Int.
 */
using UnityEngine;

public class Group {
	public UnitVector3Int movement;
}
