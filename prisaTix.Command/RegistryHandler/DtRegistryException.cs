using System;

namespace prisaTix.Command.RegistryHandler
{
    /// <summary>
    /// Raised by DtRegistry when a native registry call fails.
    /// </summary>
    public class DtRegistryException : Exception
    {
        public DtRegistryException(String message) : base(message)
        {
        }
    }
}
