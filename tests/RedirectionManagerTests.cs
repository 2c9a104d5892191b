/*
 * Drives the redirection manager by sending command strings to a Host, which writes its replies to
 * a StringWriter. Each test then checks that text and the managers held by the host's Controller.
 * xUnit builds a new instance per test, so each test gets its own Host and ends by sending "quit"
 * from Dispose. Run empties the shared writer first, so its result holds only the replies to the
 * commands passed in that call. Commands take a verb, a session id and a category, then an
 * optional value or the word native.
 */
using System;
using System.Diagnostics;
using System.IO;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Controller;
using Obrotro.RedirectionManager.Manager.Security;
using Obrotro.RedirectionManager.Manager.Usb;
using RedirectionHost;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The redirection manager through the real Controller, joined as the example host joins it.
    /// </summary>
    public class RedirectionManagerTests : IDisposable
    {
        /// <summary>
        /// Single sink for everything the host prints; it is handed to the Host once, so Run clears
        /// it rather than replacing it.
        /// </summary>
        private readonly StringWriter output = new StringWriter();
        private readonly Host host;

        public RedirectionManagerTests()
        {
            host = new Host(output);
        }

        public void Dispose()
        {
            // Shuts the host down through its own command path after every test, since xUnit
            // disposes each test instance.
            host.Execute("quit");
        }

        private string Run(params string[] commands)
        {
            // Clearing the builder keeps the writer the Host already holds; a new StringWriter
            // would not receive the host's output.
            output.GetStringBuilder().Clear();
            foreach (string command in commands)
                host.Execute(command);
            return output.ToString();
        }

        [Fact]
        public void ControllerAddsGetsAndRemovesAManagerOfEveryCategory()
        {
            // Every ManagerCategory value is added to session 10, and each reply must name that
            // session and the parent window the test expects for it.
            foreach (ManagerCategory category in Enum.GetValues(typeof(ManagerCategory)))
            {
                Assert.Contains("for session 10, parent window 0x2000a", Run("add 10 " + category));
                Assert.NotNull(host.Controller.GetManager(10, category));
            }
            // Session -1 expects a different parent window; its Display manager later shows that
            // removals in session 10 leave other sessions alone.
            Assert.Contains("parent window 0x1000", Run("add -1 Display"));

            IManager usb = host.Controller.GetManager(10, ManagerCategory.USB);
            // A second add for an existing session and category must keep the first instance,
            // checked by reference with Assert.Same.
            Assert.Contains("the existing manager stays", Run("add 10 USB"));
            Assert.Same(usb, host.Controller.GetManager(10, ManagerCategory.USB));

            Run("remove 10 Display");
            Assert.Null(host.Controller.GetManager(10, ManagerCategory.Display));
            Assert.NotNull(host.Controller.GetManager(-1, ManagerCategory.Display));

            // removeall must clear every session, including -1.
            Run("removeall");
            Assert.Null(host.Controller.GetManager(10, ManagerCategory.USB));
            Assert.Null(host.Controller.GetManager(-1, ManagerCategory.Display));
        }

        [Fact]
        public void DisplayWebcamAndLayoutSettingsReachTheHostCallbacksOfTheirSession()
        {
            // Sessions 21 and 22 get the same categories with native on alternating sessions, so
            // each retrieve shows which session's settings came back.
            Run("add 21 WC", "add 22 WC native", "add 21 ArtificialMonitorLayout native", "add 22 ArtificialMonitorLayout",
                "add 21 Display native", "add 22 Display");

            // Assert.Equal on the whole text pins a store to exactly one line of output.
            Assert.Equal("StoreSettings returned True" + Environment.NewLine, Run("store 21 WC front@alpha"));
            Run("store 22 WC rear@beta", "store 21 ArtificialMonitorLayout 3", "store 22 Display ActualSize");

            string text = Run("retrieve 21 WC", "retrieve 22 WC", "retrieve 21 ArtificialMonitorLayout",
                "retrieve 22 ArtificialMonitorLayout", "retrieve 21 Display", "retrieve 22 Display");
            // Splitting on NewLine leaves a final empty string because the last reply ends with a
            // line break. Session 22's layout was never stored, so it expects 1 monitor with set
            // False, and both Display retrieves expect ActualSize.
            Assert.Equal(new[] { "webcam front on server alpha", "webcam rear on server beta",
                "layout of 3 monitor(s), primary 0, set True", "layout of 1 monitor(s), primary 0, set False",
                "display mode ActualSize", "display mode ActualSize", "" }, text.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
        }

        [Fact]
        public void AccessSettingsTravelPackedThroughTheHostCallbacks()
        {
            // Session 32's FileAccess is added but never stored, so its retrieve shows the
            // defaults.
            Run("add 31 FileAccess", "add 32 FileAccess native", "add 31 AudioAccess native", "add 31 TWAINAccess");
            Run("store 31 FileAccess 13", "store 31 AudioAccess 2", "store 31 TWAINAccess 24");

            // The printed access value differs from the number stored: 13 reads back as 5 with
            // Read, and 24 as 0 with Prompt. Trim drops the trailing line break.
            Assert.Equal("access value 5, Read, enabled True, remember True, allow persist True", Run("retrieve 31 FileAccess").Trim());
            Assert.Equal("access value 3, None, enabled False, remember False, allow persist False", Run("retrieve 32 FileAccess").Trim());
            Assert.Equal("access value 2, Read_Write, enabled True, remember False, allow persist True", Run("retrieve 31 AudioAccess").Trim());
            Assert.Equal("access value 0, Prompt, enabled True, remember False, allow persist True", Run("retrieve 31 TWAINAccess").Trim());
        }

        [Fact]
        public void ChannelManagersRunInactiveAndStopWithinTheJoin()
        {
            Run("add 41 LocalIME", "add 41 Input", "add 41 USB");
            var usb = (UsbManager)host.Controller.GetManager(41, ManagerCategory.USB);
            // The USB manager is expected to be inactive. Its queries return null or false, and it
            // refuses settings along with LocalIME, while Input accepts its store.
            Assert.False(usb.IsActive());
            Assert.Null(usb.ListDevices());
            Assert.Null(usb.GetInsertList());
            Assert.False(usb.AreDevicesAttached());
            Assert.Contains("StoreSettings returned False", Run("store 41 USB Always,Ask"));
            Assert.Contains("StoreSettings returned False", Run("store 41 LocalIME Off"));
            Assert.Contains("StoreSettings returned True", Run("store 41 Input true"));
            // The refused stores leave USB at Ignore for both actions and LocalIME at its default
            // mode.
            Assert.Contains("USB new devices Ignore, existing devices Ignore", Run("retrieve 41 USB"));
            Assert.Contains("IME mode Off, learn more '', page shown 0", Run("retrieve 41 LocalIME"));

            foreach (string category in new[] { "USB", "LocalIME", "Input" })
            {
                // Each removal must return within 1500 ms, so stopping a channel manager cannot
                // wait out a long timeout.
                var watch = Stopwatch.StartNew();
                string text = Run("remove 41 " + category);
                Assert.True(watch.ElapsedMilliseconds < 1500, category + " took " + watch.ElapsedMilliseconds + " ms");
                // Only USB and LocalIME are expected to print a change to inactive and a stopped
                // line for session 41; Input is left out of this check.
                if (category != "Input")
                {
                    Assert.Contains("session 41: " + category + " status changed, active False", text);
                    Assert.Contains("session 41: " + category + " stopped", text);
                }
            }
        }

        [Fact]
        public void ControllerKeysManagersBySessionAndCategory()
        {
            // (3, FileAccess), (4, AudioAccess) and (5, TWAINAccess) all hash to 0.
            Run("add 3 FileAccess", "add 4 AudioAccess", "add 5 TWAINAccess", "add 3 AudioAccess");
            // Keys must combine session and category: managers that share a hash stay apart, and
            // session 3 holds two of them.
            Assert.IsType<FileAccessManager>(host.Controller.GetManager(3, ManagerCategory.FileAccess));
            Assert.IsType<AudioAccessManager>(host.Controller.GetManager(4, ManagerCategory.AudioAccess));
            Assert.IsType<AudioAccessManager>(host.Controller.GetManager(3, ManagerCategory.AudioAccess));
            Assert.Null(host.Controller.GetManager(4, ManagerCategory.FileAccess));

            // Removing the same manager twice must be harmless and must leave session 5's manager
            // with the same hash in place.
            Run("remove 4 AudioAccess", "remove 4 AudioAccess");
            Assert.Null(host.Controller.GetManager(4, ManagerCategory.AudioAccess));
            Assert.NotNull(host.Controller.GetManager(5, ManagerCategory.TWAINAccess));

            // A Controller made directly, without a Host, must still take AddManager and RemoveAll
            // and end up empty.
            var uninitialized = new Controller();
            uninitialized.AddManager(1, ManagerCategory.Display);
            uninitialized.RemoveAll();
            Assert.Null(uninitialized.GetManager(1, ManagerCategory.Display));
        }

        [Fact]
        public void AccessSettingsPackTheirBits()
        {
            // 0x0D must read back as Remember, AllowPerisit and Read with Enabled off.
            // SetAbsoluteValue(0x12) then replaces every field.
            var settings = new AccessSettings(0x0D);
            Assert.True(settings.Remember);
            Assert.False(settings.Enabled);
            Assert.True(settings.AllowPerisit);
            Assert.Equal(AccessSettings.icoSecuritySetting.Read, settings.securitySetting);

            settings.SetAbsoluteValue(0x12);
            Assert.False(settings.AllowPerisit);
            Assert.True(settings.Enabled);
            Assert.False(settings.Remember);
            Assert.Equal(AccessSettings.icoSecuritySetting.Read_Write, settings.securitySetting);

            // After 0x12 with Remember set, the packed value must be 6, and a value of 0x20 must
            // pack back to 0.
            settings.Remember = true;
            Assert.Equal(6, settings.GetAbsoluteValue());
            Assert.Equal(0, new AccessSettings(0x20).GetAbsoluteValue());
        }

        [Fact]
        public void UsbSettingsAndDevicesConvertTheirText()
        {
            // Action names match without regard to case, and ToString output must parse back to
            // the same action. Text naming no action, even a number, falls back to Ask.
            Assert.Equal(UsbInsertionAction.Always, UsbSettings.FromString("always"));
            Assert.Equal(UsbInsertionAction.Ignore, UsbSettings.FromString(UsbSettings.ToString(UsbInsertionAction.Ignore)));
            Assert.Equal(UsbInsertionAction.Ask, UsbSettings.FromString("sometimes"));
            Assert.Equal(UsbInsertionAction.Ask, UsbSettings.FromString("7"));

            // Any status text other than ThisSession, including an empty string, maps to Other.
            Assert.Equal(UsbDeviceConnectionStatus.ThisSession, UsbDevice.FromString("ThisSession"));
            Assert.Equal(UsbDeviceConnectionStatus.Other, UsbDevice.FromString("OtherSession"));
            Assert.Equal(UsbDeviceConnectionStatus.Other, UsbDevice.FromString(""));
        }
    }
}
