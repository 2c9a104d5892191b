/*
 * Provides the shared plumbing for a per-session redirection manager that talks to VC over a local
 * named pipe. The constructor sets KeepAlive to decide whether this instance may run. In singleton
 * mode it uses a named global event as a marker, one per session main window and channel. Go then
 * loops while KeepAlive holds: it waits for the channel, creates a uniquely named pipe, passes its
 * name through CreateChannelComms, and runs ReceiveLoop until the link drops. Messages both ways
 * are a 23-byte <Size> header followed by the payload. Subclasses supply ProcessData and
 * PipeStateChange, send with TransmitData, and Stop clears KeepAlive to end the loops.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Permissions;
using Obrotro.Diagnostics;
using Obrotro.RedirectionManager.COM;
using Microsoft.Win32.SafeHandles;

namespace Obrotro.RedirectionManager.Manager.Common
{
    /// <summary>
    /// Win32 window handle wrapper implementing the IWin32Window interface
    /// </summary>
    public class Win32WindowHandle : IWin32Window
    {
        /// <summary>
        /// Raw handle handed back unchanged through Handle, so a plain IntPtr can serve as the
        /// owner window of a WinForms MessageBox.
        /// </summary>
        IntPtr _hwnd;

        /// <summary>
        /// Win32 Window Handle constructor
        /// </summary>
        /// <param name="hwnd">Window handle to wrap</param>
        public Win32WindowHandle(IntPtr hwnd)
        {
            _hwnd = hwnd;
        }

        /// <summary>
        /// Handle property
        /// </summary>
        /// <value>Window handle value</value>
        public IntPtr Handle => _hwnd;
    }

    /// <summary>
    /// Base class encompassing the bootstrap functionality for each feature redirection manager.
    /// Implements support for passing communicating with VC over the named pipe. The class is 
    /// expected to be inherited and the specific feature manager should override the methods defined
    /// here in order to do the required feature operation.
    /// </summary>
    public abstract class RedirectionManagerBase : IDisposable, IManager
    {
        #region CONSTANTS
        /// <summary>
        /// Length of the fixed message header, 6 + 10 + 7 = 23 characters; TransmitData always
        /// emits exactly this many bytes because it pads the size to eight hex digits.
        /// </summary>
        private static readonly int SizeInfoLength = ("<Size>0x12345678</Size>").Length;
        #endregion

        #region MEMBERS
        /// <summary>
        /// Must be exactly seven characters (untrimmed) for Go to do anything; the trimmed form is
        /// used inside event and pipe names.
        /// </summary>
        private readonly String channelName = String.Empty;

        /// <summary>
        /// Created in Go once the pipe is handed over, and shared by ReadAsync, WriteAsync,
        /// OnCompletedWrite, Stop and Dispose; it stays null until the first connection.
        /// </summary>
        private FileStream pipeFStream = null;

        /// <summary>
        /// Passed to every callback and event handler; ShowPopup and ShowDialog skip the modal-mode
        /// calls when it is -1.
        /// </summary>
        private readonly int sessionId = -1;
        /// <summary>
        /// Replaced on every connection attempt in Go and closed there after ReceiveLoop ends;
        /// ReadAsync and WriteAsync check IsClosed before touching the stream.
        /// </summary>
        private SafeFileHandle pipeHandle = null;
        private Win32WindowHandle parentHandle = null;
        private InteropCallback interopCallbacks = null;

        /// <summary>
        /// Monitor object that ReadAsync waits on and OnCompletedRead pulses; it is passed as the
        /// async state of each BeginRead.
        /// </summary>
        private readonly object readLock = new object();

        /// <summary>
        /// Named manual-reset event that is only created and closed, never set or waited on; its
        /// existence marks the instance that owns this session window and channel.
        /// </summary>
        private EventWaitHandle evtHandleSessionRedirManagerRunning = null;
        /// <summary>
        /// True when this process created the event rather than opening an existing one; the
        /// constructor copies it into KeepAlive.
        /// </summary>
        private bool evtCreatedNew = false;
        /// <summary>
        /// Session main window handle that the current event name was built from; Go compares it
        /// with the current handle to detect a change.
        /// </summary>
        private IntPtr handleSessionMainWindow = IntPtr.Zero;
        private String evtName = String.Empty;
        #endregion

        #region MANAGER STATE
        /// <summary>
        /// Flag indicating activation state
        /// </summary>
        protected bool isActive = false;
        #endregion

        /// <summary>
        /// Redirection Manager Base Constructor. Initializes the class and prepares for
        /// communication.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode = true)]
        [SecurityPermissionAttribute(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
        protected RedirectionManagerBase(int SessionId, InteropCallback callbacks, String chName, Win32WindowHandle parent, bool singleton)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::RedirectionManagerBase : Entry with session id {0}, channel {1}, singleton {2}",
                                        new object[] { SessionId, chName, singleton });

            sessionId = SessionId;
            interopCallbacks = callbacks;
            channelName = chName;
            parentHandle = parent;

            // Built once so every BeginRead and BeginWrite reuses the same callback instances.
            readAsyncCallback = new AsyncCallback(this.OnCompletedRead);
            writeAsyncCallback = new AsyncCallback(this.OnCompletedWrite);

            handleSessionMainWindow = IntPtr.Zero;
            evtName = "";
            // In singleton mode only the first instance for a given session window and channel
            // keeps KeepAlive true, so any later instance's Go returns without connecting; without
            // a main window handle, KeepAlive is also false.
            if (singleton)
            {
                // The Global\ prefix places the event in the machine-wide kernel object namespace,
                // so instances in different sessions still find the same name.
                evtName = "Global" + @"\" + "ObrotroRedirectionManager-";
                if (Callbacks != null && Callbacks.GetSessionMainWindow != null)
                {
                    handleSessionMainWindow = (IntPtr)Callbacks.GetSessionMainWindow(sessionId);
                }

                if (handleSessionMainWindow != IntPtr.Zero)
                {
                    // IntPtr.ToString gives the handle in decimal, so a window handle of 6699 and
                    // channel " ABCDEFG " append "6699-ABCDEFG" to the prefix.
                    evtName += (handleSessionMainWindow.ToString() + "-" + channelName.Trim());

                    CdfLogger.TraceEntryExitLog("RedirectionManagerBase::RedirectionManagerBase : use event {0} to enforce singleton", new object[] { evtName });

                    try
                    {
                        // The event starts unsignalled; createdNew reports whether the name
                        // already existed, and that flag alone decides KeepAlive.
                        evtHandleSessionRedirManagerRunning = new EventWaitHandle(false, EventResetMode.ManualReset, evtName, out evtCreatedNew);
                        CdfLogger.TraceMessage("RedirectionManagerBase::RedirectionManagerBase : {0}", new object[] { evtCreatedNew ? "new" : "existing" });
                        KeepAlive = evtCreatedNew;
                    }
                    catch (Exception)
                    {
                        // Any failure to create or open the event disables this instance rather
                        // than risking a second one running.
                        KeepAlive = false;
                        CdfLogger.TraceMessage("RedirectionManagerBase::RedirectionManagerBase : exception occurred while creating the event", new object[] { });
                    }
                }
                else
                    KeepAlive = false;

            }
            else
            {
                // Without singleton enforcement every instance may run.
                KeepAlive = true;
            }

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::RedirectionManagerBase : Exit (KeepAlive {0})", new object[] { KeepAlive });
        }

        #region ACCESSORS
        /// <summary>
        /// Boolean flag to indicate the status of the session RedirectionManager
        /// </summary>
        protected bool KeepAlive { get; set; } = false;

        /// <summary>
        /// Callbacks
        /// </summary>
        /// <value>Obrotro.RedirectionManager.Manager.Common.InteropCallback</value>
        public InteropCallback Callbacks => interopCallbacks;

        /// <summary>
        /// Parent
        /// </summary>
        public Win32WindowHandle Parent => parentHandle;

        /// <summary>
        /// Session Id
        /// </summary>
        /// <value>int32 identifier</value>
        protected int SessionId => sessionId;
        #endregion

        /// <summary>
        /// Indicates the activation state of the manager.
        /// </summary>
        /// <returns>Boolean flag to indicate the active status.</returns>
        public bool IsActive() => isActive;

        #region DELEGATES
        /// <summary>
        /// Delegate for handling the status change event
        /// </summary>
        public delegate void Delegate_for_OnStatusChanged(int sessionUniqueId);
        /// <summary>
        /// Event raised on change in status
        /// </summary>
        public Delegate_for_OnStatusChanged StatusActiveChanged;

        /// <summary>
        /// Delegate for handling the manager stopped event.
        /// </summary>
        public delegate void Delegate_for_OnStopped(int sessionUniqueId);
        /// <summary>
        /// Event raised on stop
        /// </summary>
        public Delegate_for_OnStopped Stopped;

        #endregion



        #region IRedirectionManager Implementation



        /// <summary>
        /// Registers an Event handler for the specified event type
        /// </summary>
        /// <param name="code">The identifier for the event (ManagerEventHandler)</param>
        /// <param name="ptrNativeFunction">Pointer to Event Handler Function</param>
        public void RegisterEventHandler(ManagerEventHandler code, IntPtr ptrNativeFunction)
        {
            Type tFunc = null;
			// Only the two known codes get a delegate type; for any other code tFunc stays null
			// and marshalling the pointer fails with an exception.
			switch (code)
			{
                case ManagerEventHandler.OnStatusChanged:
                    tFunc = typeof(Delegate_for_OnStatusChanged);
                    break;
                case ManagerEventHandler.OnStopped:
                    tFunc = typeof(Delegate_for_OnStopped);
                    break;
            }
            
            // Wraps the native function pointer as a managed delegate of the matching type and
            // registers it through the Delegate overload.
            RegisterEventHandler(code, Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, tFunc));
        }

        /// <summary>
        /// Registers an Event handler for the specified event type
        /// </summary>
        /// <param name="code">The identifier for the event (ManagerEventHandler)</param>
        /// <param name="method">Delagate to the Event Handler Function</param>
        public void RegisterEventHandler(ManagerEventHandler code, Delegate method)
        {
            // Handlers are added to the multicast fields, so registering twice calls the handler
            // twice; other codes are ignored, and a delegate of the wrong type throws on the cast.
            switch (code)
            {
                case ManagerEventHandler.OnStatusChanged:
                    StatusActiveChanged += (Delegate_for_OnStatusChanged)method;
                    break;
                case ManagerEventHandler.OnStopped:
                    Stopped += (Delegate_for_OnStopped)method;
                    break;
            }
        }

        /// <summary>
        /// The Function called by Session Agent (CDM) to start the session redirection manager
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public void Go()
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase:: Go : Entry", new object[] { });

            // Any other length ends Go at once with only an error trace.
            if (channelName.Length == 7)
            {
                // Each pass builds one pipe connection and tears it down; the loop repeats until
                // Stop or the constructor leaves KeepAlive false.
                while (KeepAlive)
                {
                    CdfLogger.TraceMessage("RedirectionManagerBase::Go : Attempt to establish pipe connection", new object[] { });

                    try
                    {
                        CdfLogger.TraceMessage("RedirectionManagerBase::Go : Attempt to establish pipe connection", new object[] { });

                        // Polls once a second until the callback reports a nonzero channel number
                        // for this session and channel, or until KeepAlive is cleared.
                        while (KeepAlive && Callbacks.GetGlobalChannelNumber(SessionId, channelName) == 0)
                        {
                            CdfLogger.TraceMessage("RedirectionManagerBase::Go : Wait for VC to have loaded", new object[] { });
                            Thread.Sleep(1000);
                        }

                        if (KeepAlive)
                        {
                            IntPtr curSessMWnd = (IntPtr)Callbacks.GetSessionMainWindow(sessionId);
                            // If the session main window handle has changed since the event was
                            // made, the marker is moved to a name based on the new handle;
                            // KeepAlive is not re-evaluated here.
                            if (curSessMWnd != IntPtr.Zero && curSessMWnd != handleSessionMainWindow)
                            {
                                evtName = "Global" + @"\" + "ObrotroRedirectionManager-";
                                evtName += (curSessMWnd.ToString() + "-" + channelName.Trim());

                                CdfLogger.TraceMessage("RedirectionManagerBase::Go : Different main session window handle(Possibly ACR); create new EventWaitHandle; evtName = {0}",
                                                        new object[] { evtName });

                                if (evtHandleSessionRedirManagerRunning != null)
                                    evtHandleSessionRedirManagerRunning.Close();

                                evtHandleSessionRedirManagerRunning = new EventWaitHandle(false, EventResetMode.ManualReset, evtName, out evtCreatedNew);
                                handleSessionMainWindow = curSessMWnd;
                            }

                            String pipeName;
                            do
                            {
                                // The suffix is the current DateTime tick count in lowercase hex,
                                // so each attempt yields a fresh name; the name is later handed to
                                // the peer through CreateChannelComms.
                                pipeName = @"\\.\pipe\ObrotroRedirectionManager-" + channelName.Trim() + "-0x" + Convert.ToString(DateTime.Now.Ticks, 16);
                                CdfLogger.TraceMessage("RedirectionManagerBase::Go : Attempt to create pipe {0}", new object[] { pipeName });

                                pipeHandle = UnsafeNamedPipe.CreateVCPipe(pipeName);
                                // Paces the creation retries; because the tick count advances
                                // meanwhile, a retry after a failed creation uses a new name.
                                Thread.Sleep(200);
                            } while (KeepAlive && pipeHandle.IsInvalid);

                            // The peer learns the pipe name only through this callback; if it
                            // returns false, the pipe is closed and the outer loop starts over
                            // with a new pipe.
                            if (KeepAlive && Callbacks.CreateChannelComms(SessionId, channelName, pipeName))
                            {
                                CdfLogger.TraceMessage("RedirectionManagerBase::Go : Create file stream over pipe", new object[] { });

                                // isAsync true lets BeginRead and BeginWrite run as overlapped
                                // operations, so the handle from CreateVCPipe has to be opened for
                                // asynchronous I/O.
                                pipeFStream = new FileStream(pipeHandle, FileAccess.ReadWrite, 1024, true);

                                // Subclasses are told the link is up before any data is read, and
                                // told it is down after ReceiveLoop returns;
                                // PipeStateChange(false) can also come from ReadAsync or
                                // WriteAsync failures, so implementations see repeated false
                                // calls.
                                PipeStateChange(true);

                                // Blocks this thread until reading fails, the pipe closes or
                                // KeepAlive is cleared.
                                ReceiveLoop();

                                PipeStateChange(false);
                            }

                            // Closing here means each pass of the outer loop starts from a new
                            // pipe handle.
                            if (!pipeHandle.IsClosed)
                            {
                                CdfLogger.TraceMessage("RedirectionManagerBase::Go : Close pipe", new object[] { });
                                UnsafeNamedPipe.ClosePipe(pipeHandle);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Failures from callbacks, event creation or stream setup land here; the
                        // pipe is closed, subscribers see the link as down, and a one-second pause
                        // precedes the next attempt.
                        CdfLogger.TraceError("RedirectionManagerBase::Go : Exception occurred", new object[] { });
                        if (pipeHandle != null && !pipeHandle.IsClosed)
                        {
                            UnsafeNamedPipe.ClosePipe(pipeHandle);
                        }
                        PipeStateChange(false);
                        Thread.Sleep(1000);
                    }
                }
            }
            else
            {
                CdfLogger.TraceError("RedirectionManagerBase::Go : Invalid channel name", new object[] { });
            }

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::Go : Exit", new object[] { });
        }

        /// <summary>
        /// This is the place where data received from the VC is processed by the Manager.
        /// Entry point for a feature manager to process data received from VC.
        /// </summary>
        protected virtual void ReceiveLoop()
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ReceiveLoop : Entry", new object[] { });

            try
            {
                // Each pass reads one framed message: a fixed 23-byte header, then exactly the
                // number of bytes it announces.
                while (KeepAlive)
                {
                    CdfLogger.TraceMessage("RedirectionManagerBase::ReceiveLoop : Attempt to read size of data from pipe", new object[] { });

                    byte[] data = ReadAsync(SizeInfoLength);
                    // ReadAsync either returns a full buffer or throws, so the length test mainly
                    // guards the case where KeepAlive was cleared while reading.
                    if (KeepAlive && data.Length == SizeInfoLength)
                    {
                        MemoryStream stm = new MemoryStream(data);
                        XmlReader reader = XmlReader.Create(stm);

                        // ReadToDescendant positions on the Size element and Read moves to its
                        // text node, so Value holds the "0x…" string.
                        if (reader.ReadToDescendant("Size") && reader.Read())
                        {
                            // Base-16 conversion accepts the 0x prefix; for example "0x0000012C"
                            // gives 300. A header of 0 makes ReadAsync return nothing and throw,
                            // which ends this loop.
                            int val = Convert.ToInt32(reader.Value, 16);

                            CdfLogger.TraceMessage("RedirectionManagerBase::ReceiveLoop : Attempt to read data ({0} bytes) from pipe", new object[] { val });

                            data = ReadAsync(val);

                            // Data read while Stop is running is dropped rather than processed.
                            if (KeepAlive)
                            {
                                CdfLogger.TraceMessage("RedirectionManagerBase::ReceiveLoop : send data ({0} bytes) for processing", new object[] { data.Length });
                                ProcessData(data);
                            }
                        }

                        stm.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Every read failure ends up here, including the deliberate zero-length exception
                // from ReadAsync; returning hands control back to Go, which reports the link down
                // and reconnects.
                CdfLogger.TraceError("RedirectionManagerBase::ReceiveLoop : Exception occurred - {0}", new object[] { ex.Message });
            }

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ReceiveLoop : Exit", new object[] { });
        }

        private readonly AsyncCallback readAsyncCallback;
        private readonly AsyncCallback writeAsyncCallback;

        /// <summary>
        /// On read complete asynchronous
        /// </summary>
        private void OnCompletedRead(IAsyncResult asyncResult)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::OnCompletedRead : Entry", new object[] { });

            // Runs on the completion thread; entering readLock waits until ReadAsync has released
            // it in Monitor.Wait, and the pulse then wakes that waiting reader.
            Monitor.Enter(asyncResult.AsyncState);
            Monitor.Pulse(asyncResult.AsyncState);
            Monitor.Exit(asyncResult.AsyncState);

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::OnCompletedRead : Exit", new object[] { });
        }

        /// <summary>
        /// On write complete asynchronous
        /// </summary>
        private void OnCompletedWrite(IAsyncResult asyncResult)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::OnCompletedWrite : Entry", new object[] { });

            try
            {
                // Completes the write started in WriteAsync; any failure is reported to the
                // subclass as the link going down.
                pipeFStream.EndWrite(asyncResult);
            }
            catch
            {
                CdfLogger.TraceError("RedirectionManagerBase::OnCompletedWrite : exception occurred while completing pipe write", new object[] { });
                PipeStateChange(false);
            }

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::OnCompletedWrite : Exit", new object[] { });
        }

        /// <summary>
        /// Read byte data from the name pipe
        /// </summary>
        /// <param name="count">length of data to read</param>
        /// <returns>Byte array with the data</returns>
        protected byte[] ReadAsync(int count)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ReadAsync : Entry (count {0})", new object[] { count });

            byte[] b;

            try
            {
                if (!pipeHandle.IsClosed)
                {
                    // The buffer has the exact requested size; the loop below keeps reading until
                    // it is full or the pipe reports end of data.
                    b = new byte[count];
                    // A pipe read may deliver fewer bytes than asked for; read on until the
                    // buffer is full.
                    int offset = 0;
                    do
                    {
                        IAsyncResult result;
                        // Holding readLock from before BeginRead until Wait releases it keeps a
                        // callback on another thread from pulsing before this thread is waiting.
                        Monitor.Enter(readLock);
                        try
                        {
                            result = pipeFStream.BeginRead(b, offset, count - offset, readAsyncCallback, readLock);
                            Monitor.Wait(readLock);
                        }
                        finally
                        {
                            Monitor.Exit(readLock);
                        }
                        try
                        {
                            // EndRead is called after the wait so the bytes actually delivered are
                            // known; for example a 300-byte request answered with 200 then 100
                            // bytes takes two passes with offset 0 and then 200.
                            int read = pipeFStream.EndRead(result);
                            // Zero bytes means the peer closed the pipe; the buffer is cleared so
                            // the loop exits and the method throws below.
                            if (read == 0)
                            {
                                b = new byte[0];
                                PipeStateChange(false);
                            }
                            offset += read;
                        }
                        catch
                        {
                            b = new byte[0];
                            PipeStateChange(false);
                        }
                    } while (b.Length > 0 && offset < count);
                }
                else
                {
                    CdfLogger.TraceError("RedirectionManagerBase::ReadAsync : closed pipe detected", new object[] { });
                    PipeStateChange(false);
                    b = new byte[0];
                }
            }
            catch
            {
                CdfLogger.TraceError("RedirectionManagerBase::ReadAsync : exception occurred while begin pipe read", new object[] { });
                PipeStateChange(false);
                b = new byte[0];
            }

            // An empty result is turned into an exception so callers never receive a partial or
            // empty message; ReceiveLoop relies on this to stop.
            if (b.Length == 0)
            {
                CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ReadAsync : received zero bytes of data; Throwing exception to end receive loop", new object[] { });
                throw new Exception("Zero Length Result Exception");
            }

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ReadAsync : Exit (count {0})", new object[] { b.Length });

            return b;
        }

        /// <summary>
        /// Write byte data to the name pipe
        /// </summary>
        /// <param name="b">Bytes to write</param>
        protected void WriteAsync(byte[] b)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::WriteAsync : Entry", new object[] { });

            try
            {
                if (!pipeHandle.IsClosed)
                {
                    // Fire-and-forget: completion is handled in OnCompletedWrite and no state is
                    // passed, so this returns before the bytes are written.
                    pipeFStream.BeginWrite(b, 0, b.Length, writeAsyncCallback, null);
                }
                else
                {
                    PipeStateChange(false);
                    CdfLogger.TraceError("RedirectionManagerBase::WriteAsync : closed pipe detected", new object[] { });
                }
            }
            catch
            {
                CdfLogger.TraceError("RedirectionManagerBase::WriteAsync : exception occurred while begin pipe write", new object[] { });
                PipeStateChange(false);
            }

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::WriteAsync : Exit", new object[] { });
        }

        /// <summary>
        /// Write byte data to the name pipe with header
        /// </summary>
        protected virtual void TransmitData(byte[] data)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::TransmitData : Entry (count {0})", new object[] { data.Length });
            // Nothing is sent once KeepAlive is cleared.
            if (KeepAlive)
            {
                // The length is padded to eight uppercase hex digits so the header is always 23
                // bytes; a 300-byte payload gives "<Size>0x0000012C</Size>".
                String header = "<Size>0x" + data.Length.ToString("X8", System.Globalization.NumberFormatInfo.InvariantInfo) + "</Size>";
                // Header and payload go out as one buffer in a single write.
                WriteAsync(System.Text.Encoding.UTF8.GetBytes(header).Concat(data).ToArray());
            }
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::TransmitData : Exit", new object[] { });
        }

        /// <summary>
        /// Called by CDM to stop the manager - release resources and so on.
        /// </summary>
        public virtual void Stop()
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::Stop : Entry", new object[] { });

            if (pipeFStream != null)
            {
                try
                {
                    // Closing the stream ends the current connection so reads on it fail; clearing
                    // KeepAlive below stops Go and ReceiveLoop at their next check.
                    pipeFStream.Close();
                }
                catch (Exception)
                {
                    CdfLogger.TraceError("RedirectionManagerBase::Stop : exception occurred while closing the pipe", new object[] { });
                }
            }

            PipeStateChange(false);
            KeepAlive = false;

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::Stop : Exit", new object[] { });
        }

        #endregion



        #region Callbacks

        /// <summary>
        /// Callback for data read from the name pipe
        /// </summary>
        protected abstract void ProcessData(byte[] data);

        /// <summary>
        /// Callback for the state change action for the named pipe
        /// </summary>
        protected abstract void PipeStateChange(bool newActiveState);

        #endregion



        #region Popup Message Support


        /// <summary>
        /// Wrapper for the MessageBox.Show method
        /// </summary>
        /// <param name="owner">Parent window for the message box</param>
        /// <param name="text">Text to be displayed in the Message box</param> 
        /// <param name="caption">Caption for the message box</param>
        /// <param name="buttons">Buttons for the message box</param>
        /// <param name="icon">Icon to be displayed on the message box</param>
        protected void ShowPopup(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ShowPopup : Entry ({0})", new object[] { text });

            if (SessionId != -1)
            {
                CdfLogger.TraceMessage("RedirectionManagerBase::ShowPopup : not using desktop viewer, turn modal mode on", new object[] { });
                if (interopCallbacks != null && interopCallbacks.StartOrEndSeamlessModalMode != null)
                {
                    interopCallbacks.StartOrEndSeamlessModalMode(SessionId, true);
                }
            }

            // Subscribers see the manager as inactive while the message box blocks, and active
            // again afterwards, whatever isActive was before the call.
            isActive = false;
            OnStatusActiveChanged();

            // MessageBox.Show blocks this thread until the user closes the box.
            MessageBox.Show(owner, text, caption, buttons, icon);

            isActive = true;
            OnStatusActiveChanged();

            if (SessionId != -1)
            {
                CdfLogger.TraceMessage("RedirectionManagerBase::ShowPopup : not using desktop viewer, turn modal mode off", new object[] { });
                if (interopCallbacks != null && interopCallbacks.StartOrEndSeamlessModalMode != null)
                {
                    interopCallbacks.StartOrEndSeamlessModalMode(SessionId, false);
                }
            }

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ShowPopup : Exit", new object[] { });
        }

        /// <summary>
        /// Wrapper for the MessageBox.Show method
        /// </summary>
        /// <param name="owner">Parent window for the message box</param>
        /// <param name="text">Text to be displayed in the Message box</param> 
        /// <param name="caption">Caption for the message box</param>
        /// <param name="buttons">Buttons for the message box</param>
        /// <param name="icon">Icon to be displayed on the message box</param>
        protected DialogResult  ShowDialog(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ShowPopup : Entry ({0})", new object[] { text });

            if (SessionId != -1)
            {
                CdfLogger.TraceMessage("RedirectionManagerBase::ShowPopup : not using desktop viewer, turn modal mode on", new object[] { });
                if (interopCallbacks != null && interopCallbacks.StartOrEndSeamlessModalMode != null)
                {
                    interopCallbacks.StartOrEndSeamlessModalMode(SessionId, true);
                }
            }

            // Same sequence as ShowPopup, but the button the user chose is returned to the caller.
            isActive = false;
            OnStatusActiveChanged();

            DialogResult diagResult=MessageBox.Show(owner, text, caption, buttons, icon);

            isActive = true;
            OnStatusActiveChanged();

            if (SessionId != -1)
            {
                CdfLogger.TraceMessage("RedirectionManagerBase::ShowPopup : not using desktop viewer, turn modal mode off", new object[] { });
                if (interopCallbacks != null && interopCallbacks.StartOrEndSeamlessModalMode != null)
                {
                    interopCallbacks.StartOrEndSeamlessModalMode(SessionId, false);
                }
            }

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ShowPopup : Exit", new object[] { });

            return diagResult;
        }
        #endregion

        #region Event callbacks Notify


        /// <summary>
        /// Triggers handler calls that are registered to the StatusActiveChanged event
        /// </summary>
        protected void OnStatusActiveChanged()
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::OnStatusActiveChanged : Entry", new object[] { });
            // Handlers receive the session id given to the constructor; with no subscribers
            // nothing happens.
            if (StatusActiveChanged != null)
            {
                StatusActiveChanged(sessionId);
            }
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::OnStatusActiveChanged : Exit", new object[] { });
        }

        /// <summary>
        /// Triggers handler calls that are registered to the Stopped event
        /// </summary>
        protected void OnStopped()
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::OnStopped : Entry", new object[] { });
            if (Stopped != null)
            {
                Stopped(sessionId);
            }
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::OnStopped : Exit", new object[] { });
        }

        #endregion


        #region RUNTIME RESOURCES


        /// <summary>
        /// Overridable Dispose method from IDisposable Interface. Should be implemented by
        /// inheriting classes.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::Dispose(bool) : Entry (disposing {0})", new object[] { disposing });

            // The stream is disposed here; Go closes the pipe handle itself at the end of each
            // connection.
            if (pipeFStream != null) pipeFStream.Dispose();

            if (evtHandleSessionRedirManagerRunning != null)
            {
                // Closing this handle drops this process's reference to the named event, so once
                // no other handle to it remains, a later instance can create it again and run.
                evtHandleSessionRedirManagerRunning.Close();
                evtHandleSessionRedirManagerRunning = null;
            }

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::Dispose(bool) : Exit", new object[] { });
        }

        /// <summary>
        /// IDisposable implementation method from IDisposable Interface. Should be implemented by
        /// inheriting classes.
        /// </summary>
        public virtual void Dispose()
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::Dispose() : Entry", new object[] { });
            Dispose(true);
            // Dispose(true) has already released the stream and event, so a finalizer has nothing
            // left to do.
            GC.SuppressFinalize(this);
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::Dispose() : Exit", new object[] { });
        }



        #endregion



    }
}
