/// <summary>
/// Conveyor with its own tag that always reports being fixed, keeping the conveyor's attachment
/// rule.
/// </summary>
public class InputConveyorBlock : ConveyorBlock {
	public const int TAG = 10;
	internal override int Tag { get { return TAG; } }

	internal override BaseBlock Dup1() {
		return new InputConveyorBlock();
	}

	internal override bool IsAlwaysFixed {
		get {
			return true;
		}
	}
}
