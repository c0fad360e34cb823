namespace Agilent.BasebandStudio.N5103.CommonUtilities
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Process and module information of the system
    /// </summary>
    public static class SystemAPI
    {
        public static int GetCurrentProcessId()
        {
            return Process.GetCurrentProcess().Id;
        }

        /// <summary>
        /// Gets the handle of a module loaded in this process
        /// </summary>
        /// <param name="moduleName">File name of the module</param>
        /// <returns>The module's base address as a 32-bit handle, 0 when it is not loaded</returns>
        public static int GetModuleHandle(string moduleName)
        {
            // Each call takes a fresh process snapshot and walks every loaded module.
            foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
            {
                // Matches the file name without regard to case.
                if (string.Compare(module.ModuleName, moduleName, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // unchecked keeps only the low 32 bits of the base address, so in a 64-bit
                    // process the handle may not equal the address.
                    return unchecked((int)module.BaseAddress.ToInt64());
                }
            }
            return 0;
        }
    }
}
