using System;
using System.Threading;
using UnityEngine;

/// <summary>
/// Work done on background threads. A failure there is logged (so ScreenLog shows it) and ends
/// the work.
/// </summary>
public static class BkgndThread{
  public static Thread Start(Action work){
    var th = new Thread(()=>{
      try{
        work();
      }catch(Exception ex){
        Debug.LogException(ex);
      }
    });
    th.IsBackground = true; // never keeps the game from quitting
    th.Start();
    return th;
  }

  /// <summary>
  /// Computes one value in the background; TryGetAnswer gives it once it is done (never if the
  /// computation failed).
  /// </summary>
  public class Compute<T>{
    T answer;
    volatile bool done;

    public Compute(Func<T> compute){
      BkgndThread.Start(()=>{
        answer = compute();
        done = true;
      });
    }
    public bool TryGetAnswer(out T result){
      if(done){
        result = answer;
        return true;
      }
      result = default(T);
      return false;
    }
  }
}
