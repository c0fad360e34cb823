/*
 * Tests VsaController through its single shared instance, so state left by one test carries into
 * the next. Tests that connect therefore first write the VSA version to the registry and
 * disconnect at the end. The tests check the version and licence checks on connect, the drop of a
 * second connection, and Start and Stop. They also check sample handling, the pushed user input
 * settings, disconnect and dispose, and the over-sampling setting.
 */
namespace Agilent.BasebandStudio.N5120.Internal.VSA.Tests
{
    using System;
    using Agilent.BasebandStudio.N5101A;
    using Agilent.BasebandStudio.N5103.CommonUtilities;
    using Agilent.BasebandStudio.N5103.Hardware;
    using Agilent.Vsa.Instrument;
    using Microsoft.Win32;
    using Xunit;

    /// <summary>
    /// VsaController is a singleton: each test sets the VSA version it needs and ends disconnected.
    /// </summary>
    public class VsaControllerTests
    {
        private static void SetVsaVersion(string pVersion)
        {
            // Writing under LocalMachine needs rights to change that registry hive.
            RegistryKey setup = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Agilent\\VSA\\Setup");
            if (pVersion == null)
            {
                // Passing false makes a missing value no error, so clearing twice in a row does
                // not throw.
                setup.DeleteValue("Version", false);
            }
            else
            {
                setup.SetValue("Version", pVersion);
            }
            setup.Close();
        }

        /// <summary>
        /// Leaves the shared controller connected with a version that passes the check; callers
        /// must disconnect it themselves.
        /// </summary>
        private static VsaController Connected()
        {
            SetVsaVersion("6.20.0");
            VsaController controller = VsaController.Instance;
            Assert.True(controller.ConnectToVSA());
            return controller;
        }

        [Fact]
        public void ConnectInMasterModeChecksTheVersionAndOffersTheKey()
        {
            SetVsaVersion(null);
            Exception missing = Assert.Throws<Exception>(() => VsaController.Instance.ConnectToVSA());
            // The message is matched exactly, including the newline between its two sentences.
            Assert.Equal("Run stopped.\nVSA software is not installed.", missing.Message);
            SetVsaVersion("6.1.0");
            Exception old = Assert.Throws<Exception>(() => VsaController.Instance.ConnectToVSA());
            // Version 6.1.0 is below the required 6.2, so it is refused as too old.
            Assert.Contains("requires version 6.2 or greater", old.Message);

            VsaController controller = Connected();
            Application app = Application.LastCreated;
            Assert.True(controller.IsConnected);
            Assert.True(app.IsConnected);
            // A connect without a window handle connects the application with handle 0.
            Assert.Equal(0, app.WinHandle);
            Assert.Equal("USR::N5120", app.Measurement.Hardware.Address(Hardware.ModuleType.Default, 1));
            int handle = SystemAPI.GetModuleHandle("Agilent.BasebandStudio.N5120.Internal.VSA.dll");
            Assert.NotEqual(0, handle);
            // The key is built as UserInput=, then the process id, then the base address of this
            // library as a 32-bit handle, then the key text, joined by commas.
            Assert.Equal("UserInput=" + SystemAPI.GetCurrentProcessId() + "," + handle + ",YOUR_VSA_USERINPUT_LICENSE_KEY", app.License.Key);
            // The key is set, yet the user input still reads as disabled.
            Assert.False(app.Measurement.Inputs.UserInput.Enabled);
            controller.DisconnectFromVSA();
        }

        [Fact]
        public void SecondConnectionFromTheVsaIsDroppedAndItsHandleKept()
        {
            VsaController controller = Connected();
            Application app = Application.LastCreated;
            // A second connect while connected returns true and records the new handle on the
            // controller only. It makes no new application and leaves the existing one's handle at
            // 0.
            Assert.True(controller.ConnectToVSA(4242));
            Assert.Equal(4242, controller.WinHandle);
            Assert.Same(app, Application.LastCreated);
            Assert.Equal(0, app.WinHandle);
            controller.DisconnectFromVSA();
        }

        [Fact]
        public void StartSetsTheInputToHardwareAndStopPauses()
        {
            VsaController controller = Connected();
            Measurement measurement = Application.LastCreated.Measurement;
            measurement.Inputs.DataFrom = Inputs.DataFromType.Recording;
            controller.Start();
            Assert.Equal(Inputs.DataFromType.Hardware, measurement.Inputs.DataFrom);
            Assert.True(measurement.IsRunning);
            Assert.True(controller.IsRunning);
            controller.Stop();
            Assert.False(measurement.IsRunning);
            Assert.False(controller.IsRunning);
            controller.DisconnectFromVSA();
        }

        [Fact]
        public void ProcessDataBuffersSamplesAndStopsTheCapture()
        {
            VsaController controller = VsaController.Instance;
            HgController hardware = new HgController();
            hardware.EnableCaptureSource = true;
            controller.SetHardwareSystem(hardware);
            // Offset 2 skips the two bytes of 9, and the length of 8 bytes gives four 16-bit
            // samples: 1, 2, 3 and 4. No VSA connection is needed for this.
            controller.ProcessData(new StreamingBuffer(new byte[] { 9, 9, 1, 0, 2, 0, 3, 0, 4, 0 }, 2, 8));
            Assert.False(controller.ReadyForData);
            // Handling the data turns the hardware's capture source off and leaves the controller
            // not ready for more data.
            Assert.False(hardware.EnableCaptureSource);
        }

        [Fact]
        public void UpdateVsaSettingsPushesTheUserInputSettings()
        {
            VsaController controller = Connected();
            Measurement measurement = Application.LastCreated.Measurement;
            UserInput ui = measurement.Inputs.UserInput;
            // These three values are set to something other than what the update writes, so the
            // asserts below show that they were overwritten.
            ui.AcqStatus = UserInput.UserInputAcqStatusType.Complete;
            ui.ContinuousCapable = true;
            measurement.Frequency.Center = 2e9;
            controller.UpdateVSASettings();
            Assert.True(ui.IsChirp);
            Assert.Equal(1e9, ui.Center);
            Assert.Equal(7.68e6, ui.SampleRate);
            Assert.True(ui.TriggeredCapable);
            Assert.False(ui.ContinuousCapable);
            // 16777216 is 2 to the power 24.
            Assert.Equal(16777216.0, ui.MaxCaptureSize);
            Assert.Equal(1.0, ui.Range);
            Assert.Equal(UserInput.UserInputAcqStatusType.Live, ui.AcqStatus);
            Assert.True(measurement.UpdateEnable);
            Assert.Equal(1e9, measurement.Frequency.Center);
            // A centre of 1.003e9 survives the second update unchanged, whereas 2e9 above was
            // replaced by 1e9.
            measurement.Frequency.Center = 1.003e9;
            controller.UpdateVSASettings();
            Assert.Equal(1.003e9, measurement.Frequency.Center);
            controller.DisconnectFromVSA();
        }

        [Fact]
        public void DisconnectAndDisposeCloseTheVsa()
        {
            VsaController controller = Connected();
            Application first = Application.LastCreated;
            controller.DisconnectFromVSA();
            Assert.False(controller.IsConnected);
            // Disconnecting also resets the controller's recorded window handle to 0.
            Assert.Equal(0, controller.WinHandle);
            Assert.False(first.IsConnected);
            Connected();
            Application second = Application.LastCreated;
            // Reconnecting after a disconnect creates a fresh application instead of reusing the
            // closed one.
            Assert.NotSame(first, second);
            controller.Dispose();
            Assert.False(controller.IsConnected);
            Assert.False(second.IsConnected);
        }

        [Fact]
        public void OverSamplingRatioIsTwoUpToThreeElseFour()
        {
            VsaController controller = VsaController.Instance;
            // Setting 3 reads back as 2, while setting 4 reads back as 4.
            controller.OverSamplingRatio = 3;
            Assert.Equal(2, controller.OverSamplingRatio);
            controller.OverSamplingRatio = 4;
            Assert.Equal(4, controller.OverSamplingRatio);
        }
    }
}
