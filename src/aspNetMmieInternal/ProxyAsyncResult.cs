using System;
using System.Threading;

namespace aspNetMmieInternal
{
	/// <summary>
	/// IAsyncResult returned to callers of a proxied BeginConnect; it stays incomplete until the
	/// whole SOCKS handshake ends.
	/// </summary>
	[Serializable]
	internal class ProxyAsyncResult : IAsyncResult
	{
		private object asyncState;
		private ManualResetEvent waitHandle;
		internal bool completed = true;

		public bool IsCompleted
		{
			get { return completed; }
		}

		public bool CompletedSynchronously
		{
			get { return false; }
		}

		public object AsyncState
		{
			get { return asyncState; }
		}

		public WaitHandle AsyncWaitHandle
		{
			get
			{
				// Locked with Complete: the handle either exists when Complete runs and is set
				// there, or is created after it, already signalled.
				lock (this)
				{
					if (waitHandle == null)
					{
						// Created lazily in the current state, so a handle requested after
						// completion is already signalled.
						waitHandle = new ManualResetEvent(completed);
					}
					return waitHandle;
				}
			}
		}

		internal void Start(object state)
		{
			asyncState = state;
			completed = false;
			if (waitHandle != null)
			{
				waitHandle.Reset();
			}
		}

		internal void Complete()
		{
			lock (this)
			{
				completed = true;
				if (waitHandle != null)
				{
					waitHandle.Set();
				}
			}
		}
	}
}
