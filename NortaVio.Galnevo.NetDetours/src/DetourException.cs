using System;
using NortaVio.Galnevo.NetDetours.Properties;

namespace NortaVio.Galnevo.NetDetours
{
    /// <summary>
    /// Base of the exceptions the detour runtime and the detour classes throw.
    /// </summary>
    [Serializable]
    public class DetourException : Exception
    {
        public DetourException(string message) : base(message) { }
    }

    /// <summary>
    /// The body of an XxxOld stub ran while its detour is installed: the original code was not bound to it.
    /// </summary>
    [Serializable]
    public class OldCalledException : DetourException
    {
        public OldCalledException(string function) : base(Resources.GetOldCalledExceptionFunction(function)) { }
    }

    /// <summary>
    /// The type or member that a detour patches or reads is missing from its host.
    /// </summary>
    [Serializable]
    public class SourceFunctionNotFoundException : DetourException
    {
        public SourceFunctionNotFoundException(string function)
            : this(function, NotFoundSource.Method) { }

        public SourceFunctionNotFoundException(string function, NotFoundSource source)
            : base(Resources.GetSourceFunctionNotFoundExceptionFunction(function, source)) { }
    }
}
