using System;
using System.Threading;


namespace SytaRio.Utilities {

/// <summary>
/// Runs StateProcessor repeatedly on a dedicated foreground thread. default(T) is used as "no
/// state", so T's default value must never be a real state.
/// </summary>
public abstract class StateMachine<T> : IDisposable {

  protected StateMachine() { }

  public void Run(T initialState) {
    Run(initialState, ThreadPriority.Normal);
  }


  /// <summary>
  /// Starts the worker thread running.
  /// </summary>
  /// <param name="initialState">Starting state of worker thread.</param>
  public void Run(T initialState, ThreadPriority priority) {
    // A second call only changes the priority; the initial state is ignored.
    if(workerThread != null) {
      workerThread.Priority = priority;
      return;
    }

    lastState = initialState;
    // lastState is set first because the State setter rejects a change while lastState is default.
    State     = initialState;

    workerThread = new Thread(WorkerThread);

    // Foreground thread: it keeps the process alive until Dispose aborts it.
    workerThread.IsBackground = false;
    workerThread.Priority     = priority;
    workerThread.Name         = "State Processor";
    workerThread.Start();
  }


  public delegate void          dStateTransitionCallback(
                                  object sender, 
                                  T newState);


  public event dStateTransitionCallback 
                              StateTransitionEvent = (a, b) => { };

  public delegate void           dStateTimeoutCallback(
                                  object sender, 
                                  T state);


  public event dStateTimeoutCallback 
                              StateTimeoutEvent = (a, b) => { };

  public delegate void                dSuspendedCallback(
                                        object sender, 
                                        T state);


  public event dSuspendedCallback 
                              SuspendEvent = (a, b) => { };


  public delegate void                   dDisposingCallback(
                                          T state);


  public event dDisposingCallback 
                              DisposingEvent = a => { };


  protected bool EnteringState {
    get {
      return enteringState;
    }
  }


  /// <summary>
  /// Accessor for State.
  /// </summary>
  public T State {
    get {
      return state;
    }
    
    set {
      lock (threadLock) {
        if (lastState.Equals(default(T))) {
          throw new Exception(ToString() + ":  Can't set " +
            "the State until the Run() method has been called.");
        }

        if (value.Equals(default(T))) {
          throw new Exception(ToString() + ":  Attempted " +
            "to set an invalid state.");
        }

        // Only queues the state; the worker switches to it on its next pass in ManageStates.
        nextState = value;
      }
    }
  }


  public T NextState {
    get {
      return nextState;
    }
  }


  public T LastState {
    get {
      return lastState;
    }
  }


  public T AbortState {
    get {
      return abortState;
    }

    set {
      lock (threadLock) {
        abortState = value;
      }
    }
  }


  /// <summary>
  /// Accessor for time-out in State.
  /// </summary>
  protected long Timeout {
    get {
      return stateTimeout / TimeSpan.TicksPerMillisecond;
    }
        
    set {
      lock (threadLock) {
        timedout = false;

        // Stored in ticks; a negative value disables the timeout. Setting it restarts the timer
        // and clears the expired flag.
        stateTimeout = value < 0 ? 0 : value * TimeSpan.TicksPerMillisecond;

        stateTimer = DateTime.Now.Ticks;                    
      }        
    }
  }


  public long TimeRemaining {
    get {
      if(stateTimeout <= 0 || timedout) { return 0; }

      return (stateTimer + stateTimeout - DateTime.Now.Ticks)
                      / TimeSpan.TicksPerMillisecond;
    }
  }


  /// <summary>
  /// Determines if timeout has expired.
  /// </summary>
  protected bool TimeoutExpired {
    get {
      return timedout;
    }
  }


  /// <summary>
  /// Accessor for service interval. If negative, caller is suspended.
  /// </summary>
  public int ServiceInterval {
    get {
      return serviceInterval;
    }
    
    set {
      lock (threadLock) {
        serviceInterval = value;

        // Wakes a waiting worker at once. Before the first pass nothing waits, so no signal is
        // left pending.
        if (serviceInterval >= 0 && !firstPass) {
          waitHandle.Set();
        }

        if (serviceInterval < 0) {
          waitHandle.Reset();
        }
      }
    }
  }


  /// <summary>
  /// True when thread is suspended.
  /// </summary>
  public bool IsSupended {
    get {
      return serviceInterval < 0;
    }
  }


  public bool IsRunning {
    get {
      return serviceInterval >= 0;
    }
  }


  /// <summary>
  /// Re-enter the current state.
  /// </summary>
  public void ReenterState() {
    lock (threadLock) {
      // Clearing state makes ManageStates see a change and enter nextState again, without raising
      // StateTransitionEvent.
      state = default(T);
    }
  }

  /// <summary>
  /// Return to the last state.
  /// </summary>
  public void ReturnToLastState() {
    lock (threadLock) {
      if ((!lastState.Equals(default(T))) && !lastState.Equals(state)) {
        nextState = lastState;
      }        
    }
  }


  public void Suspend(object sender) {
    if(sender == this) {
      suspendingSelf = true;
    }   

    ServiceInterval = -1;
  }

  public void Resume(int serviceInterval = 0) {
    if(IsSupended) {
      suspendingSelf = false;
      ServiceInterval = serviceInterval;
    }
  }


  /// <summary>
  /// Background worker thread performs state management in a timely fashion.
  /// </summary>
  void WorkerThread() {
    while (true) {
      // Check for suspension
      if (serviceInterval < 0) {
        if(suspendingSelf) {
          suspendingSelf = false;
          SuspendEvent(this, state);            
        }

        waitHandle.WaitOne();
      }
          
      // Abort step 1: switch to abortState once. Step 2: once the processor moves away from
      // abortState, suspend and signal Dispose.
      if(abortRequest == 1) {
        abortRequest = 2;
        nextState = abortState;
      }

      ManageStates();
      StateProcessor();

      if(abortRequest == 1) {
        serviceInterval = 0;
      }

      if(abortRequest == 2 && !nextState.Equals(abortState)) {
        serviceInterval = -1;
        threadAbortEvent.Set();
      }

      if(serviceInterval > 0) {
        // The AutoResetEvent lets a ServiceInterval change cut the sleep short. An interval of 0
        // loops without waiting.
        waitHandle.WaitOne(serviceInterval);
      }                
    }
  }



  protected abstract void StateProcessor();

  /// <summary>
  /// Manages entry into new states in a thread-safe manner.
  /// </summary>
  void ManageStates() {
    lock(threadLock) {
      enteringState = !state.Equals(nextState);

      if (enteringState) {
        // While state is default (the first entry, or after ReenterState) lastState keeps what
        // Run or the last change set.
        lastState = (!state.Equals(default(T))) ? state : lastState;

        if (!state.Equals(default(T)) || firstPass) {
          state = nextState;
          StateTransitionEvent(this, nextState);
        }
        else {
          state = nextState;
        }

        firstPass = false;

      }

      if (stateTimeout > 0) {
        if (!timedout) {
          DateTime now = DateTime.Now;

          if ((now.Ticks - stateTimer) >= stateTimeout) {
            timedout = true;

            // Raised once per timeout setting; the timedout flag stops repeats until Timeout is
            // set again.
            StateTimeoutEvent(this, 
              state.Equals(default(T)) ? nextState : state);
          }
        }
      }
    }
  }


  public void Dispose() {
    if(disposed == true) {
      return;
    }

    disposed = true;

    if(workerThread == null) {
      return;
    }

    // A graceful stop is tried only when an abort state is set; otherwise the thread is aborted
    // straight away.
    if (!abortState.Equals(default(T))) {
      // This thread is being disposed while it is still running. Abort the thread
      // by setting the next state to abortState.
      //
      //----------------------------------------------------
      // The abortState signals my background thread to shutdown at its earliest convenience,
      // So we wait for the worker thread to process this and then raise the signal, Abort()
      // brute force terminates the worker thread for certain, though we should not expect it
      // to misbehave when we wait for it raise the abort signal.

      SuspendEvent          = (a, b) => { };
      // Handlers are cleared so that subscribers being disposed are not called back during
      // shutdown.
      StateTransitionEvent  = (a, b) => { };
      StateTimeoutEvent     = (a, b) => { };

      lock (threadLock) {
        abortRequest = 1;
        DisposingEvent(State);
        DisposingEvent = a => { };
        Resume();
      }

      // Waits at most one second for the worker to finish the abort state before forcing the
      // abort.
      threadAbortEvent.WaitOne(1000);
    }

    workerThread.Abort();
    workerThread.Join();
    workerThread = null;
    waitHandle.Dispose();
    threadAbortEvent.Dispose();
  }


  bool            enteringState;
  readonly object threadLock          = new object();
  bool            firstPass           = true;
  T               state;
  T               lastState;
  T               abortState;
  long            stateTimeout;
  bool            timedout;
  int             serviceInterval;
  Thread          workerThread;
  T               nextState;
  long            stateTimer;
  bool            suspendingSelf;
  int             abortRequest;
  bool            disposed;

  readonly EventWaitHandle            waitHandle = new AutoResetEvent(false);
  readonly AutoResetEvent             threadAbortEvent = new AutoResetEvent(false);
}
}
