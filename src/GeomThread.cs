using System.Threading;

/// <summary>
/// A background thread for computing multiple geometries.
/// </summary>
public class GeomThread{
  const int COMPUTE_AHEAD = 15; // how far ahead to compute geometries
  Thread th;

  // A queue of background-computed geometries
  TwoEndedQueue<Geometry> outbounds = new TwoEndedQueue<Geometry>();
  // A queue of commands from the main thread
  TwoEndedQueue<bool> inbounds = new TwoEndedQueue<bool>(); // true or false = continue or stop


  /// <summary>
  /// Start a new background geometry computing thread.
  /// </summary>
  /// <param name="initial_geometry"></param>
  public GeomThread(Geometry initial_geometry){
    th = BkgndThread.Start(()=> Th_ComputeGeometry(initial_geometry));
  }
  public bool TryGetNextGeometry(out Geometry geom){
    bool success = outbounds.TryDequeue(out geom);
    if(success){
      // Each taken step lets the worker compute one more.
      inbounds.Enqueue(true); // back to a full quota of geometries to compute ahead
      return true;
    }else{
      return false;
    }
  }
  public void Stop(){
    // Tell the bkgnd thread to stop doing stuff.
    inbounds.Enqueue(false);
  }

  // ## BACKGROUND THREAD STUFF ## //
  void Th_ComputeGeometry(Geometry geom){
    // Quota of steps that may still be computed before the main thread takes one; starts at 15
    // ready ahead.
    int ngc = COMPUTE_AHEAD;
    int count = 0;
    // The worker also ends once a step comes back invalid.
    while(!geom.is_invalid){ // compute infinite series of geometries
      // With no quota left, wait for the main thread: true grants one more step, false ends the
      // thread.
      if(ngc==0){
        bool keep_running = inbounds.BlockDequeue();
        if(!keep_running){ return; }
        ngc++; // add 1 to our quota
      }
      // handle signals from main thread
      bool continue_running = true;
      // Drain pending signals without blocking so a stop is seen before the next step is computed.
      while(inbounds.TryDequeue(out continue_running)){
        if(!continue_running) return;
        ngc++;
      }

      ngc--;
      geom = Geometry.ComputeNextStep(geom);
      outbounds.Enqueue(geom);
      count++;
    }
  }
}
