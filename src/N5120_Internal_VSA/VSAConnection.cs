namespace Agilent.BasebandStudio.N5120.Internal.VSA
{
    using System;

    /// <summary>
    /// The connection of the VSA license handler; VsaController makes it and disposes it
    /// </summary>
    public class VSAConnection : IDisposable
    {
        /// <summary>
        /// Holds nothing to release, so repeated calls have no effect.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
