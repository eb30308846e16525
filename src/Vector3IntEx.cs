// Helpers for Vector3Int.
using System.Collections.Generic;
using UnityEngine;
public static class Vector3IntEx{
  // Dot product
  public static int Dot(Vector3Int a, Vector3Int b){
    return a.x*b.x + a.y*b.y + a.z*b.z;
  }
  // Inside the box from min to max, both included
  public static bool IsBetweenMinMax(this Vector3Int v, Vector3Int min, Vector3Int max){
    return v.x>=min.x && v.x<=max.x && v.y>=min.y && v.y<=max.y && v.z>=min.z && v.z<=max.z;
  }
  // Every position of the box from min to max, both included
  public static IEnumerable<Vector3Int> BetweenMinMax(Vector3Int min, Vector3Int max){
    for(int x=min.x; x<=max.x; x++)
      for(int y=min.y; y<=max.y; y++)
        for(int z=min.z; z<=max.z; z++)
          yield return new Vector3Int(x, y, z);
  }
}
