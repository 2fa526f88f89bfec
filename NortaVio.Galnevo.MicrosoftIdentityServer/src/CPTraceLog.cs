/*
 * Wraps an instance of the server's TraceLog class so errors can be written to the server's trace
 * log without referencing that type at compile time. The constructor finds TraceLog's (string)
 * constructor by reflection and keeps the object it creates. Error then calls that object's public
 * instance Error(string, object[]) method. The type and the method are resolved lazily, once per
 * process, under a shared lock. Each CPTraceLog holds its own underlying TraceLog instance.
 */
using System;
using Microsoft.IdentityServer.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Security.Cryptography;
using NortaVio.Galnevo.MicrosoftIdentityServer.Properties;

namespace NortaVio.Galnevo.MicrosoftIdentityServer
{
    /// <summary>
    /// Ошибки в журнале TraceLog во всех классах оборачивать в CPTraceLog
    /// </summary>
    public class CPTraceLog
    {
        /// <summary>
        /// Lock guarding the lazy lookups. CompareExchange makes every thread settle on the first
        /// object stored.
        /// </summary>
        private static object _internalSyncObject;
        private static Type _TraceLogType;
        private static System.Reflection.MethodInfo _ErrorMethod;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object obj = new Object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        internal static Type TraceLogType
        {
            get
            {
                if (_TraceLogType != null)
                {
                    return _TraceLogType;
                }

                Monitor.Enter(InternalSyncObject);
                try
                {
                    Assembly assembly = MasterMicrosoftIdentityServer.DetouredAssembly;

                    // Throws TypeLoadException if the server assembly has no TraceLog type.
                    _TraceLogType = assembly.GetType("Microsoft.IdentityServer.Diagnostics.TraceLog", true);

                    Thread.MemoryBarrier();
                }
                finally
                {
                    Monitor.Exit(InternalSyncObject);
                }

                return _TraceLogType;
            }
        }

        private static System.Reflection.MethodInfo ErrorMethod
        {
            get
            {
                if (_ErrorMethod != null)
                {
                    return _ErrorMethod;
                }

                // TraceLogType is read inside this lock, and Monitor lets the same thread enter it
                // again.
                Monitor.Enter(InternalSyncObject);
                try
                {
                    // Accepts only a public instance overload with exactly (string, object[]). A
                    // static or differently typed overload leaves the field null and triggers the
                    // exception below.
                    _ErrorMethod = TraceLogType.GetMethod("Error",
                        BindingFlags.Public | BindingFlags.Instance,
                        null,
                        new[] { typeof(string), typeof(object[]) },
                        null);

                    if (_ErrorMethod == null)
                    {
                        throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "Microsoft.IdentityServer.Diagnostics.TraceLog",
                            "Error(string, object[])"));

                    }
                    Thread.MemoryBarrier();
                }
                finally
                {
                    Monitor.Exit(InternalSyncObject);
                }

                return _ErrorMethod;
            }
        }

        /// <summary>
        /// The underlying TraceLog object. It is set once in the constructor and is the target of
        /// every Error call.
        /// </summary>
        private object _this;

        public void Error(string name, params object[] args)
        {
            // args travels as a single array element matching the object[] parameter. Exceptions
            // thrown inside TraceLog.Error arrive wrapped in TargetInvocationException.
            ErrorMethod.Invoke(_this, new object[] { name, args });
        }

        public CPTraceLog(string sourceKeywordSymbol)
        {
            // Looks up only a public constructor taking one string. If there is none, the object
            // cannot be built and the CryptographicException names the missing signature.
            ConstructorInfo ctr = TraceLogType.GetConstructor(new[] { typeof(string) });

            if (ctr == null)
            {
                throw new CryptographicException(String.Format(
                        Resources.Culture,
                        Resources.Cryptography_IncompatibleFramework,
                        "Microsoft.IdentityServer.Diagnostics.TraceLog",
                        "ctr(string)"));
            }

            _this = ctr.Invoke(new object[] { sourceKeywordSymbol });
        }
    }
}
