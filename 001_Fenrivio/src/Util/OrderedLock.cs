using System;
using System.Threading;

namespace Fenrivio.Util
{
	/// <summary>
	/// Provides mutual exclusion with ordering such that critical sections
	/// are entered in the order of requests, potentially blocking threads while
	/// waiting to enter their Critical Sections.
	/// </summary>
	public class OrderedLock
	{
		/// <summary>
		/// Blocks until this <see cref="Thread"/> is eligible to execute a
		/// Critical Section of code.
		/// </summary>
		/// <remarks>
		/// Like a mutex, this method will only unblock execution for one thread at a time,
		/// however it throttles the requests as a queue, such that each thread waits it's
		/// turn.  Calling this method from multiple threads will cause each thread to
		/// block while waiting for the lock.
		/// <para></para>Once able to enter its Critical Section, the current thread must
		/// release the lock by calling <see cref="OrderedLock.Exit()"/>.
		/// </remarks>
		public void Enter () {
			// Each caller gets a fresh signal, which the next caller in line will wait on.
			Signal signal = new Signal ();
			Signal prevSignal = null;
			// Swapping the tail under the lock makes each caller wait only on its immediate
			// predecessor, which creates the arrival order.
			lock (locker) {
				if (nextSignal != null) {
					prevSignal = nextSignal;
				}
				nextSignal = signal;
			}
			try {
				// The first caller has no predecessor and enters at once. A predecessor that has
				// already exited is skipped.
				if (prevSignal != null && !prevSignal.IsSet) {
					lock (prevSignal) {
						// The loop guards against waking without the flag being set, and rechecks
						// the flag under the signal's monitor.
						while (!prevSignal.IsSet) {
							Monitor.Wait (prevSignal);
						}
					}
				}
			} finally {
				// The signal is recorded per thread, so Exit must be called on the same thread
				// that called Enter.
				currentSignal.Value = signal;
			}
		}
		
		/// <summary>
		/// Releases the ordered lock.
		/// </summary>
		/// <remarks>
		/// This method must be called to allow other threads to enter their Critical
		/// Section of code.
		/// <para></para>The use of try/finally is encouraged to guarantee that this
		/// method is properly called.
		/// </remarks>
		public void Exit () {
			// A thread that never entered has no signal, and Exit simply returns.
			Signal signal = currentSignal.Value;
			if (signal == null) {
				return;
			}
			lock (signal) {
				// Setting the flag and pulsing under the monitor means a waiter either sees the
				// flag or receives the pulse.
				signal.IsSet = true;
				Monitor.Pulse (signal);
			}
		}

		class Signal
		{
			public bool IsSet;
		}
		object locker = new object ();
		Signal nextSignal;
		/// <summary>
		/// Per-thread storage of this lock lets Exit find the signal of the current holder without
		/// passing it back.
		/// </summary>
		ThreadLocal<Signal> currentSignal = new ThreadLocal<Signal> ();
	}
}
