// Stand-in for Agilent.Vsa.Instrument, the .NET API of the Agilent 89600 VSA software (the host
// program that VsaController drives; not rebuilt here). Written from VsaController's calls only:
// what is set is kept and reads back. Its licence refuses every key, so UserInput.Enabled stays false.
namespace Agilent.Vsa.Instrument
{
    using System;

    /// <summary>
    /// The VSA application
    /// </summary>
    public class Application : IDisposable
    {
        public enum AppType
        {
            Vector
        }

        private static Application mLastCreated;

        private Application()
        {
            Measurement = new Measurement();
            License = new License();
            Display = new Display();
        }

        public static Application Create(AppType pAppType)
        {
            mLastCreated = new Application();
            return mLastCreated;
        }

        public static void Connect(Application pApp)
        {
            Connect(pApp, 0);
        }

        public static void Connect(Application pApp, int pWinHandle)
        {
            pApp.WinHandle = pWinHandle;
            pApp.IsConnected = true;
        }

        /// <summary>
        /// The application that Create made last
        /// </summary>
        public static Application LastCreated
        {
            get
            {
                return mLastCreated;
            }
        }

        /// <summary>
        /// True from Connect until Dispose closes the application
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// The window handle given to Connect, 0 in master mode
        /// </summary>
        public int WinHandle { get; private set; }

        public Measurement Measurement { get; private set; }

        public License License { get; private set; }

        public Display Display { get; private set; }

        public bool Visible { get; set; }

        public void Dispose()
        {
            IsConnected = false;
        }
    }

    /// <summary>
    /// The licence: it keeps the key it is given and refuses it
    /// </summary>
    public class License
    {
        public string Key { get; set; }
    }

    public class Measurement
    {
        public enum DemodConfigType
        {
            OFDM
        }

        public Measurement()
        {
            Inputs = new Inputs();
            Hardware = new Hardware();
            DigDemod3GPP = new DigDemod3GPP();
            Frequency = new Frequency();
            UpdateEnable = true;
        }

        public Inputs Inputs { get; private set; }

        public Hardware Hardware { get; private set; }

        public DigDemod3GPP DigDemod3GPP { get; private set; }

        public Frequency Frequency { get; private set; }

        public DemodConfigType DemodConfig { get; set; }

        public bool UpdateEnable { get; set; }

        /// <summary>
        /// True from Start until Pause
        /// </summary>
        public bool IsRunning { get; private set; }

        public void Start()
        {
            IsRunning = true;
        }

        public void Pause()
        {
            IsRunning = false;
        }
    }

    public class Frequency
    {
        public double Center { get; set; }
    }

    public class Hardware
    {
        public enum ModuleType
        {
            Default
        }

        private string[] mAddresses = new string[] { "", "", "", "" };

        /// <summary>
        /// Gets an address given to SetAddresses, the first one at index 1
        /// </summary>
        public string Address(ModuleType pModule, int pIndex)
        {
            return mAddresses[pIndex - 1];
        }

        public void SetAddresses(string pAddress1, string pAddress2, string pAddress3, string pAddress4)
        {
            mAddresses = new string[] { pAddress1, pAddress2, pAddress3, pAddress4 };
        }
    }

    public class Inputs
    {
        public enum DataFromType
        {
            Hardware,
            Recording
        }

        public enum ChannelConfigType
        {
            DirectIQ
        }

        public Inputs()
        {
            UserInput = new UserInput();
        }

        public UserInput UserInput { get; private set; }

        public DataFromType DataFrom { get; set; }

        public ChannelConfigType ChannelConfig { get; set; }
    }

    public class UserInput
    {
        public enum UserInputAcqStatusType
        {
            Live,
            Complete
        }

        public UserInput()
        {
            Status = new Status();
            UserChange = new UserChange();
        }

        /// <summary>
        /// Always false: the licence refuses every key
        /// </summary>
        public bool Enabled
        {
            get
            {
                return false;
            }
        }

        public int PID { get; set; }

        public Status Status { get; private set; }

        public UserChange UserChange { get; private set; }

        public int Blocksize { get; set; }

        public bool Triggered { get; set; }

        public double TriggerDelay { get; set; }

        public UserInputAcqStatusType AcqStatus { get; set; }

        public bool TriggeredCapable { get; set; }

        public bool ContinuousCapable { get; set; }

        public double MaxCaptureSize { get; set; }

        public double Range { get; set; }

        public bool IsChirp { get; private set; }

        public double Center { get; private set; }

        public double SampleRate { get; private set; }

        /// <summary>
        /// The samples last handed to Data
        /// </summary>
        public double[] LastData { get; private set; }

        public void SetCenterSampleRate(bool pIsChirp, double pCenter, double pSampleRate)
        {
            IsChirp = pIsChirp;
            Center = pCenter;
            SampleRate = pSampleRate;
        }

        /// <summary>
        /// Number of samples the VSA asks for: one block
        /// </summary>
        public int MeasCount(int pChannel)
        {
            return Blocksize;
        }

        public void Data(int pChannel, double[] pData)
        {
            LastData = pData;
        }
    }

// The VSA raises these events; nothing here does.
#pragma warning disable 67
    public class Status
    {
        [Flags]
        public enum StatusBitsType
        {
            Visible = 0x001,
            MeasStart = 0x002,
            StaleData = 0x004,
            DataAcqStart = 0x008,
            OperAborting = 0x010,
            Clear = 0x020,
            EndData = 0x040,
            GapData = 0x080,
            MeasDone = 0x100
        }

        public delegate void PositiveEventHandler(object sender, StatusBitsType newStatus);

        public delegate void NegativeEventHandler(object sender, StatusBitsType newStatus);

        public event PositiveEventHandler PositiveEvent;

        public event NegativeEventHandler NegativeEvent;

        public StatusBitsType PositiveMask { get; set; }

        public StatusBitsType NegativeMask { get; set; }
    }

    public class UserChange
    {
        [Flags]
        public enum UserChangeBitsType
        {
            ChanConfig = 0x001,
            Clear = 0x002,
            Continuous = 0x004,
            HwAdc1 = 0x008,
            HwAdc2 = 0x010,
            ReqBlockSize = 0x020,
            ReqTrigDelay = 0x040,
            SettingSize = 0x080,
            Triggered = 0x100
        }

        public delegate void UserChangeEventHandler(object sender, UserChangeBitsType newStatus);

        public event UserChangeEventHandler UserChangeEvent;

        public UserChangeBitsType ChangeMask { get; set; }
    }
#pragma warning restore 67

    public class DigDemod3GPP
    {
        public enum DirectionType
        {
            Uplink
        }

        public DirectionType Direction { get; private set; }

        public bool BypassRrcMeasFilter { get; set; }

        public void SetDefault(DirectionType pDirection)
        {
            Direction = pDirection;
        }
    }

    public class Display
    {
        public Display()
        {
            Traces = new Traces();
        }

        public Traces Traces { get; private set; }
    }

    public class Traces
    {
        public enum LayoutType
        {
            _1
        }

        public LayoutType Layout { get; set; }
    }
}
