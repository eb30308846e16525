using System.Collections.Generic;
using System.Threading;

/// <summary>
/// A queue between two threads: one end enqueues, the other dequeues.
/// </summary>
public class TwoEndedQueue<T>{
  readonly Queue<T> items = new Queue<T>();

  public void Enqueue(T item){
    lock(items){
      items.Enqueue(item);
      Monitor.Pulse(items); // wake a BlockDequeue
    }
  }
  public bool TryDequeue(out T item){
    lock(items){
      if(items.Count > 0){
        item = items.Dequeue();
        return true;
      }
    }
    item = default(T);
    return false;
  }
  // Waits until there is an item.
  public T BlockDequeue(){
    lock(items){
      while(items.Count == 0) Monitor.Wait(items);
      return items.Dequeue();
    }
  }
}
