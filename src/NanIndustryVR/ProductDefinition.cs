/*
 * Pairs a prefab with a 64-bit mask of rejected rotations: a set bit (63 - n) rejects rotation
 * byte n. The two-rotation overload tests the relative rotation Inverse(actual) * target.
 */
using UnityEngine;

namespace NanIndustryVR {
[CreateAssetMenu(fileName = "Product.asset", menuName = "NanIndustryVR/ProductDefinition", order = 999)]
public class ProductDefinition : ScriptableObject {
    public Transform prefab;
    public ulong rotationMask;

    public bool RotationIsAcceptable(RotationInt rotation) {
        int num = rotation.ToByte();
        return (((ulong)rotationMask >> (63 - num)) & 1UL) == 0UL;
    }

    public bool RotationIsAcceptable(RotationInt actual_rotation, RotationInt target_rotation) {
        return RotationIsAcceptable(RotationInt.Inverse(actual_rotation) * target_rotation);
    }
}

}
