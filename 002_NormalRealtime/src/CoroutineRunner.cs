using System.Collections.Generic;
using UnityEngine;
using System;

namespace Normal.Realtime
{
	/// <summary>
	/// Runs coroutines while the CoroutineRunner is alive. All running coroutines are stopped when the
	/// CoroutineRunner is destroyed.
	/// </summary>
	public class CoroutineRunner : MonoBehaviour
	{
		/// <summary>
		/// Runs a coroutine on the CoroutineRunner.
		/// </summary>
		/// <param name="coroutineContext">The coroutine context with a bound coroutine.</param>
		public CoroutineContext RunCoroutine(CoroutineContext coroutineContext)
		{
			// A null context or one not in the Bound state is logged and ignored, so callers get
			// null rather than an exception.
			if (coroutineContext == null)
			{
				Debug.LogError("CoroutineRunner: RunCoroutine called with nill coroutine context. Ignoring.");
				return null;
			}

			// Completed and Cancelled contexts never return to Bound, so a context runs at most
			// once.
			if (coroutineContext.state != CoroutineContext.State.Bound)
			{
				Debug.LogError("CoroutineRunner: RunCoroutine called with coroutine that is not bound to a coroutine or has already run (" + coroutineContext.state + "). Ignoring.");
				return null;
			}

			try
			{
				// Tracked only after a successful start, and only while still running: a body that
				// completes before its first yield has already left. If starting throws, the context
				// never enters the set and OnDestroy will not touch it.
				coroutineContext._StartWithCoroutineRunner(this);
				if (coroutineContext.state == CoroutineContext.State.Running) _activeCoroutines.Add(coroutineContext);
				return coroutineContext;
			}
			catch (Exception e)
			{
				Debug.LogError("CoroutineRunner: Failed to start coroutine.");
				Debug.LogException(e);
			}

			return null;
		}

		/// <summary>
		/// Called by a coroutine context when it's completed.
		/// </summary>
		private void CoroutineCompletedOrCancelled(CoroutineContext coroutineContext)
		{
			_activeCoroutines.Remove(coroutineContext);
		}

		/// <summary>
		/// Unity calls this when the runner is destroyed. It cancels every tracked context and runs
		/// its cleanup action.
		/// </summary>
		private void OnDestroy()
		{
			// _OnDestroy never calls back into CoroutineCompletedOrCancelled, so the set is not
			// changed while it is being iterated.
			foreach (var coroutineContext in _activeCoroutines)
			{
				coroutineContext._OnDestroy();
			}

			_activeCoroutines.Clear();
		}

		/// <summary>
		/// Set of running coroutines.
		/// </summary>
		private HashSet<CoroutineContext> _activeCoroutines = new HashSet<CoroutineContext>();

		/// <summary>
		/// Wraps a coroutine, including its lifetime.
		/// </summary>
		public class CoroutineContext
		{
			public enum State
			{
				Created,
				Bound,
				Running,
				Completed,
				Cancelled,
			}

			/// <summary>
			/// The state of the coroutine context.
			/// </summary>
			public State state { get { return _state; } }

			/// <summary>
			/// Cleanup action to perform when coroutine is completed and cancelled.
			/// </summary>
			public Action cleanupAction { private get; set; }

			/// <summary>
			/// Creates a coroutine context with no bound coroutine. A coroutine will need to be set by calling
			/// Bind() before it is run.
			/// </summary>
			public CoroutineContext()
			{
				_state = State.Created;
			}

			/// <summary>
			/// Binds a coroutine to the context. The context must not have a bound coroutine already.
			/// </summary>
			/// <param name="coroutineEnumerator">The IEnumerator to run as a coroutine.</param>
			public void Bind(System.Collections.IEnumerator coroutineEnumerator)
			{
				// Only a Created context can be bound, so a context is never re-bound.
				if (_state != State.Created)
				{
					Debug.LogError("CoroutineContext.Bind() called on context that already has a bound coroutine. Ignoring.");
					return;
				}

				_coroutineEnumerator = coroutineEnumerator;
				_state = State.Bound;
			}

			/// <summary>
			/// Marks the coroutine as completed. This should ONLY be called from within the
			/// coroutine.
			/// </summary>
			public void CompleteAndCleanUp()
			{
				if (_state != State.Running)
				{
					Debug.LogError("CoroutineContext: Attempting to mark a coroutine as completed that's not running. Ignoring.");
					return;
				}

				if (cleanupAction != null)
				{
					cleanupAction();
				}

				// The state is set before the runner is notified, so the context is no longer
				// Running once it leaves the set.
				_state = State.Completed;
				_coroutineRunner.CoroutineCompletedOrCancelled(this);
			}

			/// <summary>
			/// Stops a coroutine and leaves it in a cancelled state.
			/// </summary>
			public void CancelAndCleanUp()
			{
				if (_state != State.Running)
				{
					Debug.LogError("CoroutineContext: Attempting to cancel a coroutine that's not running. Ignoring.");
					return;
				}

				_Cancel();
				_coroutineRunner.CoroutineCompletedOrCancelled(this);
			}

			/// <summary>
			/// Does nothing unless Running. This lets OnDestroy call it on every tracked context.
			/// It does not remove the context from the runner; callers do that.
			/// </summary>
			private void _Cancel()
			{
				if (_state != State.Running)
				{
					return;
				}

				if (_coroutine != null)
				{
					// The Unity coroutine is stopped before cleanup, so the enumerator is not
					// advanced after cleanup has run.
					_coroutineRunner.StopCoroutine(_coroutine);
				}

				if (cleanupAction != null)
				{
					cleanupAction();
				}

				_state = State.Cancelled;
			}

			/// <summary>
			/// Throws instead of logging so that RunCoroutine's catch keeps the context out of the
			/// active set.
			/// </summary>
			public void _StartWithCoroutineRunner(CoroutineRunner coroutineRunner)
			{
				if (_state != State.Bound)
				{
					throw new ApplicationException("Attempting to start coroutine that's not in a bound state. this is a bug!");
				}

				_coroutineRunner = coroutineRunner;

				// The state becomes Running before StartCoroutine, because Unity runs the
				// enumerator up to its first yield inside that call.
				_state = State.Running;
				_coroutine = _coroutineRunner.StartCoroutine(_coroutineEnumerator);

				// A body that cancelled itself before its first yield had no Coroutine to stop yet.
				if (_state == State.Cancelled) _coroutineRunner.StopCoroutine(_coroutine);
			}

			public void _OnDestroy()
			{
				_Cancel();
			}

			/// <summary>
			/// State of the coroutine context.
			/// </summary>
			private State _state;

			/// <summary>
			/// The IEnumerator to be run.
			/// </summary>
			private System.Collections.IEnumerator _coroutineEnumerator;

			/// <summary>
			/// Unity coroutine.
			/// </summary>
			private Coroutine _coroutine;

			/// <summary>
			/// The coroutine runner the IEnumerator is being run on.
			/// </summary>
			private CoroutineRunner _coroutineRunner;
		}
	}
}
