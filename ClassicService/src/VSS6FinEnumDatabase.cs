/*
 * Wraps a SourceSafe database so that items come back as VSS6FinEnumItem objects. It also runs a
 * background thread that finishes enumerators registered under item paths. RegEnumerator stores
 * each enumerator under its upper-cased path. CleanupAfterProcessingMessage queues every stored
 * path, and the thread then calls MoveNext on each enumerator until it ends, and drops it. The
 * queue and the table are shared under their own locks, with a separate object used only to wake
 * the thread.
 */
using System;
using System.Collections;

namespace ClassicService
{	
	public class VSS6FinEnumDatabase : VSS6Database
	{
		/// <summary>
		/// Started by the constructor, so the worker runs for the whole life of the database.
		/// </summary>
		VSS6FinEnumThread _thr;

		public VSS6FinEnumDatabase() : base()
		{
			_thr = new VSS6FinEnumThread();
			_thr.StartThread();
		}

		public override IVSStoSOSItem GetVSSItem(string Spec, bool Deleted) { 
			VSS6FinEnumItem item = null;

			if (!_bDisposed)
			{
				SourceSafe6TypeLib.IVSSItem ssItem = null;
				try
				{
					// Any exception from the lookup or the wrapping leaves item null, so a failure
					// and a missing item look the same to callers.
					ssItem = _db.get_VSSItem(Spec, Deleted);
					if (null != ssItem)
					{
						item = new VSS6FinEnumItem(ssItem);
					}
				}
				catch(System.Exception ex)
				{
					if(null != ssItem)
					{
						Client.FinalReleaseComObject(ssItem);
					}
					SOSLogger.ErrorFormat("Encountered a VSS Exception on VSSDatabase::get_VSSItem().  {0}", ex.Message);
				}
			}
			return item;
		}

		public override IVSStoSOSItem GetCurrentVSSItem(string Spec)
		{
			return GetVSSItem(Spec, false);
		}

		public override void CleanupAfterProcessingMessage()
		{
			if(!_bDisposed)
			{
				_thr.AddAllRegPathsForEnumeratorCompletion();
			}
		}

		public override void Close()
		{
			_thr.StopThread();
			// Polls in 10 ms steps until the worker's state is no longer Running, and only then
			// closes the base database.
			while(_thr.MyThreadState == System.Threading.ThreadState.Running)
			{
				System.Threading.Thread.Sleep(10);
			}
			base.Close ();
		}

		public void RegEnumerator(string strItemPath, IEnumerator enumVar)
		{
			// The worker's result is not passed on. It is false for an empty path or a path still
			// busy after the wait.
			_thr.RegEnumerator(strItemPath, enumVar);
		}

		protected override void Dispose(bool bDisposing)
		{
			if(!_bDisposed)
			{
				// The worker stops here too when the database is disposed without Close.
				_thr.StopThread();
				base.Dispose(bDisposing);
				// Set after the base dispose, so a second call does nothing.
				_bDisposed = true;
			}
		}

		private class VSS6FinEnumThread 
		{
			System.Threading.Thread _mainThr;
			bool _bQuit = false;
			/// <summary>
			/// Maps each upper-cased path to its pending enumerator. A path found here counts as
			/// locked.
			/// </summary>
			System.Collections.Specialized.HybridDictionary _hdEnumerators;
			System.Collections.Queue _q;
			/// <summary>
			/// Used only for Wait and Pulse between callers and ThreadProc.
			/// </summary>
			object _objDoWork = new object();

			private bool CanItemPathBeLocked(string strNormalizedItemPath)
			{
				bool bIsAlreadyLocked = false;

				lock(_hdEnumerators.SyncRoot)
				{
					bIsAlreadyLocked = _hdEnumerators.Contains(strNormalizedItemPath);
				}
				if(bIsAlreadyLocked)
				{
					DateTime dtStart = DateTime.Now;
					while(bIsAlreadyLocked)
					{
						System.Threading.Thread.Sleep(10);
						lock(_hdEnumerators.SyncRoot)
						{
							bIsAlreadyLocked= _hdEnumerators.Contains(strNormalizedItemPath);
						}
						TimeSpan span = DateTime.Now - dtStart;
						// Minutes reaches 2 at 120 seconds, so a path still held after about two
						// minutes makes this return false.
						if(!(bIsAlreadyLocked && span.Minutes < 2))
						{
							break;
						}
					}
				}
				return !bIsAlreadyLocked;
			}

			public bool RegEnumerator(string strItemPath, IEnumerator enumVar)
			{
				bool bRet = false;
				if(null != strItemPath && 0 < strItemPath.Length)
				{
					// The table uses the default case-sensitive comparison, so upper-casing lets
					// differently cased paths meet.
					string strNormalizedItemPath = strItemPath.ToUpper();
					if(CanItemPathBeLocked(strNormalizedItemPath))
					{
						lock(_hdEnumerators.SyncRoot)
						{
							_hdEnumerators.Add(strNormalizedItemPath, enumVar);
						}
						bRet = true;
					}
				}
				return bRet;
			}

			public void AddItemPathForEnumeratorCompletion(string strItemPath)
			{
				if(null != strItemPath && 0 < strItemPath.Length)
				{
					lock(_q.SyncRoot)
					{
						_q.Enqueue(strItemPath.ToUpper());
					}
					lock (_objDoWork)
					{
						System.Threading.Monitor.Pulse(_objDoWork);
					}
				}
			}

			public void AddAllRegPathsForEnumeratorCompletion()
			{
				// The queue's lock is taken before the enumerators' one, in the order ThreadProc
				// takes them, so the two threads cannot wait on each other.
				lock(_q.SyncRoot)
				lock(_hdEnumerators.SyncRoot)
				{
					foreach (string key in _hdEnumerators.Keys)
					{
						AddItemPathForEnumeratorCompletion(key);
					}
				}
			}

			private void ThreadProc()
			{
				try
				{
					uint count = 0;
					while (!_bQuit)
					{
						lock(_objDoWork)
						{					
							// Sleeps until a path is queued or StopThread pulses; a path queued
							// while the last one was drained is taken without waiting.
							if (!_bQuit && _q.Count == 0) System.Threading.Monitor.Wait(_objDoWork);
						}

						lock(_q.SyncRoot)
						{
							while (!_bQuit && _q.Count > 0)
							{
								string itemPath = null;
								try
								{
									itemPath = (string)_q.Dequeue();
									System.Collections.IEnumerator enumVar = null;
									lock(_hdEnumerators.SyncRoot)
									{
										// The indexer gives null for a path no longer in the
										// table, so a path queued twice is skipped the second
										// time.
										enumVar = (System.Collections.IEnumerator)_hdEnumerators[itemPath];
										if (null != enumVar)
										{
											count = 0;
											// The table lock is held for the whole run, so
											// registrations and lock checks wait until the
											// enumerator ends.
											while (!_bQuit)
											{
												if (!enumVar.MoveNext())
												{
													break;
												}
												++count;
												if(_bQuit)
												{
													break;
												}
											}
											// This frees the path for any RegEnumerator waiting in
											// CanItemPathBeLocked.
											_hdEnumerators.Remove(itemPath);
										}
									}
								}
								catch(Exception ex)
								{
									// An enumerator that fails is dropped as a drained one is, so
									// the path is freed all the same.
									SOSLogger.ErrorFormat("Error completing the enumerator of {0}: {1}", itemPath, ex.Message);
									lock(_hdEnumerators.SyncRoot)
									{
										if (null != itemPath) _hdEnumerators.Remove(itemPath);
									}
								}
							}
						}
					}
				}
				catch(System.Threading.ThreadAbortException)
				{
				}
			}

			public void StopThread()
			{
				// Set before the pulse so that the woken worker sees it and leaves its loop.
				_bQuit = true;
				lock(_objDoWork)
				{
					System.Threading.Monitor.Pulse(_objDoWork);
				}
			}

			public System.Threading.ThreadState StartThread()
			{
				System.Threading.ThreadStart threadStart = new System.Threading.ThreadStart(ThreadProc);
				_mainThr = new System.Threading.Thread(threadStart);
				_mainThr.Start();
				return _mainThr.ThreadState;

			}

			public System.Threading.ThreadState MyThreadState
			{
				get
				{
					// Reports Stopped when StartThread was never called.
					System.Threading.ThreadState threadState = System.Threading.ThreadState.Stopped;
					if(null != _mainThr)
					{
						threadState = _mainThr.ThreadState;
					}
					return threadState;
				}
			}
			public VSS6FinEnumThread()
			{
				_hdEnumerators = new System.Collections.Specialized.HybridDictionary();
				_q = System.Collections.Queue.Synchronized(new System.Collections.Queue());
			}
		}
	}
}
