using UnityEngine;

// This is a platform block
// It stays where it is built, and holds fast every block attached to it
public class PlatformBlock : Block {
	public const int TAG = 0;
	internal override int Tag { get { return TAG; } }

	internal override BaseBlock Dup1() {
		return new PlatformBlock();
	}

	internal override bool IsAlwaysFixed {
		get {
			return true;
		}
	}
}
