/*
 * Collection of Task objects built from the task files in the agent directory. load scans that
 * directory for .vvc files, skips the global configuration file, reads each remaining file through
 * its own raw data proxy and adds a task named after the file. Later calls reuse the cached list
 * unless forced. The list can also be edited directly and searched by name.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace TORTEVIO {
    public class TaskList :System.Collections.ICollection {
        private System.Collections.ArrayList pArray;
        private Connector pConnector;
        private bool bLoaded;

        public TaskList(Connector theConnector) {
            pConnector = theConnector;
            pArray = new System.Collections.ArrayList();
            bLoaded = false;
        }
        
        public int Count {
            get {
                return pArray.Count;
            }
        }

        public object SyncRoot {
            get {
                return this;
            }
        }

        public bool IsSynchronized {
            get {
                return false;
            }
        }

        public bool IsLoaded {
            get {
                return bLoaded;
            }
        }

        public System.Collections.IEnumerator GetEnumerator() {
            return pArray.GetEnumerator();
        }

        public void CopyTo(System.Array array, int index) {
            throw new System.Exception("This method is not supported in this implementation");
        }

        public void add(Task task) {
            pArray.Add(task);
        }

        public Task this[int i] {
            get {
                return (Task)pArray[i];
            }
        }

      /// <summary>
      /// ArrayList.Remove drops only the first entry equal to the task and does nothing when the
      /// task is absent.
      /// </summary>
      public void remove (Task task) {
        pArray.Remove (task);
      }

      /// <summary>
      /// return null if the task does not exist
      /// </summary>
      public Task GetTaskByName(string taskname) {
        Task foundtask = null;
        Task task = null;
        for(int i = 0; i < pArray.Count; i++) {
          task = (Task) pArray[i];
          // The comparison is exact and case-sensitive, and the first match wins, since add
          // accepts duplicates.
          if (task.taskName == taskname) {
            foundtask = task;
            break;
          }            
        } 
        return foundtask;
      }

      public void Clear() {
            pArray.Clear();
        }

        public int load() {
            return load(false);
        }

        public int load(bool force) {
            // Without force, a list that is already loaded is left untouched and 0 is returned.
            if (force || !bLoaded) {
                // Clearing first means an exception below leaves an empty list not marked loaded,
                // so the next load scans again.
                pArray.Clear();  
                bLoaded = false;
                
                string dir = VSMPConnector.vv__getAgentDirectory();
                if (! System.IO.Directory.Exists(dir))
                    throw new System.ApplicationException("Agent directory does not exist.");
                else {
                    // I/O and access failures get specific ApplicationException messages; anything
                    // else is logged through Logger.Write and rethrown with a generic one.
                    try {
                        string[] files = System.IO.Directory.GetFiles(dir, "*.vvc");
                        System.Collections.IEnumerator e = files.GetEnumerator();
                        while (e.MoveNext()) {
                           string fullfilename=(string) e.Current;
                           System.IO.FileInfo fileInfo=new System.IO.FileInfo(fullfilename);
                           string filename=fileInfo.Name;
                           // Global.vvc shares the task file extension, so it is excluded here by
                           // a case-insensitive name comparison.
                           if(string.Compare(filename, vvconsts.VV_GLOBAL_FILE, true)!=0) {
                              RawDataProxy proxy=new RawDataProxy();
                              proxy.load(pConnector, filename);
                              // A file named Backup.vvc becomes a task named Backup, which then
                              // reads its settings from the proxy loaded for that file.
                              Task task = createTask(filename,null);
                              if(task != null) {
                                 task.load(proxy); 
                                 this.add(task);
                              }
                           }


                        }
                        bLoaded = true;

                    }
                    catch(System.IO.IOException) {
                        throw new System.ApplicationException("Error: Drive not ready or directory does not exist.");
                    }
                    catch(System.UnauthorizedAccessException) {
                        throw new System.ApplicationException("Error: Drive or directory access denided.");
                    }
                    catch(System.Exception ex) {
                        Logger.Write(ex);
                        throw new System.ApplicationException("Error");
                    }
                    
                }
            }
            
            return 0;
        }

        /// <summary>
        /// Returns null without a connector or on a nonzero status from the native query; otherwise
        /// it returns a loaded SystemInfo.
        /// </summary>
        private SystemInfo getSystemInfo() {
            if(pConnector == null)
                return null;
            SystemInfo systemInfo = new SystemInfo(pConnector);
            int error = systemInfo.load();
            if(error != 0)
                return null;
            return systemInfo;
        }

        private Task createTask(string fileName, SystemInfo pSystemInfo) {
            // Four characters are cut off as the extension, so a name of four or fewer characters
            // after trimming, such as .vvc alone, yields no task.
            if(fileName == null || fileName.Trim().Length <= 4)
                return null;
            
            fileName = fileName.Trim();

            Task task = null;
            if(pSystemInfo != null)
                task = new Task(fileName.Substring(0, fileName.Length - 4), pConnector, pSystemInfo);
            else
                task = new Task(fileName.Substring(0, fileName.Length - 4), pConnector);    
            
            
            return task;
        }
    }
}
