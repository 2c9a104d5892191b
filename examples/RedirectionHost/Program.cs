// The native session client's part for the redirection manager library: it creates the
// Controller, hands it the five host callbacks, keeps per session the settings that the callback
// managers hand it, and reads typed commands on standard input.
//
//   add <session> <category> [native]     remove <session> <category>     removeall
//   store <session> <category> <value>    retrieve <session> <category>   quit
//
// "native" registers the callbacks as function pointers, as the native client does. No virtual
// channel driver exists here, so GetGlobalChannelNumber answers 0 and the channel managers wait.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Controller;
using Obrotro.RedirectionManager.Manager.ArtificialMonitorLayout;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.RedirectionManager.Manager.Display;
using Obrotro.RedirectionManager.Manager.Input;
using Obrotro.RedirectionManager.Manager.LocalIME;
using Obrotro.RedirectionManager.Manager.Security;
using Obrotro.RedirectionManager.Manager.Usb;
using Obrotro.RedirectionManager.Manager.WC;

namespace RedirectionHost
{
    public class Host
    {
        /// <summary>The window of the client, handed to Initialize.</summary>
        public static readonly IntPtr ClientWindow = new IntPtr(0x1000);

        private readonly Controller controller = new Controller();
        private readonly Dictionary<string, object> stored = new Dictionary<string, object>();
        private readonly List<Delegate> pinned = new List<Delegate>();
        private readonly TextWriter output;

        public Host(TextWriter output)
        {
            this.output = output;
            var callbacks = new InteropCallback();
            callbacks.RegisterCallback(InteropCallbackFunction.GetGlobalChannelNumber,
                new InteropCallback.Delegate_for_GetGlobalChannelNumber((session, channel) => 0));
            callbacks.RegisterCallback(InteropCallbackFunction.CreateChannelComms,
                new InteropCallback.Delegate_for_CreateChannelComms((session, channel, pipe) => false));
            callbacks.RegisterCallback(InteropCallbackFunction.WaitForUIShowup,
                new InteropCallback.Delegate_for_WaitForUIShowup(session => true));
            callbacks.RegisterCallback(InteropCallbackFunction.StartOrEndSeamlessModalMode,
                new InteropCallback.Delegate_for_StartOrEndSeamlessModalMode((session, start) => true));
            callbacks.RegisterCallback(InteropCallbackFunction.GetSessionMainWindow,
                new InteropCallback.Delegate_for_GetSessionMainWindow(SessionWindow));
            controller.Initialize(callbacks, ClientWindow);
        }

        public Controller Controller => controller;

        /// <summary>The main window of a session, as the client reports it.</summary>
        public static long SessionWindow(int session) => 0x20000 + session;

        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null && Execute(line))
            {
            }
        }

        /// <summary>Runs one command; false once the command is quit.</summary>
        public bool Execute(string line)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return true;
            try
            {
                switch (words[0])
                {
                    case "quit":
                        controller.RemoveAll();
                        return false;
                    case "removeall":
                        controller.RemoveAll();
                        output.WriteLine("removed all managers");
                        break;
                    case "add":
                        Add(int.Parse(words[1]), Category(words[2]), words.Length > 3 && words[3] == "native");
                        break;
                    case "remove":
                        controller.RemoveManager(int.Parse(words[1]), Category(words[2]));
                        output.WriteLine("removed");
                        break;
                    case "store":
                        Store(int.Parse(words[1]), Category(words[2]), string.Join(" ", words.Skip(3)));
                        break;
                    case "retrieve":
                        output.WriteLine(Describe(((dynamic)Manager(int.Parse(words[1]), Category(words[2]))).RetrieveSettings()));
                        break;
                    default:
                        output.WriteLine("error: unknown command " + words[0]);
                        break;
                }
            }
            catch (Exception e)
            {
                output.WriteLine("error: " + e.Message);
            }
            return true;
        }

        private static ManagerCategory Category(string name)
        {
            ManagerCategory category;
            if (!Enum.TryParse(name, true, out category) || !Enum.IsDefined(typeof(ManagerCategory), category))
                throw new ArgumentException("unknown category " + name);
            return category;
        }

        private IManager Manager(int session, ManagerCategory category)
        {
            IManager manager = controller.GetManager(session, category);
            if (manager == null)
                throw new InvalidOperationException("no " + category + " manager for session " + session);
            return manager;
        }

        private void Add(int session, ManagerCategory category, bool native)
        {
            IManager before = controller.GetManager(session, category);
            controller.AddManager(session, category);
            IManager manager = controller.GetManager(session, category);
            if (manager == null || manager == before)
            {
                output.WriteLine("add refused: " + (manager == null ? "no manager" : "the existing manager stays"));
                return;
            }
            Register(manager.RegisterEventHandler, manager.RegisterEventHandler, native, Events,
                new RedirectionManagerBase.Delegate_for_OnStatusChanged(
                    id => output.WriteLine("session " + id + ": " + category + " status changed, active " + manager.IsActive())),
                new RedirectionManagerBase.Delegate_for_OnStopped(id => output.WriteLine("session " + id + ": " + category + " stopped")));
            RegisterSettingsCallbacks(manager, category, native);
            output.WriteLine("added " + manager.GetType().Name + " for session " + session + ", parent window 0x" +
                ((RedirectionManagerBase)manager).Parent.Handle.ToString("x"));
        }

        private static readonly ManagerEventHandler[] Events = { ManagerEventHandler.OnStatusChanged, ManagerEventHandler.OnStopped };
        private static readonly SettingsCallbackFunction[] GetAndSet = { SettingsCallbackFunction.Get, SettingsCallbackFunction.Set };

        /// <summary>
        /// Registers the callback of each code, as a managed delegate or as a native function pointer.
        /// </summary>
        private void Register<TCode>(Action<TCode, Delegate> byDelegate, Action<TCode, IntPtr> byPointer, bool native,
            TCode[] codes, params Delegate[] callbacks)
        {
            for (int i = 0; i < codes.Length; i++)
            {
                pinned.Add(callbacks[i]);
                if (native)
                    byPointer(codes[i], Marshal.GetFunctionPointerForDelegate(callbacks[i]));
                else
                    byDelegate(codes[i], callbacks[i]);
            }
        }

        private void RegisterSettingsCallbacks(IManager manager, ManagerCategory category, bool native)
        {
            switch (manager)
            {
                case DisplayManager display:
                    Register(display.RegisterCallback, display.RegisterCallback, native, GetAndSet,
                        new DisplayManager.Delegate_for_RetrieveSettings(id => Fetch(id, category, new DisplaySettings(), (s, d) => s.Set(d), s => s.Get())),
                        new DisplayManager.Delegate_for_StoreSettings((id, s) => Keep(id, category, s.Get())));
                    break;
                case WCManager webcam:
                    Register(webcam.RegisterCallback, webcam.RegisterCallback, native, GetAndSet,
                        new WCManager.Delegate_for_RetrieveSettings(id => Fetch(id, category, new WCSettings(), (s, d) => s.Set(d), s => s.Get())),
                        new WCManager.Delegate_for_StoreSettings((id, s) => Keep(id, category, s.Get())));
                    break;
                case ArtificialMonitorLayoutManager layout:
                    Register(layout.RegisterCallback, layout.RegisterCallback, native, GetAndSet,
                        new ArtificialMonitorLayoutManager.Delegate_for_RetrieveSettings(id => Fetch(id, category, new ArtificialMonitorLayoutSettings(), (s, d) => s.Set(d), s => s.Get())),
                        new ArtificialMonitorLayoutManager.Delegate_for_StoreSettings((id, s) => Keep(id, category, s.Get())));
                    break;
                case FileAccessManager file:
                    Register(file.RegisterCallback, file.RegisterCallback, native, GetAndSet,
                        new FileAccessManager.Delegate_for_RetrieveSettings(id => FetchAccess(id, category)),
                        new FileAccessManager.Delegate_for_StoreSettings((id, s) => Keep(id, category, s.GetAbsoluteValue())));
                    break;
                case AudioAccessManager audio:
                    Register(audio.RegisterCallback, audio.RegisterCallback, native, GetAndSet,
                        new AudioAccessManager.Delegate_for_RetrieveSettings(id => FetchAccess(id, category)),
                        new AudioAccessManager.Delegate_for_StoreSettings((id, s) => Keep(id, category, s.GetAbsoluteValue())));
                    break;
                case TWAINAccessManager twain:
                    Register(twain.RegisterCallback, twain.RegisterCallback, native, GetAndSet,
                        new TWAINAccessManager.Delegate_for_RetrieveSettings(id => FetchAccess(id, category)),
                        new TWAINAccessManager.Delegate_for_StoreSettings((id, s) => Keep(id, category, s.GetAbsoluteValue())));
                    break;
            }
        }

        private static string Key(int session, ManagerCategory category) => session + "/" + category;

        /// <summary>Set callback: keeps a copy of the settings data, as the native side's store.</summary>
        private bool Keep(int session, ManagerCategory category, object data)
        {
            lock (stored)
                stored[Key(session, category)] = data;
            return true;
        }

        /// <summary>Get callback: a new settings object filled with the kept data, or its defaults.</summary>
        private TSettings Fetch<TSettings, TData>(int session, ManagerCategory category, TSettings settings,
            Action<TSettings, TData> set, Func<TSettings, TData> get)
        {
            object data;
            lock (stored)
                set(settings, stored.TryGetValue(Key(session, category), out data) ? (TData)data : get(settings));
            return settings;
        }

        private IAccessSettings FetchAccess(int session, ManagerCategory category)
        {
            object value;
            lock (stored)
                return stored.TryGetValue(Key(session, category), out value) ? new AccessSettings((int)value) : new AccessSettings();
        }

        private void Store(int session, ManagerCategory category, string value)
        {
            object settings;
            switch (category)
            {
                case ManagerCategory.Display:
                    var display = new DisplaySettings();
                    display.Set(new DisplaySettingsData { displayMode = ParseEnum<DisplayMode>(value) });
                    settings = display;
                    break;
                case ManagerCategory.WC:
                    string[] parts = value.Split('@');
                    var webcam = new WCSettings();
                    webcam.Set(new WCSettingsData { DefWebCamName = parts[0], ServerName = parts.Length > 1 ? parts[1] : "" });
                    settings = webcam;
                    break;
                case ManagerCategory.ArtificialMonitorLayout:
                    settings = Layout(int.Parse(value));
                    break;
                case ManagerCategory.LocalIME:
                    settings = new LocalIMESettings { FeatureState = ParseEnum<LocalIMEMode>(value) };
                    break;
                case ManagerCategory.Input:
                    settings = new InputSettings { EnableRelativeMouse = bool.Parse(value) };
                    break;
                case ManagerCategory.USB:
                    string[] actions = value.Split(',');
                    settings = new UsbSettings { NewDevices = ParseEnum<UsbInsertionAction>(actions[0]),
                        ExistingDevices = ParseEnum<UsbInsertionAction>(actions[actions.Length - 1]) };
                    break;
                default:
                    settings = new AccessSettings(int.Parse(value));
                    break;
            }
            bool result = ((dynamic)Manager(session, category)).StoreSettings((dynamic)settings);
            output.WriteLine("StoreSettings returned " + result);
        }

        /// <summary>Monitors of equal width side by side across the unit square; one is OneMonitor.</summary>
        private static ArtificialMonitorLayoutSettings Layout(int count)
        {
            if (count < 1)
                throw new FormatException("a layout has at least one monitor");
            var layout = new ArtificialMonitorLayoutSettings();
            if (count > 1)
            {
                var monitors = Enumerable.Range(0, count)
                    .Select(i => new ArtificialMonitor(new RectangleF((float)i / count, 0.0F, 1.0F / count, 1.0F), 100.0F)).ToArray();
                layout.Set(new ArtificialMonitorLayoutSettingsData { ArtificialMonitorLayout = new ArtificialMonitorLayout(monitors, 0, true) });
            }
            return layout;
        }

        private static T ParseEnum<T>(string value)
        {
            if (!Enum.IsDefined(typeof(T), value))
                throw new FormatException("malformed value " + value);
            return (T)Enum.Parse(typeof(T), value);
        }

        private static string Describe(object settings)
        {
            switch (settings)
            {
                case IDisplaySettings display:
                    return "display mode " + display.Get().displayMode;
                case IWCSettings webcam:
                    return "webcam " + webcam.Get().DefWebCamName + " on server " + webcam.Get().ServerName;
                case IArtificialMonitorLayoutSettings layout:
                    var data = layout.Get().ArtificialMonitorLayout;
                    return "layout of " + data.ArtificialMonitorCount + " monitor(s), primary " + data.PrimaryMonitor + ", set " + data.SetLayout;
                case AccessSettings access:
                    return "access value " + access.GetAbsoluteValue() + ", " + access.securitySetting + ", enabled " + access.Enabled +
                        ", remember " + access.Remember + ", allow persist " + access.AllowPerisit;
                case LocalIMESettings ime:
                    return "IME mode " + ime.FeatureState + ", learn more '" + ime.LearnMoreURL + "', page shown " + ime.IsIMEPageShown;
                case InputSettings input:
                    return "relative mouse host " + input.HostSupported + ", feature " + input.FeatureSupported + ", enabled " + input.EnableRelativeMouse;
                case UsbSettings usb:
                    return "USB new devices " + UsbSettings.ToString(usb.NewDevices) + ", existing devices " + UsbSettings.ToString(usb.ExistingDevices);
                default:
                    return "no settings";
            }
        }
    }

    public static class Program
    {
        public static int Main()
        {
            new Host(Console.Out).Run(Console.In);
            return 0;
        }
    }
}
