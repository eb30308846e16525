/*
 * Plain data holder for integer model bounds and the lists of input and output products.
 */
using UnityEngine;

public class FixedGeometrySettings {

	public Vector3Int model_bounds_min;
	public Vector3Int model_bounds_max;
	/// <summary>
	/// Both lists start as empty arrays, so they are not null until reassigned.
	/// </summary>
	public Input[] inputs = System.Array.Empty<Input>();
	public Output[] outputs = System.Array.Empty<Output>();

	public struct Input {
		public ProductBlock[] input_product;
		public long step;
		public long denominator;
	}

	public struct Output {
		public ProductBlock[] output_product;
		public int output_index;
	}
}
