//------------------------------------------------------------------------
//
// Controller class definition
//
//------------------------------------------------------------------------

namespace Obrotro.RedirectionManager.Controller
{
    using System;
    using System.Runtime.InteropServices;
    using System.Collections.Generic;
    using Obrotro.RedirectionManager.COM;
    using System.Threading;
    using Manager = Obrotro.RedirectionManager.Manager;
    using Manager.Common;

    /// <summary>
    /// Controller class to store and be responsible for managers. 
    /// Managers are a way to organise feature code. Typically they will have an associated
    /// VC and dll, along with a new set of features for any user interface to use
    /// </summary>
    [ComVisible(true)]
    [Guid("7947444a-7485-4120-a1a6-bc8b0aa7699a")]
    [ClassInterface(ClassInterfaceType.None)]
    public class Controller : IController
    {

        #region ManagerUnit class

        /// <summary>
        /// This provides a tuple of a thread object and the instance of the 
        /// redirection manager used for a particular manager instance
        /// </summary>
        private class ManagerUnit
        {
            /// <summary>
            /// RedirectionManager thread
            /// </summary>
            private readonly Thread managerThread;

            /// <summary>
            /// Instance of RedirectionManager
            /// </summary>
            private RedirectionManagerBase managerObject;

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="thread">RedirectionManager thread</param>
            /// <param name="manager">RedirectionManager object</param>
            public ManagerUnit(Thread thread, RedirectionManagerBase manager)
            {
                this.managerThread = thread;
                this.managerObject = manager;
            }

            /// <summary>
            /// Manager thread
            /// </summary>
            public Thread ManagerThread
            {
                get
                {
                    return this.managerThread;
                }
            }

            /// <summary>
            /// Manager object
            /// </summary>
            public RedirectionManagerBase ManagerObject
            {
                get
                {
                    return this.managerObject;
                }
                set
                {
                    this.managerObject = value;
                }
            }
        }

        #endregion

        #region ManagerKey class

        /// <summary>
        /// This provides a composite of the session unique Id and type of manager, could be expanded 
        /// to contain more criteria.
        /// </summary>
        private class ManagerKey
        {
            /// <summary>
            /// Session unique id
            /// </summary>
            protected readonly int sessionId;

            /// <summary>
            /// Manager type
            /// </summary>
            protected readonly ManagerCategory type;

            /// <summary>
            /// Replaced default with custom comparison test.
            /// </summary>
            public class EqualityComparer : IEqualityComparer<ManagerKey>
            {
                /// <summary>
                /// This compares two managerkeys, can perform more complex comparisons than just
                /// reference.
                /// </summary>
                /// <param name="lvalue">ManagerKey left side</param>
                /// <param name="rvalue">Managerkey right side</param>
                /// <returns>true if equal</returns>
                public bool Equals(ManagerKey lvalue, ManagerKey rvalue)
                {
                    // Keys match on value, not on reference, so the new ManagerKey built in
                    // RemoveManager or GetManager finds an entry added earlier. There is at most
                    // one manager per session and category.
                    return ((lvalue.sessionId.Equals(rvalue.sessionId))
                        && (lvalue.type.Equals(rvalue.type)));
                }


                /// <summary>
                /// Returns a hash ok for all managers
                /// </summary>
                /// <param name="value">ManagerKey</param>
                /// <returns>Hash value</returns>
                public int GetHashCode(ManagerKey value)
                {
                    // XOR of two int-sized hashes. Equal keys always hash the same, as Dictionary
                    // requires. For example, session 3 with category value 3 hashes to 0.
                    return value.sessionId.GetHashCode() ^ value.type.GetHashCode();
                }
            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="id">Session id as int</param>
            /// <param name="ty">Manager category</param>
            public ManagerKey(int id, ManagerCategory ty)
            {
                this.sessionId = id;
                this.type = ty;
            }

            /// <summary>Converts this instance to a string.</summary>
            /// <returns>A string that contains the session id and the type of the manager </returns>
            public override string ToString()
            {
                return "Session id " + this.sessionId.ToString() + ", Type " + this.type.ToString();
            }
        }

        #endregion

        /// <summary>
        /// Stores all Managers in a dictionary (hash) type
        /// </summary>
        private Dictionary<ManagerKey, ManagerUnit> Managers;

        /// <summary>
        /// Lock object for managers
        /// </summary>
        private object managerLock = new object();

        /// <summary>
        /// Variable to store the callback functions
        /// </summary>
        private IInteropCallback callbackToUI;

        /// <summary>
        /// Parent Window
        /// </summary>
        private IntPtr hWndUI;

        #region IController interface

        /// <summary>
        /// Shares the same parent window across all managers
        /// </summary>
        public Win32WindowHandle Parent
        {
            get
            {
                return new Win32WindowHandle(this.hWndUI);
            }
        }

        /// <summary>
        /// Intialisation code
        /// </summary>
        /// <param name="callbacks">Interop callback function pointers. Queries interop for only 
        /// the functions it needs and stores them</param>
        /// <param name="hWnd">Parent window </param>
        public void Initialize(IInteropCallback callbacks, IntPtr hWnd)
        {
            CdfLogger.TraceEntryExitLog("Controller::Initialize : Entry with hosting window {0}", hWnd);
            this.hWndUI = hWnd;

            // assign the callbackUI as global and all managers will use it to communicate from managers to UI.
            this.callbackToUI = callbacks;

            // create a dictionary for handling managers using ManagerKey for key and 
            // Tuple as object ({thread_object, manager_object})
            lock (managerLock)
            {
                // Calling Initialize again replaces the dictionary without stopping anything.
                // Managers in the old dictionary are no longer reachable from RemoveAll.
                Managers = new Dictionary<ManagerKey, ManagerUnit>(new ManagerKey.EqualityComparer());
            }
            CdfLogger.TraceEntryExitLog("Controller::Initialize : Exit");
        }

        /// <summary>
        /// Tidies up and stops all threads and shuts down manager instances
        /// correctly.
        /// </summary>
        public void RemoveAll()
        {
            CdfLogger.TraceEntryExitLog("Controller::RemoveAll : Entry");

            lock (managerLock)
            {
                // Managers is null until Initialize runs, so every public method checks for that
                // and does nothing before it.
                if (Managers != null)
                {
                    foreach (var manager in Managers)
                    {
                        CdfLogger.TraceMessage("Controller::RemoveAll : for manager ({0})", manager.Key);
                        if (manager.Value.ManagerThread.IsAlive)
                        {
                            if (manager.Value.ManagerObject != null)
                            {
                                CdfLogger.TraceMessage("Controller::RemoveAll :  - Manager thread is still running, stopping it now.");
                                // order manager to abort running loop in thread
                                manager.Value.ManagerObject.Stop();


                                // wait for completion of thread or time out after 1500ms
                                if (!manager.Value.ManagerThread.Join(1500))
                                {
                                    CdfLogger.TraceError("Controller::RemoveAll :  - failed to stop manager thread within {0} ms. Abort it.", 1500);
                                    manager.Value.ManagerThread.Abort();
                                }
                            }
                        }

                        // Dispose runs even if the thread was never alive.
                        if (manager.Value.ManagerObject != null)
                        {
                            manager.Value.ManagerObject.Dispose();
                            manager.Value.ManagerObject = null;
                        }
                    }
                    // The entries go too, so the same session and category can be added again.
                    Managers.Clear();
                }
            }
            CdfLogger.TraceEntryExitLog("Controller::RemoveAll : Exit");
        }

        /// <summary>
        /// The AddManager function creates and starts the requested Manager (if it hasn't already been
        /// started).
        /// </summary>
        /// <param name="sessionUniqueId">Session unique identifier</param>
        /// <param name="type">Enumeration that identifies the type of Manager to create.</param>
        public void AddManager(int sessionUniqueId, ManagerCategory type)
        {
            RedirectionManagerBase manager = null;
            Thread thread = null;
            {
                CdfLogger.TraceEntryExitLog("Controller::AddManager : Entry with session id {0} and manager category {1}", sessionUniqueId, type);

                lock (managerLock)
                {
                    // if Dictionary does not exist -> Error
                    // otherwise continue
                    if (Managers != null)
                    {
                        InteropCallback callbacks = (InteropCallback)callbackToUI;

                        // Initial conditions
                        //
                        // If session unique id is set to -1, then it was a call from the Connection Bar, pass along the DV's
                        // main window as a parent
                        Win32WindowHandle hWnd = null;
                        // -1 marks a request from the connection bar, which uses the controller's
                        // window. Any other id asks the UI callback for that session's window.
                        if (sessionUniqueId == -1)
                        {
                            CdfLogger.TraceMessage("Controller::AddManager : using connectionbar, pick DesktopViewer as parent");
                            hWnd = Parent;
                        }
                        // If session unique id is > -1, then it was a call from a mastered VDA personality, get the window handle
                        // of the session and pass that along as a parent.
                        else if (callbacks != null && callbacks.GetSessionMainWindow != null)
                        {
                            hWnd = new Win32WindowHandle((IntPtr)callbacks.GetSessionMainWindow(sessionUniqueId));
                            CdfLogger.TraceMessage("Controller::AddManager : not using connectionbar, pick session's main window as parent");
                        }
                        else
                        {
                            CdfLogger.TraceError("Controller::AddManager : not using connectionbar, failed to set session's main window as parent");
                        }

                        // If we still don't have a window (like an Elevation scenario), then set the HWND
                        // to the Desktop HWND, as we can still handle data, we just can't parent
                        // UI to the session, but that's an acceptable loss.  If we raise a redirection request
                        // on the secure desktop, it will show up and go away like we expect.  If we raise a
                        // redirection request on a locked desktop, it will sit on top of the session like we expect.
                        // Any other window order has room for improvement, but is acceptable at the moment. Passing null as
                        // the parent will break many things, so the CorsairVC needs to guard against that.
                        if (hWnd == null)
                        {
                            // The desktop window is used as a fallback so that hWnd is never null
                            // when the manager is built.
                            hWnd = new Win32WindowHandle(UnsafeNativeMethods.GetDesktopWindow());
                            CdfLogger.TraceError("Controller::AddManager : unexpected,  pick OS Desktop as parent");

                        }

                        // Categories with no case leave manager null. Nothing is added, and only
                        // "Could not add manager" is traced.
                        switch (type)
                        {
                            case ManagerCategory.USB:
                                manager = new Manager.Usb.UsbManager(sessionUniqueId, callbacks, hWnd);
                                break;
                            case ManagerCategory.Display:
                                manager = new Manager.Display.DisplayManager(sessionUniqueId, callbacks, hWnd);
                                break;
                            case ManagerCategory.WC:
                                manager = new Manager.WC.WCManager(sessionUniqueId, callbacks, hWnd);
                                break;
                            case ManagerCategory.FileAccess:
                                manager = new Manager.Security.FileAccessManager(sessionUniqueId, callbacks, hWnd);
                                break;
                            case ManagerCategory.AudioAccess:
                                manager = new Manager.Security.AudioAccessManager(sessionUniqueId, callbacks, hWnd);
                                break;
                            case ManagerCategory.TWAINAccess:
                                manager = new Manager.Security.TWAINAccessManager(sessionUniqueId, callbacks, hWnd);
                                break;
                            case ManagerCategory.LocalIME:
                                manager = new Manager.LocalIME.LocalIMEManager(sessionUniqueId, callbacks, hWnd);
                                break;
                            case ManagerCategory.Input:
                                manager = new Manager.Input.InputManager(sessionUniqueId, callbacks, hWnd);
                                break;
                            case ManagerCategory.ArtificialMonitorLayout:
                                manager = new Manager.ArtificialMonitorLayout.ArtificialMonitorLayoutManager(sessionUniqueId, callbacks, hWnd);
                                break;

                        }
                        if (manager != null)
                        {
                            thread = new Thread(new ThreadStart(manager.Go));
                        }

                        if ((manager != null) && (thread != null))
                        {
                            try
                            {
                                // if used with the key that is already there, it will throw an argument exception.
                                // Trace and rethrow to the user
                                CdfLogger.TraceMessage("Controller::AddManager : Add new manager");
                                // The key is added before the thread starts. A duplicate key
                                // throws ArgumentException here, so a second request for the same
                                // session and category never starts a thread. The new manager is
                                // disposed in the catch instead.
                                Managers.Add(new ManagerKey(sessionUniqueId, type), new ManagerUnit(thread, manager));
                                if (!thread.IsAlive)
                                {
                                    CdfLogger.TraceMessage("Controller::AddManager : start manager thread");
                                    thread.Start();
                                }
                            }
                            catch (ArgumentException)
                            {
                                CdfLogger.TraceError("Controller::AddManager : failed to add manager or start manager thread");
                                // In the duplicate-key path the new thread was never started, so
                                // IsAlive is false and only Dispose runs. The entry already
                                // registered is left untouched.
                                if (thread.IsAlive && manager != null)
                                {
                                    CdfLogger.TraceMessage("Controller::AddManager : Manager thread is still running, stopping it now.");
                                    manager.Stop();

                                    if (!thread.Join(1500))
                                    {
                                        CdfLogger.TraceError("Controller::AddManager : failed to stop manager thread within {0} ms. Abort it.", 1500);
                                        thread.Abort();
                                    }
                                }

                                if (manager != null)
                                {
                                    manager.Dispose();
                                    manager = null;
                                }
                            }
                        }
                        else
                        {
                            CdfLogger.TraceError("Controller::AddManager : Could not add manager");
                        }

                    }
                }

                CdfLogger.TraceEntryExitLog("Controller::AddManager : Exit");
            }
        }

        /// <summary>
        /// Called to remove a previously added manager. This function shuts down the RedirectionManagerBase instance
        /// thats handliing the manager and stops the thread.
        /// </summary>
        /// <param name="sessionUniqueId">Session unique identifier</param>
        /// <param name="type">Manager Category</param>
        public void RemoveManager(int sessionUniqueId, ManagerCategory type)
        {
            CdfLogger.TraceEntryExitLog("Controller::RemoveManager : Entry with session id {0} and manager category {1}", sessionUniqueId, type);

            ManagerUnit mu;

            // determine manager key based on session unique Id and type
            ManagerKey manKey = new ManagerKey(sessionUniqueId, type);


            lock (managerLock)
            {
                // if Dictionary does not exist -> Error
                // check manKey, if it is not valid -> Error
                // otherwise continue
                if ((Managers != null) && (manKey != null))
                {
                    try
                    {
                        // Get manager from dictionary
                        mu = Managers[manKey];

                        // remove manager from dictionary
                        Managers.Remove(manKey);

                        // if manager thread is still up and running -> stop it
                        if ((mu.ManagerThread.IsAlive))
                        {
                            if (mu.ManagerObject != null)
                            {
                                CdfLogger.TraceMessage("Controller::RemoveManager : Manager thread is still running, stopping it now.");
                                // order manager to abort running loop in thread
                                mu.ManagerObject.Stop();


                                // wait for completion of thread or time out after 1500ms
                                if (!mu.ManagerThread.Join(1500))
                                {
                                    CdfLogger.TraceError("Controller::RemoveManager : failed to stop manager thread within {0} ms. Abort it.", 1500);
                                    mu.ManagerThread.Abort();
                                }
                            }
                        }
                        if (mu.ManagerObject != null)
                        {
                            mu.ManagerObject.Dispose();
                            mu.ManagerObject = null;
                        }
                    }
                    catch (KeyNotFoundException)
                    {
                        CdfLogger.TraceError("Controller::RemoveManager : Exception KeyNotFoundException occurred");
                    }
                }
                else
                {
                    CdfLogger.TraceError("Controller::RemoveManager : Could not remove manager");
                }
            }
            CdfLogger.TraceEntryExitLog("Controller::RemoveManager : Exit");

        }

        /// <summary>
        /// Retrieves the manager from the internal list, so handling can be done of that manager.
        /// </summary>
        /// <param name="sessionUniqueId">Session unique identifier</param>
        /// <param name="type">Manager Category</param>
        /// <returns>IManager interface</returns>
        public IManager GetManager(int sessionUniqueId, ManagerCategory type)
        {
            CdfLogger.TraceEntryExitLog("Controller::GetManager : Entry with session id {0} and manager category {1}", sessionUniqueId, type);

            ManagerKey manKey = new ManagerKey(sessionUniqueId, type);
            IManager man = null;

            lock (managerLock)
            {
                if ((Managers != null) && (manKey != null))
                {
                    try
                    {
                        // Get manager from dictionary
                        man = Managers[manKey].ManagerObject;
                    }
                    catch (KeyNotFoundException)
                    {
                        CdfLogger.TraceError("Controller::GetManager : Exception KeyNotFoundException occurred");
                    }
                }
                else
                {
                    CdfLogger.TraceError("Controller::GetManager : Could not retrieve manager");
                }
            }
            CdfLogger.TraceEntryExitLog("Controller::GetManager : Exit");
            return man;

        }
        #endregion
    }

}
