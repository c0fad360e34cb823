/*
 * Connects one shared controller to the VSA application through its automation interface and feeds
 * it sample blocks from the capture hardware as the VSA user input. ConnectToVSA creates or
 * attaches to the application, licenses and configures the user input, subscribes to status and
 * user-change events, and prepares a worker thread plus an auto-reset event. A positive
 * DataAcqStart status starts the worker, and each MeasStart status releases it once to run
 * FeedDataToVSA, which pulls samples through GetVSAData. GetVSAData and ProcessData share a
 * one-block Int16 buffer: GetVSAData raises ReadyForData and waits when it runs short, and
 * ProcessData fills the buffer only while it is marked empty. Negative Visible or DataAcqStart
 * events, Stop and DisconnectFromVSA clear the worker's run flag, and the disconnect paths also
 * tear the connection down.
 */
namespace Agilent.BasebandStudio.N5120.Internal.VSA
{
	using System;
	using System.IO;
	using dig = Agilent.BasebandStudio.N5101A;
	using Agilent.Vsa.Instrument;
    using Agilent.BasebandStudio.N5101A;
    using Microsoft.Win32;
    using Agilent.BasebandStudio.N5103.CommonUtilities;

    #region Definitions for handler numbers

    /// <summary>
    /// Each member is a distinct single bit, so several settings can be combined with | into one
    /// uint mask and tested with &amp;.
    /// </summary>
    public enum SettingsChangeDefinition : uint
    {
        CaptureMethod = 0x00000001,
        CaptureLength = 0x00000002,
        CaptureSampleRate = 0x00000004,
        AnalysisSampleRate = 0x00000008,
        LockSampleRates = 0x00000010,
        ClockDetected = 0x00000020,
        CenterFrequency = 0x00000040,
        TriggerType = 0x00000080,
        TriggerValue = 0x00000100,
        TriggerDelay = 0x00000200,
        TriggerHoldOff = 0x00000400,
        TriggerPosition = 0x00000800,
        WaveFormDestination = 0x00001000,
        WaveFormFile = 0x00002000
    }

    /// <summary>
    /// Signal types
    /// </summary>
    public enum SignalTypes
    {
        IQ,
        IF_16bit,
        IF_32bit
    }

    /// <summary>
    /// Trigger types
    /// </summary>
    public enum TriggerTypes
    {
        FreeRun,
        ExtDSIM,
        ExtPCI,
        Magnitude
    }

    public enum CaptureStates
    {
        Idle,
        WaitingForTrigger,
        Capturing,
        TransferringToDisk,
        Finished,
        VSAStarted,
        VSAStopped,
        DiskStarted,
        DiskStopped,
        VSAConnected,
        VSADisconnected
    }

    /// <summary>
    /// A list of the errois that cabn occurr
    /// </summary>
    public enum CaptureErrors
    {
        /// <summary>
        /// Sample clock not detected is the only positive value; every other error is negative.
        /// </summary>
        SampleClockNotDetected = 1,
        N5101AHasNoDRAMOption = -1,
        VSAConnectionFailed = -2,
        VSADisconnectionFailed = -3,
        VSALicenseError = -4,
        UnableToCreateCaptureFile = -5,
        CaptureNotLicensed = -6,
        N5102NotConnected = -7
    }

    #endregion

    public delegate void VsaCompleteHandler(object sender, EventArgs e);

    /// <summary>
    /// Single shared controller: the constructor is private, so callers obtain the object through
    /// GetInstance or Instance. The connection state, the worker thread and the sample buffer all
    /// live in this one object, so every caller shares them.
    /// </summary>
    public class VsaController : Agilent.BasebandStudio.N5103.Uplink.Destination
	{

        /// <summary>
        /// Casts 0xFF to the change-bit enum, which sets the low eight bits; ConnectToVSA assigns
        /// it as the user-change mask.
        /// </summary>
        private const UserChange.UserChangeBitsType eUserChangeAll = (Agilent.Vsa.Instrument.UserChange.UserChangeBitsType)0xFF;
		private VSAConnection mVSAInterFace;
        /// <summary>
        /// Holds the one instance created by GetInstance; DisconnectFromVSA calls Dispose on it.
        /// </summary>
        private static VsaController mVsaController;
        /// <summary>
        /// Read only by the ReadyForData getter, so SetHardwareSystem must be called before that
        /// property is read.
        /// </summary>
        private Agilent.BasebandStudio.N5103.Hardware.HgController _hgController = null;
        /// <summary>
        /// Zero selects a master-mode connection in ConnectToVSA and any other value selects slave
        /// mode; DisconnectFromVSA resets it to zero.
        /// </summary>
        private int mWinHandle = 0;
        // Related to oversampling
        private int _overSamplingRatio = 2;
         /// <summary>
         /// Output array of scaled samples returned by GetVSAData. It is reused while the requested
         /// length stays the same, so each call overwrites the array the previous call returned.
         /// </summary>
         private double[] mData;
        /// <summary>
        /// Raw 16-bit samples from the last block copied in by ProcessData.
        /// </summary>
        private short[] mtempBuffer;
        /// <summary>
        /// Samples still unread in mtempBuffer. A negative value marks the buffer as empty, and
        /// that is the only state in which ProcessData accepts a new block.
        /// </summary>
        private int mNumTempBufferAvail = -1;
        /// <summary>
        /// Read position in mtempBuffer, reset to zero whenever ProcessData loads a block.
        /// </summary>
        private int mTempIndx = 0;
        /// <summary>
        /// Set by GetVSAData when it runs short of samples and cleared by ProcessData after a block
        /// arrives; exposed through ReadyForData.
        /// </summary>
        private bool mReadyForData = false;
        private bool mIsRunning = false;
        private bool mIsConnected = false;
        private bool mVSAConnecting = false;
        private bool mGUIConnecting = false;
        /// <summary>
        /// Passed to the user input as its acquisition status each time UpdateVSASettings runs.
        /// </summary>
        private UserInput.UserInputAcqStatusType mAcqStatus = UserInput.UserInputAcqStatusType.Live;
        private double mMaxCaptSize;

        //Fix for WAIT B294
        private Status.PositiveEventHandler mPosMeasEventHandler;
        /// <summary>
        /// The handler delegates are kept in fields so that DisconnectFromVSA can unsubscribe the
        /// exact instances that ConnectToVSA added.
        /// </summary>
        private Status.NegativeEventHandler mNegMeasEventHandler;
        private UserChange.UserChangeEventHandler mChangeEventHandler;
        /// <summary>
        /// Worker that runs DataAcquireLoop. A finished Thread cannot be started again, so
        /// Status_PositiveEvent replaces it with a new one once it has stopped.
        /// </summary>
        private System.Threading.Thread mDataAcquireWorker;
        /// <summary>
        /// Auto-reset event set on each MeasStart status. Each Set releases one wait in
        /// DataAcquireLoop and then resets by itself.
        /// </summary>
        private System.Threading.AutoResetEvent mSyncMeas;
        /// <summary>
        /// Run flag for DataAcquireLoop, checked on every pass of its loop. Clearing it ends the
        /// loop within one 100 ms wait.
        /// </summary>
        private bool mDataAcquireActive = false;


        /// <summary>
        /// Creates the instance on the first call only. Later calls return the same object and
        /// ignore Winhandle, so the handle given first is the one that gets stored.
        /// </summary>
        public static VsaController GetInstance(int Winhandle)
        {
            if (mVsaController == null)
            {
                mVsaController = new VsaController(Winhandle);
                Debugger.Log("VSA Stream Instance Created for WH:" + Winhandle.ToString());
            }
            return mVsaController;
        }
        public static VsaController Instance
        {
            get
            {
                // Passes 0, so if this is the first access the controller is created with the
                // master-mode handle.
                return VsaController.GetInstance(0);
            }
        }

        /// <summary>
        /// Set by ConnectToVSA for a nonzero handle. Together with GUIConnecting it detects a
        /// second connect request of the other kind.
        /// </summary>
        public bool VSAConnecting
        {
            get
            {
                return mVSAConnecting;
            }
            set
            {
                mVSAConnecting = value;
            }
        }
        public bool GUIConnecting
        {
            get
            {
                return mGUIConnecting;
            }
            set
            {
                mGUIConnecting = value;
            }
        }
        public bool IsConnected
        {
            get
            {
                return mIsConnected;
            }
        }

        public bool IsRunning
        {
            get
            {
                return mIsRunning;
            }
        }

        /// <summary>
        /// Rounds any requested ratio to 2 or 4. Values up to 3, including zero and negatives, give
        /// 2; so 3 gives 2 and 5 gives 4.
        /// </summary>
        public int OverSamplingRatio
        {
            get
            {
                return _overSamplingRatio;
            }
            set
            {
                if (value <= 3)
                {
                    _overSamplingRatio = 2;
                }
                else
                {
                    _overSamplingRatio = 4;
                }
            }
        }
       
        private Agilent.Vsa.Instrument.Application mVSAApp = null;

        #region Private constructor
        /// <summary>
        /// Builds only the event handlers, the unstarted worker thread and the unsignalled sync
        /// event; the VSA is not contacted until ConnectToVSA. Any exception is logged and
        /// swallowed, so the instance is returned even if setup failed part way.
        /// </summary>
        private VsaController(int pWinHandle)
        {
            try
            {
                Debugger.Log("Calling constructor for VSA stream");

                mWinHandle = pWinHandle;
                mAcqStatus = UserInput.UserInputAcqStatusType.Live;

                /* Fix for WAIT B294 */
                this.mPosMeasEventHandler = new Status.PositiveEventHandler(this.Status_PositiveEvent);
                this.mNegMeasEventHandler = new Status.NegativeEventHandler(this.Status_NegativeEvent);
                this.mChangeEventHandler = new UserChange.UserChangeEventHandler(this.UserChange_UserChangeEvent);
                /* create the thread that will handle the data acquisition in the vsa callbacks */
                System.Threading.ThreadStart ts = new System.Threading.ThreadStart(this.DataAcquireLoop);
                this.mDataAcquireWorker = new System.Threading.Thread(ts);
                this.mDataAcquireWorker.Name = "N5120 VSA Acquire";
                this.mSyncMeas = new System.Threading.AutoResetEvent(false);
                

                Debugger.Log("VSA Stream constructor ready");

                // VSA license handler
                if (IsVSAAvailable())
                {
                    // The connection object is created here only if the registry check passes;
                    // ConnectToVSA creates it later if it is still null.
                    mVSAInterFace = new VSAConnection();
                }
            }
            catch (System.Exception eException)
           {
               Debugger.Log("ERROR in VsaController Constructor err=" + eException.ToString());
           }
        }

        public void SetHardwareSystem(Agilent.BasebandStudio.N5103.Hardware.HgController c)
        {
            _hgController = c; 
        }

        /// <summary>
        /// Checks to see if the VSA is in the process of running
        /// </summary>
        /// <returns>True if its running</returns>
        private static bool IsVSARunning()
        {
            // GetActiveObject throws when no running instance is registered under that ProgID, and
            // the catch maps this to false.
            if (IsVSAAvailable())
            {
                try
                {
                    System.Runtime.InteropServices.Marshal.GetActiveObject("AgtVsaVector.Application");

                }
                catch
                {
                    Debugger.Log("VSA is not Running");
                    return false;
                }
                return true;
            }
            else
                return false;
            
        }

        /// <summary>
        /// Checks to see if VSA exists
        /// </summary>
        /// <returns>True if VSA found</returns>
        private static bool IsVSAAvailable()
        {
            try
            {
                // OpenSubKey returns null when the key is absent, so the method falls through to
                // false.
                RegistryKey rkExists = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\AGILENT\\VSA\\SETUP");
                if (rkExists != null)
                {
                    string sVSAVersion = (string)rkExists.GetValue("Version");
                    sVSAVersion = sVSAVersion.Trim();
                    sVSAVersion = string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, sVSAVersion);

                    // Splits into at most three parts. A version with fewer than three parts makes
                    // the indexing below throw, and the catch turns that into false.
                    string[] versNo = sVSAVersion.Split(".".ToCharArray(), 3);

                    int versMajor = Int32.Parse(versNo[0]);
                    int versMiddle = Int32.Parse(versNo[1]);
                    int versMinor = Int32.Parse(versNo[2]);

                    // Packs the three parts into one integer so that versions compare as a single
                    // number: 6.20.100 gives 6000000 + 20000 + 100 = 6020100.
                    int versInt = (versMajor) * 1000000 + versMiddle * 1000 + versMinor;

                    if (versInt >= 5030194)
                    {
                        Debugger.Log("VSA Version Ok");
                        Debugger.Log("Checking Registry");
                        return true;
                    }
                }
            }
            catch(Exception ex)
            {
                Debugger.Log(ex.ToString());
            }
            return false;
        }

        #endregion

        #region Public methods
        /// <summary>
        /// Clean up functionality
        /// </summary>
        public void Dispose()
        {
            // Disconnects first only while connected. DisconnectFromVSA clears mIsConnected before
            // it calls back into Dispose, so the two methods do not call each other in a loop.
            if (mIsConnected == true)
            {
                DisconnectFromVSA();
            }
            // With these references dropped, ConnectToVSA rebuilds the worker thread, the sync
            // event and the handlers on the next connect.
            mDataAcquireWorker = null;
            mChangeEventHandler = null;
            mNegMeasEventHandler = null;
            mPosMeasEventHandler = null;
            mSyncMeas = null;
            mVSAApp = null;
        } //		public void Dispose()

        /// <summary>
        /// Call this to connect the VSA
        /// </summary>
        /// <returns></returns>
        public bool ConnectToVSA()
        {
            // An existing connection is reused; otherwise the stored window handle decides between
            // master and slave mode.
            if (mIsConnected == true)
            {
                return true;
            }

            else return ConnectToVSA(mWinHandle);
        }//		public void ConnectToVSA()

        public virtual MessageMonitorModel MessageMonitorModel { get; set; }

        /// <summary>
        /// Unlike IsVSAAvailable, this method throws instead of returning false. A missing key or
        /// value becomes a "not installed" exception, and a version below 6.2 becomes a "requires
        /// 6.2" exception.
        /// </summary>
        private bool IsValidVsaVersion()
        {

            RegistryKey vsaRegistry;
            string currentVsaVersion, versionMajor, errorText;

            try
            {
                vsaRegistry =
                    Registry.LocalMachine.OpenSubKey("SOFTWARE\\Agilent\\VSA\\Setup");
                currentVsaVersion = vsaRegistry.GetValue("Version").ToString();
                // Only the first three characters are compared: "6.20.100" becomes "6.2" and
                // passes, while "5.10.2" becomes 5.1 and fails.
                versionMajor = currentVsaVersion.Substring(0, 3);
            }
            catch (Exception)
            {
                errorText = "Run stopped.\nVSA software is not installed.";
                throw new Exception(errorText);
            }
            // A fixed en-US culture makes the period parse as the decimal point whatever the
            // machine's locale.
            System.Globalization.CultureInfo tmpInfo = new System.Globalization.CultureInfo("en-US", false);
            double vsaVersionDouble = Convert.ToDouble(
                        versionMajor,
                        tmpInfo.NumberFormat);
            if (vsaVersionDouble < 6.2)
            {
                errorText = "Run stopped.\nCannot connect to VSA, requires version 6.2 or greater.\n" +
                        "Currently you have VSA version " + currentVsaVersion;
                throw new Exception(errorText);
            }
            return true;
        }

        /// <summary>
        /// Call this to connect the VSA
        /// </summary>
        /// <param name="pWinHandle">WindHandle to connect to the VSA</param>
        /// <returns></returns>
        public bool ConnectToVSA(int pWinHandle)
        {
            // check version here
            if (!IsValidVsaVersion())
            {
                return false;
            }
            try
            {
                // The handle decides which connect flag is raised: zero marks a connect started
                // from this program, and a nonzero value marks one that comes with a VSA window
                // handle. Both flags are raised before the check below, so a second connect of the
                // other kind is detected.
                if (pWinHandle == 0)
                    mGUIConnecting = true;
                if (pWinHandle != 0)
                    mVSAConnecting = true;
                if (mVSAInterFace == null)
                {
                    mVSAInterFace = new VSAConnection();
                }
                // The license string built further down is "UserInput=" followed by the process
                // id, the module handle and this key, separated by commas.
                string key = "YOUR_VSA_USERINPUT_LICENSE_KEY";

                Debugger.Log("Connecting to VSA for WH:" + pWinHandle.ToString() + "(VsaController:ConnectToVSA)");

                // When both kinds of connect have been requested, the newer request is not carried
                // out. A nonzero handle is only stored in WinHandle, and the method reports
                // success.
                if  (mGUIConnecting == true && mVSAConnecting == true)
                {
                        if (pWinHandle == 0)
                            Debugger.Log("Dropping connection initiated by this API");
                        else
                        {
                            this.WinHandle = pWinHandle;
                            Debugger.Log("Dropping connection initiated by the VSA 89600");
                        }
                        return true;
                }


                if (mIsConnected == false)
                {
                    // Creates the vector application object and then attaches it: in slave mode to
                    // the given window when there is a handle, otherwise in master mode.
                    mVSAApp = Agilent.Vsa.Instrument.Application.Create(Agilent.Vsa.Instrument.Application.AppType.Vector);

                    if (pWinHandle != 0)
                    {
                        Debugger.Log("Connecting in Slave mode: winhandle used to connect is:" + pWinHandle.ToString());
                        Agilent.Vsa.Instrument.Application.Connect(mVSAApp, pWinHandle);
                    }
                    else
                    {
                        Debugger.Log("Connecting in Master mode: winhandle used to connect is:" + pWinHandle.ToString());
                        Agilent.Vsa.Instrument.Application.Connect(mVSAApp);
                    }
                    mIsConnected = true;
                    
                }

                // User input stays disabled until it is licensed. The hardware address is first
                // pointed at the N5120 user input if the default module address does not already
                // name it, then the license key is applied, and the enabled flag is read again
                // after each step.
                if (mVSAApp.Measurement.Inputs.UserInput.Enabled == false)
                {
                    string sVendorAdd = mVSAApp.Measurement.Hardware.Address(Agilent.Vsa.Instrument.Hardware.ModuleType.Default, 1).ToUpper();
                    if (sVendorAdd.IndexOf("N5120") < 0)
                    {
                        mVSAApp.Measurement.Hardware.SetAddresses("USR::N5120", "", "", "");
                    }

                    // The process id and the handle of this assembly's loaded module become part
                    // of the license string.
                    int pid = SystemAPI.GetCurrentProcessId();
                    int handle = SystemAPI.GetModuleHandle("Agilent.BasebandStudio.N5120.Internal.VSA.dll");

                    if (mVSAApp.Measurement.Inputs.UserInput.Enabled == false)
                    {
                        mVSAApp.License.Key = "UserInput=" + pid.ToString() + "," + handle.ToString() + "," + key;
                    }
                    if (mVSAApp.Measurement.Inputs.UserInput.Enabled == false)
                    {
                        Debugger.Log("VSA Licence Error");
                        // On a license failure the method leaves here, before any event is
                        // subscribed or any setting is sent, and it still returns true.
                        return true;
                    }
                }
                UserInput ui = mVSAApp.Measurement.Inputs.UserInput;

                ui.PID = SystemAPI.GetCurrentProcessId();
                mVSAApp.Visible = true;
                mVSAApp.Measurement.DemodConfig = Measurement.DemodConfigType.OFDM;
                DigDemod3GPP demod = mVSAApp.Measurement.DigDemod3GPP;
                demod.SetDefault(DigDemod3GPP.DirectionType.Uplink);
                demod.BypassRrcMeasFilter = true;

                // Change the way that regular traces whose lengths dont match are 
                // displayed in the lower switching region
                Display dpy = mVSAApp.Display;
                dpy.Traces.Layout = Traces.LayoutType._1;

                // The handlers may have been cleared by DisconnectFromVSA or Dispose, so each one
                // is recreated before it is added.
                if (this.mPosMeasEventHandler == null)
                {
                    mPosMeasEventHandler = new Status.PositiveEventHandler(this.Status_PositiveEvent);

                }

                // Fix for WAIT B294
                ui.Status.PositiveEvent += this.mPosMeasEventHandler;

                // POOR IDEA TO CHANGE MASK
                ui.Status.PositiveMask = Status.StatusBitsType.MeasStart |
                    Status.StatusBitsType.StaleData | Status.StatusBitsType.Visible | Status.StatusBitsType.DataAcqStart;

                // Negative events are requested for Visible and DataAcqStart, the two bits
                // Status_NegativeEvent acts on. The positive mask adds MeasStart, which drives the
                // data feed, and StaleData.
                ui.Status.NegativeMask = Status.StatusBitsType.Visible | Status.StatusBitsType.DataAcqStart;

                if (this.mNegMeasEventHandler == null)
                {
                    mNegMeasEventHandler = new Status.NegativeEventHandler(this.Status_NegativeEvent);
                }

                ui.Status.NegativeEvent += this.mNegMeasEventHandler;

                if (this.mChangeEventHandler == null)
                {
                    mChangeEventHandler = new UserChange.UserChangeEventHandler(this.UserChange_UserChangeEvent);

                }

                // Fix for WAIT B294
                ui.UserChange.UserChangeEvent += this.mChangeEventHandler;
                // Requests the change bits covered by the 0xFF mask, which
                // UserChange_UserChangeEvent then logs.
                ui.UserChange.ChangeMask = eUserChangeAll;
                // The measurement is paused before the user-input settings are written; Start
                // resumes it later.
                mVSAApp.Measurement.Pause();
                UpdateVSASettings(ui);
                /* Fix for WAIT B294 */
                 if (this.mDataAcquireWorker == null)
                 {
                     // Rebuilt when DisconnectFromVSA or Dispose has cleared them, so a reconnect
                     // gets a fresh, unstarted worker and an unsignalled event.
                     System.Threading.ThreadStart ts = new System.Threading.ThreadStart(this.DataAcquireLoop);
                     this.mDataAcquireWorker = new System.Threading.Thread(ts);
                     this.mDataAcquireWorker.Name = "N5120 VSA Acquire";
                 }
                 if (this.mSyncMeas == null)
                 {
                     this.mSyncMeas = new System.Threading.AutoResetEvent(false);
                 }

                Debugger.Log("Connect ready for WH: " + pWinHandle.ToString());

            } //		try
            catch (System.Exception eError)
            {
                // Only the flag for this kind of connect is cleared, so a pending connect of the
                // other kind keeps its flag.
                if (pWinHandle == 0)
                    mGUIConnecting = false;
                else
                    mVSAConnecting = false;
                mIsConnected = false;
                Debugger.Log("ERROR while connecting to the VSA " + eError.ToString());
                return false;
            }

            return true;

        }//		public bool ConnectToVSA()

        /// <summary>
        /// Also written directly by the dropped-connect path in ConnectToVSA; the getter logs every
        /// read.
        /// </summary>
        public int WinHandle
        {
            get
            {
                Debugger.Log("Winhandle read :" + mWinHandle.ToString());
                return mWinHandle;
            }
            set
            {
                mWinHandle = value;
            }
        }

        /// <summary>
        /// Disconnects the VSA
        /// </summary>
        public void DisconnectFromVSA()
        {
            // The order of tear-down steps matters. The sync event is closed and the worker
            // stopped before the VSA application is disposed, and the handlers are removed before
            // disposal so the controller no longer receives the application's events.
            try
            {
                // WAIT B294
                if (this.mSyncMeas != null)
                {
                    this.mSyncMeas.Close();
                    this.mSyncMeas = null;
                }
                if (this.mDataAcquireWorker != null)
                {
                    // The worker is first asked to stop through the flag and given 150 ms to leave
                    // its 100 ms wait. It is aborted only if it is still running or waiting after
                    // that.
                    mDataAcquireActive = false; /* if it is running in the acquire thread we need to kill it off */
                    if (this.mDataAcquireWorker.IsAlive)
                    {
                        System.Threading.Thread.Sleep(150); /* give the other thread time to abort naturally */
                        if ((this.mDataAcquireWorker.ThreadState == System.Threading.ThreadState.WaitSleepJoin) || (this.mDataAcquireWorker.ThreadState == System.Threading.ThreadState.Running))
                        {
                            this.mDataAcquireWorker.Abort(); /* just in case it is still running let it die */
                        }
                    }
                }
                if (this.mVSAApp != null)
                {
                    UserInput ui = mVSAApp.Measurement.Inputs.UserInput;
                    ui.Status.PositiveEvent -= this.mPosMeasEventHandler;
                    ui.Status.NegativeEvent -= this.mNegMeasEventHandler;
                    ui.UserChange.UserChangeEvent -= this.mChangeEventHandler;
                    ((IDisposable)mVSAApp).Dispose();
                    mPosMeasEventHandler = null;
                    mNegMeasEventHandler = null;
                    mChangeEventHandler = null;
                    mVSAApp = null;
                }
                if (mVSAInterFace != null)
                {
                    mVSAInterFace.Dispose();
                    mVSAInterFace = null;
                }
                
                // mIsConnected is cleared before Dispose is called, so that Dispose does not call
                // back into this method.
                mIsConnected = false;
                mVsaController.Dispose();

                Debugger.Log("Disconnect ready");
            }
            catch (System.Exception eError)
            {
                Debugger.Log("ERROR while disconnecting from the VSA " + eError.ToString()); 
            }

            // Also reached after an exception in the try block, so the application reference and
            // all connection flags end up cleared either way.
            if (mVSAApp != null)
            {
                // Release the VSAApplication from keeping track of this measurement
                mVSAApp = null;
            }

            mWinHandle = 0;
            mIsConnected = false;
            mGUIConnecting = false;
            mVSAConnecting = false;
        } //		public void DisconnectFromVSA()

        private void ReleaseComObject(object obj)
        {
            // Releases the runtime callable wrapper repeatedly until its reference count reaches
            // zero, with at most 21 calls: maxTries is decremented after each call, and the loop
            // stops once it drops below zero.
            int count = -1;
            int maxTries = 20;

            try
            {
                do
                {
                    count = System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
                } while ((count > 0) && (--maxTries >= 0));
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                Debugger.Log("ERROR while releasing com object from VSA " + exc.ToString()); 
            }
        }

        #region VSA Controller functions

        /// <summary>
        /// Measurement updates are switched off while the user-input settings are written and
        /// switched back on at the end of the try block.
        /// </summary>
        private void UpdateVSASettings(UserInput pUserInput)
        {
            try
            {
                mVSAApp.Measurement.UpdateEnable = false;

                //predefine variables
                bool bIsChirp = true;
                double dBw, dFc, dCurrentFc;

                //grab old Center, should update it only on BW change
                dCurrentFc = mVSAApp.Measurement.Frequency.Center;
                // These two constants feed both SetCenterSampleRate and the center-frequency check
                // below.
                dBw = 1000000000.0;
                dFc = 7.68e6;
                //////////////set new param
                //1)SetBW
                pUserInput.SetCenterSampleRate(bIsChirp, dBw, dFc);

                //2)TriggerCapable, ContinuousCapable
                pUserInput.TriggeredCapable = true;
                pUserInput.ContinuousCapable = false;

                //3)Max Captuly size
                mMaxCaptSize = MaxCaptureSize16;
                // The maximum capture size comes from MaxCaptureSize16, 0x1000000 = 16777216, and
                // is also kept in mMaxCaptSize.
                pUserInput.MaxCaptureSize = mMaxCaptSize;

                pUserInput.Range = 1.0;

                pUserInput.AcqStatus = mAcqStatus;

                //5)Update center Freq in VSA
                if (!((dBw - dFc / 2) < dCurrentFc && ((dBw + dFc / 2) > dCurrentFc)))
                {
                    // Center is moved to dBw only if the current center lies outside dBw ± dFc/2.
                    // With dBw = 1e9 and dFc = 7.68e6 that window runs from 996.16e6 to 1003.84e6,
                    // so a center of 1e9 is left alone and a center of 2.4e9 is set to 1e9.
                    mVSAApp.Measurement.Frequency.Center = dBw;
                }
                mVSAApp.Measurement.UpdateEnable = true;
            }
            catch (Exception Ex)
            {
                Debugger.Log("ERROR while calling UpdateVSASettings(Userinput), err=" + Ex.ToString());
            }
        }

        private double MaxCaptureSize16
        {
            get
            {
                return 0x1000000;
            }
        }

        /// <summary>
        /// If UserInput cannot be read, null is passed on, and the overload logs the resulting
        /// failure in its own catch.
        /// </summary>
        public void UpdateVSASettings()
        {
            UserInput ui = null;
            try
            {
                ui = mVSAApp.Measurement.Inputs.UserInput;
            }
            catch (Exception Ex)
            {
                Debugger.Log("ERROR while getting UserInput in UpdateVSASettings " + Ex.ToString());
            }
            UpdateVSASettings(ui);
        }
        #endregion

        #region VSA events
        
        /// <summary>
        /// True when any bit of eBit is also set in eInBits: eBit 0x4 with eInBits 0x6 gives true,
        /// and with 0x3 gives false.
        /// </summary>
        private bool bitIsSet(int eBit, int eInBits)
        {
            return (0 != (eBit & eInBits));
        }

        /// <summary>
        /// Each status bit is tested on its own, so one event carrying several bits runs every
        /// matching branch.
        /// </summary>
        private void Status_PositiveEvent(object sender, Status.StatusBitsType newStatus)
        {
           if (this.bitIsSet((int)Status.StatusBitsType.OperAborting, (int)newStatus))
           {
               System.Console.WriteLine("Positive Aborting status received.");
           }
           if (this.bitIsSet((int)Status.StatusBitsType.Visible, (int)newStatus))
           {
               Debugger.Log("Got Pos Event Visible from VSA");
           }

            /* WAIT B294 */
            if (this.bitIsSet((int)Status.StatusBitsType.MeasStart, (int)newStatus))
            {
                // Releases DataAcquireLoop for exactly one FeedDataToVSA call per measurement
                // start.
                this.mSyncMeas.Set();
            }
            if (this.bitIsSet((int)Status.StatusBitsType.StaleData, (int)newStatus))
            {
                Debugger.Log("STALE DATA"); 
            }
            // The worker is started only for hardware input and only while the run flag is clear.
            // The flag is raised before the thread starts, so DataAcquireLoop does not exit at
            // once.
            if (this.bitIsSet((int)Status.StatusBitsType.DataAcqStart, (int)newStatus) && (mVSAApp != null) &&
                (mVSAApp.Measurement.Inputs.DataFrom == Inputs.DataFromType.Hardware) && (mDataAcquireActive == false))
            {
                mDataAcquireActive = true;
                // A Thread cannot be started twice, so a stopped or aborted worker is replaced by
                // a new one. ThreadState is a bit set, so a worker blocked in its wait reports
                // WaitSleepJoin, matches none of these cases and keeps looping now that the flag
                // is set.
                switch (this.mDataAcquireWorker.ThreadState)
                {
                    case System.Threading.ThreadState.Unstarted: 
                        Debugger.Log("Starting VSA Worker Thread");
                        this.mDataAcquireWorker.Start();
                        break;
                    case System.Threading.ThreadState.Aborted:
                    case System.Threading.ThreadState.Stopped:
                        Debugger.Log("ReInit and Start VSA Worker Thread because it was Stopped");
                        System.Threading.ThreadStart ts = new System.Threading.ThreadStart(this.DataAcquireLoop);
                        this.mDataAcquireWorker = new System.Threading.Thread(ts);
                        this.mDataAcquireWorker.Name = "N5120 Acquire";
                        this.mDataAcquireWorker.Start();
                        break;
                    case System.Threading.ThreadState.Running:
                        Debugger.Log("Restart VSA Worker Thread, but still in Running State");
                        // Clearing the flag lets the running loop finish its current wait, so Join
                        // returns. The flag is raised again before the replacement thread starts.
                        mDataAcquireActive = false; /* let the running loop end before it is joined */
                        this.mDataAcquireWorker.Join();
                        mDataAcquireActive = true;
                        this.mDataAcquireWorker = new System.Threading.Thread(new System.Threading.ThreadStart(this.DataAcquireLoop));
                        this.mDataAcquireWorker.Name = "N5120 Acquire";
                        this.mDataAcquireWorker.Start();
                        break;

                }
            }

        }

        /// <summary>
        /// Handles bits that have turned off. Loss of Visible stops the worker and disconnects;
        /// loss of DataAcqStart stops the worker, but only while input comes from hardware.
        /// </summary>
        private void Status_NegativeEvent(object sender, Status.StatusBitsType newStatus)
        {
            if (this.bitIsSet((int)Status.StatusBitsType.Visible, (int)newStatus))
            {
                Debugger.Log("Got Neg Event Visible from VSA");
                mDataAcquireActive = false; /* if it is running in the acquire thread we need to kill it off */
                if (this.mDataAcquireWorker.IsAlive)
                {
                    // Only 5 ms is allowed here before Abort, far less than the 100 ms wait in
                    // DataAcquireLoop, so a worker still inside that wait is aborted.
                    System.Threading.Thread.Sleep(5); /* give the other thread time to abort naturally */
                    if ((this.mDataAcquireWorker.ThreadState == System.Threading.ThreadState.WaitSleepJoin) || (this.mDataAcquireWorker.ThreadState == System.Threading.ThreadState.Running))
                    {
                        this.mDataAcquireWorker.Abort(); /* just in case it is still running let it die */
                    }
                    Debugger.Log("VSA Measurement Loop Stopped");
                }
                // After this call mVSAApp is null, so the DataAcqStart branch below skips its
                // work.
                this.DisconnectFromVSA();

            }
            if (this.bitIsSet((int)Status.StatusBitsType.DataAcqStart, (int)newStatus))
            {
                if ((mVSAApp != null) && (mVSAApp.Measurement.Inputs.DataFrom == Inputs.DataFromType.Hardware))
                {
                    mDataAcquireActive = false;
                    if (this.mDataAcquireWorker.IsAlive)
                    {
                        System.Threading.Thread.Sleep(5);
                        if ((this.mDataAcquireWorker.ThreadState == System.Threading.ThreadState.WaitSleepJoin) || (this.mDataAcquireWorker.ThreadState == System.Threading.ThreadState.Running))
                        {
                            this.mDataAcquireWorker.Abort();
                        }
                        Debugger.Log("VSA Measurement Loop Stopped");
                    }
                }

            }
            else if (this.bitIsSet((int)Status.StatusBitsType.OperAborting, (int)newStatus))
            {
                // These logging branches form one else-if chain. It is reached only when
                // DataAcqStart is not set, and at most one of its messages is printed per event.
                System.Console.WriteLine("Aborting status received.");
            }
            else if (this.bitIsSet((int)Status.StatusBitsType.Clear, (int)newStatus))
            {
                System.Console.WriteLine("Clear status received.");
            }
            else if (this.bitIsSet((int)Status.StatusBitsType.EndData, (int)newStatus))
            {
                System.Console.WriteLine("EndData status received.");
            }
            else if (this.bitIsSet((int)Status.StatusBitsType.GapData, (int)newStatus))
            {
                System.Console.WriteLine("GapData status received.");
            }
            else if (this.bitIsSet((int)Status.StatusBitsType.MeasDone, (int)newStatus))
            {
                System.Console.WriteLine("MeasDone status received.");
            }
        }

        /// <summary>
        /// Validates the event status and displays a string, in user friendly form
        /// to the user
        /// </summary>
        /// <param name="sender">Object that generated the event</param>
        /// <param name="newStatus">Event status</param>
        private void UserChange_UserChangeEvent(object sender, UserChange.UserChangeBitsType newStatus)
        {
            // Each change bit is logged on its own, and any exception raised while reading the
            // user input is caught and logged here.
            try
            {
                if (this.bitIsSet((int)UserChange.UserChangeBitsType.ChanConfig, (int)newStatus))
                {
                    Debugger.Log("VSA User Change event recorded: ChanConfig");
                }
                if (this.bitIsSet((int)UserChange.UserChangeBitsType.Clear, (int)newStatus))
                {
                    Debugger.Log("VSA User Change event recorded: Clear");
                }
                if (this.bitIsSet((int)UserChange.UserChangeBitsType.Continuous, (int)newStatus))
                {
                    Debugger.Log("VSA User Change event recorded: Continuous");
                }
                if (this.bitIsSet((int)UserChange.UserChangeBitsType.HwAdc1, (int)newStatus))
                {
                    Debugger.Log("VSA User Change event recorded: HwAdc1");
                }
                if (this.bitIsSet((int)UserChange.UserChangeBitsType.HwAdc2, (int)newStatus))
                {
                    Debugger.Log("VSA User Change event recorded: HwAdc2");
                }
                if (this.bitIsSet((int)UserChange.UserChangeBitsType.ReqBlockSize, (int)newStatus))
                {
                    // For ReqBlockSize, the new block size is read back from the user input and
                    // logged.
                    Debugger.Log("VSA User Change event recorded: ReqBlockSize, new BlockSize: " + mVSAApp.Measurement.Inputs.UserInput.Blocksize.ToString());
                }
                if (this.bitIsSet((int)UserChange.UserChangeBitsType.ReqTrigDelay, (int)newStatus))
                {
                    Debugger.Log("VSA User Change event recorded: ReqTrigDelay");
                }
                if (this.bitIsSet((int)UserChange.UserChangeBitsType.SettingSize, (int)newStatus))
                {
                    Debugger.Log("VSA User Change event recorded: SettingSize");
                }
                if (this.bitIsSet((int)UserChange.UserChangeBitsType.Triggered, (int)newStatus))
                {
            
                    Debugger.Log("VSA User Change event recorded: Triggered");
                    // For Triggered, the current trigger flag and delay are read back and logged.
                    UserInput ui = mVSAApp.Measurement.Inputs.UserInput;
                    bool triggered = ui.Triggered;
                    double trigDel = ui.TriggerDelay;
                    Debugger.Log("Trigger on = " + triggered.ToString());
                    Debugger.Log("Trigger delay = " + trigDel.ToString());
                }
            }
            catch (System.Exception error)
            {
                Debugger.Log("ERROR VSA UserChange Event Failed " + error.ToString());
            }
        }


        /* feeds the data to the vsa */
        private void DataAcquireLoop()
        {
            // Runs on the worker thread. Each pass waits up to 100 ms for mSyncMeas: a signal
            // triggers one FeedDataToVSA call, and a timeout only rechecks the run flag. Any
            // exception, including the ThreadAbortException from the Abort calls elsewhere, ends
            // the loop and clears the flag.
            try
            {
                while (mDataAcquireActive)
                {
                    if (this.mSyncMeas.WaitOne(100, false))
                    {
                        this.FeedDataToVSA();
                    }
                }
            }
            catch (System.Exception err)
            {
                if (err is System.Threading.ThreadAbortException)
                {
                    Debugger.Log("DataAcquireLoop Aborted"); 
                }
                else
                {
                    Debugger.Log("ERROR DataAcquireLoop Crashed");
                }
                mDataAcquireActive = false;
            }
        }
        #endregion

        /// <summary>
        /// Always returns true, so the guard at the top of FeedDataToVSA never returns early.
        /// </summary>
        private bool IsUserInput()
        {
            return true;
        }

        /// <summary>
        /// Feeds one measurement's worth of samples. Only in the DirectIQ channel configuration, it
        /// marks the acquisition complete, asks MeasCount(0) for the sample count and sends the
        /// samples through ui.Data in chunks.
        /// </summary>
        private void FeedDataToVSA()
        {
            if (!IsUserInput())
            {
                return;
            }
            int eMeasCount = 0;
            UserInput ui = null;

            try
            {
                if (mVSAApp.Measurement.Inputs.ChannelConfig != Inputs.ChannelConfigType.DirectIQ)
                {
                    return; /* not the guy who should be doing this */
                }
                /* user input only */
                ui = mVSAApp.Measurement.Inputs.UserInput;
                ui.AcqStatus = UserInput.UserInputAcqStatusType.Complete;
               
                eMeasCount = ui.MeasCount(0);
            }
            catch (Exception e)
            {
                System.Console.WriteLine("caught execption in feeddatatovsa: " + e.Message);
            }
            // If reading the count failed, eMeasCount is still 0 and nothing is sent.
            if (eMeasCount > 0)
            {
                while (eMeasCount > 0)
                {
                    // Chunks are capped at 0x20000 = 131072 samples, so a count of 300000 is sent
                    // as 131072, 131072 and 37856.
                    if (eMeasCount > 0x20000)
                    {
                        ui.Data(0, GetVSAData(0x20000));
                        eMeasCount -= 0x20000;
                    }
                    else
                    {
                        ui.Data(0, GetVSAData(eMeasCount));
                        eMeasCount = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Returns _ReqData samples scaled to doubles from the shared Int16 buffer, blocking until
        /// ProcessData has supplied a block whenever too few samples remain.
        /// </summary>
        private double[] GetVSAData(int _ReqData)
        {
            try
            {
                // When the request exceeds what is left, the remainder is discarded: the buffer is
                // marked empty and ReadyForData is raised so the capture side sends a new block.
                // The initial value of -1 means the first call always takes this path.
                if (_ReqData > mNumTempBufferAvail)
                {

                    mReadyForData = true;

                    mNumTempBufferAvail = -1;
                }

                if ((mData == null) || (mData.Length != _ReqData))
                {
                    mData = new double[_ReqData];
                    System.Console.WriteLine(System.Threading.Thread.CurrentThread.Name + " Allocating mData " + _ReqData.ToString());
                }
                int num_tries = 0;
                // Waits in 5 ms steps for ProcessData to make the count non-negative. While
                // IsRunning is true the wait has no limit. After Stop it gives up after five
                // sleeps, about 25 ms, and throws; the catch below logs this, and mData is
                // returned without new samples.
                while (0 > mNumTempBufferAvail)
                {
                    if (this.IsRunning == true)
                    {
                        System.Threading.Thread.Sleep(5);
                    }
                    else if (num_tries < 5)
                    {
                        System.Threading.Thread.Sleep(5);
                        num_tries++;
                    }
                    else
                    {
                        throw new System.ApplicationException("VSA is not in running state");
                    }
                }
                mNumTempBufferAvail -= _ReqData;

                for (int i = 0; i < _ReqData; ++i)
                {
                    // Scales by 32767, so 32767 becomes 1.0, 16384 about 0.5 and -32768 about
                    // -1.00003.
                    mData[i] = mtempBuffer[mTempIndx] / 32767.0;
                    ++mTempIndx;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(System.Threading.Thread.CurrentThread.Name + " caught execption in GetVSAData: " + e.Message);
            }

            return mData;
        }

        /// <summary>
        /// Start the measurement
        /// </summary>
        public void Start()
        {
            try
            {
                // Connects first if needed; ConnectToVSA returns at once when a connection already
                // exists.
                ConnectToVSA();
                if (mVSAApp != null)
                {
                    Debugger.Log("Starting VsaController");
                    // VSA must always be in hardware input to be able
                    // to capture, so set the input to hardware if its not in hardware.
                    if (mVSAApp.Measurement.Inputs.DataFrom != Inputs.DataFromType.Hardware)
                    {
                        Debugger.Log("Settign the VSA input to HW");
                        // Status_PositiveEvent starts the worker only while DataFrom is Hardware,
                        // so this switch is what lets data be fed.
                        mVSAApp.Measurement.Inputs.DataFrom = Inputs.DataFromType.Hardware;
                    }
                    mVSAApp.Measurement.Start();
                    // While IsRunning is true, GetVSAData waits without limit for new blocks.
                    mIsRunning = true;
                }
            }
            catch (System.Exception eError)
            {
                Debugger.Log("ERROR while starting the VSA measurement " + eError.ToString());
                throw eError;
            }
        }//		public void Start()

        /// <summary>
        /// Stops the measurement
        /// </summary>
        public void Stop()
        {
            try
            {
                if (mVSAApp != null)
                {
                    Debugger.Log("Stopping VsaController");
                    mDataAcquireActive = false; /* ask the data acquire thread to terminate */
                    mVSAApp.Measurement.Pause();
                    mIsRunning = false;
                    // Marking the buffer empty discards any unread samples and lets the next
                    // ProcessData call load a fresh block.
                    mNumTempBufferAvail = -1;
                }
            }
            catch (System.Exception eError) { Debugger.Log("ERROR while stopping the VSA measurement" + eError.ToString());
            }
        }//		public void Stop()

        public bool ReadyForData
        {
            get
            {
                // Reading this property also pushes the flag to the hardware controller's
                // EnableCaptureSource. The getter therefore has a side effect and needs
                // SetHardwareSystem to have been called first.
                _hgController.EnableCaptureSource = mReadyForData;
                return mReadyForData;
            }
        }

        /// <summary>
        /// Both intermediate hooks are empty in this class.
        /// </summary>
        public void IntermediateStart()
        {
        }

        public void IntermediateStop()
        {
        }


        /// <summary>
        /// Accepts a block only while GetVSAData has marked the buffer empty; blocks that arrive
        /// while samples remain unread are dropped.
        /// </summary>
        public void ProcessData(dig.StreamingBuffer data)
        {
            if (0 > mNumTempBufferAvail)
            {
                // The byte length is halved into a count of 16-bit samples. The copy writes
                // data.Length bytes into that many shorts, so the length must be even. For 524288
                // bytes the buffer holds 262144 samples, which is two full 0x20000 chunks.
                int size = data.Length / 2;
                if ((mtempBuffer == null) || (mtempBuffer.Length != size))
                {
                    mtempBuffer = new Int16[size];
                    System.Console.WriteLine(System.Threading.Thread.CurrentThread.Name + " allocating mTempBuffer " + size.ToString());
                }
                Buffer.BlockCopy(data.Bytes, data.Offset, mtempBuffer, 0, data.Length);
                System.Console.WriteLine(System.Threading.Thread.CurrentThread.Name+": !!!!Ready for Data.");
                mReadyForData = false;
                mTempIndx = 0;
                // Setting the count last hands the block to GetVSAData, which loops until this
                // value is non-negative.
                mNumTempBufferAvail = size;
            }
        }
        #endregion
	}
}
