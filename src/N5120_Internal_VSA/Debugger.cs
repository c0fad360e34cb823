namespace Agilent.BasebandStudio.N5103.CommonUtilities
{
    /// <summary>
    /// Writes the debug log
    /// </summary>
    public static class Debugger
    {
        public static void Log(string message)
        {
            // Output goes only to the registered Trace listeners, such as the console one Program
            // adds.
            System.Diagnostics.Trace.WriteLine(message);
        }
    }
}
