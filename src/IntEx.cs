// Extension methods for ints.
using UnityEngine;
public static class IntEx{
  // Absolute value
  public static int AbsoluteValue(this int i){
    if(i<0) return -i;
    return i;
  }
  // Sign
  public static int Sign(this int i){
    // Returns only 1, -1 or 0.
    if(i>0) return 1;
    if(i<0) return -1;
    return 0;
  }
}
