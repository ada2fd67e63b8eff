/*
 * Process is one running agent process: its task name, id, command and status, plus a Progress
 * bound to the same connector. The Progress is created on first access. Stopping goes through the
 * native vv_stopProcess with a flag. stop sends the false-flag request, waits, rereads progress
 * and escalates to the true-flag request unless the process reports it was cancelled. stopOnly and
 * terminate each send just one of the two requests. Every stop variant logs any exception and
 * returns VVERR_ERROR, as it also does when no connector is set.
 */
using System;
using Talvivel;

namespace TORTEVIO
{
    //===============================================================================
    // CVVProcess class
    //===============================================================================
    public class Process : ICloneable
    {
        private string      sTaskName;
        private int         nProcessId;
        private int         nCommand;
        private int         nStatus;
        private Progress    pProgress;
        private Connector   pConnector;

        public Process(Connector theConnector)
        {
            pConnector = theConnector;
            sTaskName = "";
            nProcessId = 0;
            nCommand = 0;
            nStatus = 0;
            pProgress = null;
        }

        public string taskName
        {
            get
            {
                return sTaskName;
            }
            set
            {
                sTaskName = value;
            }
        }
        public int processId
        {
            get
            {
                return nProcessId;
            }
            set
            {
                nProcessId = value;
                // Reading progress here creates the Progress on first use, so setting an id always
                // keeps the progress record pointed at the same process.
                progress.processId = value;
            }
        }
        public int command
        {
            get
            {
                return nCommand;
            }
            set
            {
                nCommand = value;
            }
        }
        public int status
        {
            get
            {
                return nStatus;
            }
            set
            {
                nStatus = value;
            }
        }
        /// <summary>
        /// Lazily created so a Process built by the list callback only pays for progress tracking
        /// when it is used.
        /// </summary>
        public Progress progress
        {
            get
            {
                if(pProgress == null)
                {
                    pProgress = new Progress(pConnector);
                }
                return pProgress;
            }
        }

        public long stop()
        {
            // Returned unchanged when there is no connector, so callers can't tell that case from
            // a native error.
            long	status = vverrors.VVERR_ERROR;

            if(pConnector != null)
            {
                try
                {
                    // The false flag is the first, gentler request; the existing comment below
                    // calls it CTRL-C.
                    status = VSMPConnector.vv_stopProcess(pConnector.Handle, nProcessId, false);

                    // Sleep for 1.5 seconds to allow time for the program to gracefully quit
                    System.Threading.Thread.Sleep(1500);

                    // Check if the process is still running
                    Progress pProgress = new Progress(pConnector);
                    pProgress.processId = nProcessId;
                    pProgress.load();

                    // If we failed to stop with CTRL-C, lets try with CTRL-BREAK (part of this is for backwards compatibility
                    if (status != 1 || pProgress.statusMessage == null || pProgress.statusMessage == "" ||
                        pProgress.statusMessage.IndexOf("cancelled") == -1)
                        status = VSMPConnector.vv_stopProcess(pConnector.Handle, nProcessId, true);
                }
                catch(Exception exc)
                {
                    Logger.Write(exc);
                    status = vverrors.VVERR_ERROR;
                }
            }
            return status;
        }

        public object Clone()
        {
            Process destProcess = new Process(pConnector);
            destProcess.sTaskName = this.sTaskName;
            destProcess.nProcessId = this.nProcessId;
            destProcess.nCommand = this.nCommand;
            destProcess.nStatus = this.nStatus;
            // Going through the progress getter creates a Progress if none exists yet, so every
            // clone carries its own copied progress; the connector is shared, not copied.
            destProcess.pProgress = (Progress)progress.Clone();
            return destProcess;
        }

        /// <summary>
        /// Sends only the gentle request, with no wait, no progress check and no escalation.
        /// </summary>
        public long stopOnly()
        {
            long   status = vverrors.VVERR_ERROR;

            if(pConnector != null)
            {
                try
                {
                    status = VSMPConnector.vv_stopProcess(pConnector.Handle, nProcessId, false);
                }
                catch(Exception exc)
                {
                    Logger.Write(exc);
                    status = vverrors.VVERR_ERROR;
                }
            }
            return status;
        }

        /// <summary>
        /// Sends only the forceful request, skipping the gentle attempt that stop makes first.
        /// </summary>
        public long terminate()
        {
            long   status = vverrors.VVERR_ERROR;

            if(pConnector != null)
            {
                try
                {
                    status = VSMPConnector.vv_stopProcess(pConnector.Handle, nProcessId, true);
                }
                catch(Exception exc)
                {
                    Logger.Write(exc);
                    status = vverrors.VVERR_ERROR;
                }
            }
            return status;
        }
    }
}
