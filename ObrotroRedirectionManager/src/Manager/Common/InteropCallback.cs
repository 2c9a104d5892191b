/*
 * Collects the host-side callbacks that the redirection managers receive in their constructors,
 * each taking the session's unique id as its first argument. The host registers each one by code,
 * either as a native function pointer or as a ready-made delegate. A native pointer is first
 * wrapped in the delegate type listed for that code. Both routes end by assigning one of the five
 * public fields. A field stays null until its code has been registered, and a later registration
 * for the same code replaces the earlier one.
 */
using System;

namespace Obrotro.RedirectionManager.Manager.Common
{
    [System.Runtime.InteropServices.GuidAttribute("e5a04dab-5d65-448f-b919-79f108f05182")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class InteropCallback : COM.IInteropCallback
    {
        /// <summary>
        /// Each delegate type fixes the signature the marshaller uses when wrapping a native
        /// pointer. A native function registered under a code must have exactly the matching
        /// parameters and return type.
        /// </summary>
        public delegate int     Delegate_for_GetGlobalChannelNumber(int sessionUniqueId, string channelName);
        public delegate bool    Delegate_for_CreateChannelComms(int sessionUniqueId, string channelName, string pipeName);
        public delegate bool    Delegate_for_WaitForUIShowup(int sessionUniqueId);
        public delegate bool    Delegate_for_StartOrEndSeamlessModalMode(int sessionUniqueId, bool start);
        public delegate long    Delegate_for_GetSessionMainWindow(int sessionUniqueId);

        /// <summary>
        /// Null until registered, so anything invoking these fields must run after the host has
        /// supplied the callback.
        /// </summary>
        public Delegate_for_GetGlobalChannelNumber      GetGlobalChannelNumber = null;
        public Delegate_for_CreateChannelComms          CreateChannelComms = null;
        public Delegate_for_WaitForUIShowup             WaitForUIShowup = null;
        public Delegate_for_StartOrEndSeamlessModalMode StartOrEndSeamlessModalMode = null;
        public Delegate_for_GetSessionMainWindow        GetSessionMainWindow = null;

        public void RegisterCallback(COM.InteropCallbackFunction code, IntPtr ptrNativeFunction)
        {
            System.Type callbackType = null;

            // There is no default branch, so a code not listed here leaves callbackType null for
            // the marshal call below.
            switch (code)
            {
                case COM.InteropCallbackFunction.GetGlobalChannelNumber:
                    callbackType = typeof(Delegate_for_GetGlobalChannelNumber);
                    break;
                case COM.InteropCallbackFunction.CreateChannelComms:
                    callbackType = typeof(Delegate_for_CreateChannelComms);
                    break;
                case COM.InteropCallbackFunction.WaitForUIShowup:
                    callbackType = typeof(Delegate_for_WaitForUIShowup);
                    break;
                case COM.InteropCallbackFunction.StartOrEndSeamlessModalMode:
                    callbackType = typeof(Delegate_for_StartOrEndSeamlessModalMode);
                    break;
                case COM.InteropCallbackFunction.GetSessionMainWindow:
                    callbackType = typeof(Delegate_for_GetSessionMainWindow);
                    break;
            }

            RegisterCallback(code, System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, callbackType));
        }

        public void RegisterCallback(COM.InteropCallbackFunction code, System.Delegate method)
        {
            // Each cast requires the delegate to be of the exact type paired with the code. Any
            // other delegate type throws InvalidCastException and leaves the field unchanged.
            // Unlisted codes store nothing.
            switch (code)
            {
                case COM.InteropCallbackFunction.GetGlobalChannelNumber:
                    GetGlobalChannelNumber = (Delegate_for_GetGlobalChannelNumber)method;
                    break;
                case COM.InteropCallbackFunction.CreateChannelComms:
                    CreateChannelComms = (Delegate_for_CreateChannelComms)method;
                    break;
                case COM.InteropCallbackFunction.WaitForUIShowup:
                    WaitForUIShowup = (Delegate_for_WaitForUIShowup)method;
                    break;
                case COM.InteropCallbackFunction.StartOrEndSeamlessModalMode:
                    StartOrEndSeamlessModalMode = (Delegate_for_StartOrEndSeamlessModalMode)method;
                    break;
                case COM.InteropCallbackFunction.GetSessionMainWindow:
                    GetSessionMainWindow = (Delegate_for_GetSessionMainWindow)method;
                    break;
            }
        }
    }
}
