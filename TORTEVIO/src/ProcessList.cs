/*
 * ProcessList caches the agent's running processes. load clears the cache and asks the native
 * layer to enumerate processes. The native layer calls a static callback once per process and
 * passes the list back through a GCHandle. IsLoaded marks the cache as current, and load(false)
 * skips reloading while it is set. A background thread waits on a machine-wide named event. On
 * each signal it clears IsLoaded and raises OnProcessListRefreshed, so subscribers know to reload.
 * GetEnumerator and CopyTo throw, so callers iterate with Count and the indexer.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using Talvivel;

namespace TORTEVIO
{
    //===============================================================================
    // CVVProcessList class
    //===============================================================================
    public class ProcessList : ICollection, ICloneable
    {
        private ArrayList pArray;
        private Connector pConnector;
        private bool isLoaded;

        public ProcessList(Connector theConnector)
        {
            pConnector = theConnector;
            pArray = new ArrayList();
            isLoaded = false;
        }
		
		public int Count
		{
			get
			{
				return pArray.Count;
			}
		}

		/// <summary>
		/// Returns the list itself, so locking on SyncRoot takes the same lock that the IsLoaded
		/// setter uses.
		/// </summary>
		public object SyncRoot
		{
			get
			{
				return this;
			}
		}

		public bool IsSynchronized
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Reads and writes the very same flag as IsLoaded, so setting IsModified to true marks the
		/// cache as loaded.
		/// </summary>
		public bool IsModified
		{
			get
			{
				return IsLoaded;
			}
			set
			{
				IsLoaded = value;
			}
		}

		public bool IsLoaded
		{
			get
			{
				return isLoaded;
			}
			set
			{
				// Only writes are locked; reads of isLoaded from the monitor thread and callers
				// are not.
				lock(this)
				{
					isLoaded = value;
				}
			}
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			throw new Exception("This method is not supported in this implementation");
		}

		public void CopyTo(System.Array array, int index)
		{
			throw new Exception("This method is not supported in this implementation");
		}

        public Process this[int i]
        {
            get
            {
                return (Process)pArray[i];
            }
        }

        /// <summary>
        /// Linear scan that returns the first match, or null when no process has that id; duplicate
        /// ids would hide later entries.
        /// </summary>
        public Process getProcessByID(int procID)
        {
            Process process = null;
            int size = Count;

            for(int i = 0; i < size; ++i)
            {
                Process p = (Process)pArray[i];
                if (p.processId == procID)
                {
                    process = p;
                    break;
                }
            }
            return process;
        }

        /// <summary>
        /// No duplicate check; the native callback relies on this to append every reported process.
        /// </summary>
        public void add(Process process)
        {
            pArray.Add(process);
        }

        /// <summary>
        /// Removing means asking the agent to stop the process with the gentle flag. The entry is
        /// dropped only when the result is non-negative. On an exception it is logged and the entry
        /// stays.
        /// </summary>
        public long remove(Process process)
        {
            long status = 0;
            try
            {
                status = VSMPConnector.vv_stopProcess(pConnector.Handle, process.processId, false);
                if(status >= 0)
                    pArray.Remove(process);
                return status;
            }
            catch(Exception exc)
            {
                Logger.Write(exc);
                return vverrors.VVERR_ERROR;
            }
        }

        /// <summary>
        /// Invoked by vv_getProcessList for each process. lParam is the GCHandle allocated in load,
        /// which recovers the list being filled. Setting processId also creates each Process's
        /// Progress.
        /// </summary>
        public static void callBack(VV_PROCESS_INFO p, IntPtr lParam)
        {
            GCHandle gc = (GCHandle)lParam;
            ProcessList processList = (ProcessList)gc.Target;

            Process process = new Process(processList.pConnector);

            process.command = p.command;
            process.processId = p.processId;
            process.status = p.status; 
            process.taskName = p.taskName;
            processList.add(process);
        }

        /// <summary>
        /// With bForce false, a cached list is kept and 0 is returned without calling the agent.
        /// </summary>
        public long load(bool bForce)
        {
            long status = 0;

            if(bForce || !IsLoaded)
                status = load();

            return status;
        }

        public long load()
        {
            long status = 0;

            try
            {
                // Cleared before enumerating, so the list holds only what this call reports.
                pArray.Clear();
                // Marked first, so an agent event during the enumeration leaves it stale.
                IsLoaded = true;
                // The handle lets native code hand this object back to the static callback as an
                // IntPtr. It is freed right after the call, so the callback must only run while
                // vv_getProcessList is executing.
                GCHandle objHandle = GCHandle.Alloc(this);
                GetProcessListDelegate cbAddToProcList = new GetProcessListDelegate(callBack);
                status = VSMPConnector.vv_getProcessList(pConnector.Handle, cbAddToProcList, (IntPtr)objHandle);
                objHandle.Free();
            }
            catch(Exception exc)
            {
                // Reset so the next load(false) retries instead of trusting a partial list.
                IsLoaded = false;
                Logger.Write(exc);
                status = vverrors.VVERR_ERROR;
            }
            return status;
        }

        /// <summary>
        /// Loads the list, then each process's progress. The overall status becomes the latest
        /// progress result that isn't VVERR_FAILED, and the loop stops once it equals VVERR_ERROR.
        /// For example, list 0, then -2 (ignored), then -1 ends the loop and returns -1; if the
        /// list load itself returns VVERR_ERROR, no progress is loaded.
        /// </summary>
        public long loadWithProgress()
        {
            long	overallStatus = load();
            int		size = Count;
            for(int i = 0; i < size && overallStatus != vverrors.VVERR_ERROR ; ++i)
            {
                Process pProcess = this[i];
                Progress pProgress = pProcess.progress;
                long status = pProgress.load();
                if(status != vverrors.VVERR_FAILED)
                    overallStatus = status;
            }
            return overallStatus;
        }

        /// <summary>
        /// Deep-copies the processes and the loaded flag, but not event subscribers, the monitor
        /// thread or the event handle.
        /// </summary>
        public object Clone()
        {
            ProcessList cloneProcessList = new ProcessList(pConnector);

            int size = Count;
            for(int i = 0; i < size; ++i)
            {
                Process pProcess = this[i];
                cloneProcessList.add((Process)pProcess.Clone());
            }
            cloneProcessList.IsLoaded = IsLoaded;
            return cloneProcessList;
        }

        public delegate void processListRefreshed();

        //===============================================================================
        // OnProcessListRefreshed
        //===============================================================================
        public event processListRefreshed OnProcessListRefreshed;

        //===============================================================================
        // startMonitoringAgentEvent()
        //===============================================================================
        public bool startMonitoringThread()
        {
            try
            {   // Create an event with a known name
                //
                // Note, we can't create the event name as a "Local" event because if the
                // RMM service starts the OnBackup.exe via WTSQueryUserToken/CreateProcessAsUser
                // the Local namespace is different than the global namespace (since this is
                // created in the OnBackup from the user's session and the agent)
                if (hEvent == 0)
                    hEvent = Events.CreateEvent(0,true,false,sEventName);

                // Cleared before any restart, so a stop that was requested earlier doesn't make a
                // new thread exit at once.
                bStopping = false;

                // A thread that is still alive is reused; a new one starts only when there is none
                // or the previous one has ended.
                if(agentEventThread == null ||
                    agentEventThread.ThreadState == System.Threading.ThreadState.Stopped ||
                    agentEventThread.ThreadState == System.Threading.ThreadState.Aborted)
                {
                    agentEventThread = new System.Threading.Thread(new System.Threading.ThreadStart(RunEventMonitorThread));
                    // A background thread, so it does not keep the host process running.
                    agentEventThread.IsBackground = true;
                    agentEventThread.Name = "AgentPulseWatcher";
                    agentEventThread.Start();
                }
            }
            catch(Exception exc)
            {
                Logger.Write(exc);
                return false;  // should never happen
            }
            return true;
        }

        //===============================================================================
		// stopMonitoringThread()
		//===============================================================================
		public bool stopMonitoringThread()
		{
			try 
			{
				if (agentEventThread != null && agentEventThread.IsAlive)
				{   // Event is WaitForSingleObject(-1).  Set a property so thread knows
					// to stop (in case we just wake it up).  Then pulse the event,
					// abort the thread and wait for it to exit.
					bStopping = true;
					Events.PulseEvent(hEvent);
					// Abort covers a thread that doesn't wake. The ThreadAbortException it raises
					// is swallowed in RunEventMonitorThread, and Join waits at most 500 ms.
					agentEventThread.Abort();
					agentEventThread.Join(500); // wait half a second for thread to exit
				}
			} 
			catch(Exception exc)
			{
				Logger.Write(exc);
				return false;  // should never happen
			} 
			return true;
		}

        // Because there is only one event shared between all processes regardless of
        // authentication context, it doesn't matter if we store this event in a static global
        // because it's the SAME event every time.  All we really need to do is to make sure
        // the Event is created once by each process.
		protected const string sEventName = "Global\\AgentRegistrationActivityEvent";
		
		protected System.Threading.Thread agentEventThread;
		/// <summary>
		/// Never reset by stopMonitoringThread, so a later start reuses the same handle.
		/// </summary>
		protected int hEvent;
		private bool bStopping;

        //===============================================================================
        // eventThread()
        //===============================================================================
        protected void RunEventMonitorThread()
        {
            int	nStatus = 0;

            try
            {
                // If event creation left the handle at 0, the thread ends at once without
                // monitoring.
                if (hEvent != 0)
                {
                    while (true)
                    {
                        bool bSignaled = false;
                        // Waits with no timeout. Only a result of 0 counts as a signal; any other
                        // result loops back and waits again.
                        nStatus = Events.WaitForSingleObject(hEvent, -1);
                        if(bStopping)
							break;

                        if (nStatus == 0)
                            bSignaled = true;

                        if (bSignaled)
                        {
                            // Cleared before notifying, so a handler that calls load(false)
                            // actually reloads.
                            IsLoaded = false;
                            handleAgentEvent();
                        }
                    } // end while
                } // end if event created
            }
            catch(Exception exc)
            {
				if (!(exc is System.Threading.ThreadAbortException))
					Logger.Write(exc);
            }
        }

		//===============================================================================
		// handleAgentEvent()
		//===============================================================================
		protected void handleAgentEvent()
		{
			// Runs on the monitor thread, so handlers that touch UI or shared state must marshal
			// themselves.
			if (OnProcessListRefreshed != null)
				OnProcessListRefreshed();
		}
    }
}
