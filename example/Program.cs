/*
 * Drives VsaController once from start to end. It writes the VSA version to the registry, connects
 * with a hardware controller, and starts the controller. It then feeds two blocks of 512 16-bit
 * samples through the Destination interface and pushes the user input settings. Finally it stops
 * and disconnects, printing state along the way.
 */
namespace Agilent.BasebandStudio.N5120.Internal.VSA.Example
{
    using System;
    using System.Diagnostics;
    using Agilent.BasebandStudio.N5101A;
    using Agilent.BasebandStudio.N5103.Hardware;
    using Agilent.BasebandStudio.N5103.Uplink;
    using Agilent.Vsa.Instrument;
    using Microsoft.Win32;

    /// <summary>
    /// Plays the Baseband Studio uplink, with VsaController as its destination
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            // As the VSA installer writes it
            RegistryKey setup = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Agilent\\VSA\\Setup");
            // ConnectToVSA throws when this value is missing or below 6.2, so it must be written
            // before connecting.
            setup.SetValue("Version", "6.20.0");
            setup.Close();
            Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));

            VsaController controller = VsaController.Instance;
            controller.SetHardwareSystem(new HgController());
            bool connected = controller.ConnectToVSA();
            // LastCreated only holds an application once ConnectToVSA has made one, so it is read
            // after the connect.
            Application vsa = Application.LastCreated;
            Console.WriteLine("ConnectToVSA: " + connected + ", VSA hardware address: " +
                vsa.Measurement.Hardware.Address(Hardware.ModuleType.Default, 1) +
                ", user input enabled: " + vsa.Measurement.Inputs.UserInput.Enabled);

            controller.Start();
            Destination destination = controller;
            for (short block = 0; block < 2; block++)
            {
                short[] samples = new short[512];
                for (int i = 0; i < samples.Length; i++)
                {
                    // Each block gets its own values: block 0 holds 0 to 511 and block 1 holds
                    // 1000 to 1511.
                    samples[i] = (short)(block * 1000 + i);
                }
                byte[] bytes = new byte[samples.Length * 2];
                // Copies the raw memory of the 512 samples, 1024 bytes per block, with the low
                // byte first on little-endian machines.
                Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
                // Going through Destination calls the same methods the uplink would call on its
                // destination.
                destination.ProcessData(new StreamingBuffer(bytes, 0, bytes.Length));
            }
            Console.WriteLine("ReadyForData: " + destination.ReadyForData);

            controller.UpdateVSASettings();
            Console.WriteLine("VSA centre frequency: " + vsa.Measurement.Frequency.Center + " Hz");
            controller.Stop();
            controller.DisconnectFromVSA();
            Console.WriteLine("IsConnected: " + controller.IsConnected);
        }
    }
}
