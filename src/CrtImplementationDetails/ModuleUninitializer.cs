/*
 * Keeps a single process-wide stack of EventHandler callbacks and calls them all when the current
 * AppDomain unloads or the process exits. The static constructor creates the shared lock and then
 * the singleton, whose constructor subscribes SingletonDomainUnload to both events. AddHandler and
 * SingletonDomainUnload take the same lock, so a handler cannot be pushed while the stack is being
 * walked. Stack enumeration starts at the top, so the most recently added handler runs first.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

#pragma warning disable 1591
namespace CrtImplementationDetails
{
    internal class ModuleUninitializer : Stack
    {
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                // The ref overload sets lockTaken only once the lock is actually taken, so the
                // finally releases it only in that case.
                Monitor.Enter(@lock, ref lockTaken);
                // PrepareDelegate prepares the handler's code ahead of time, so it can be called
                // from the constrained region in SingletonDomainUnload while the domain is going
                // down.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        private static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;

        //---------------------------------------------------------------------------------
        // Constructors

        // Main Constructor
        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler unloadHandler = new EventHandler(SingletonDomainUnload);
            AppDomain cd = AppDomain.CurrentDomain;
            // The same delegate goes on both events, so handlers run whether the domain unloads or
            // the process exits; nothing is popped, so if both events fire the whole stack is
            // walked again.
            cd.DomainUnload += unloadHandler;
            cd.ProcessExit += unloadHandler;
        }

        //---------------------------------------------------------------------------------
        // Internal Functions

        //  SingletonDomainUnload
        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(Object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // Changing a Stack during foreach makes the enumerator throw, which is why
                // AddHandler takes the same lock before pushing.
                foreach (EventHandler eh in this)
                {
                    eh(source, arguments);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

    }
}
#pragma warning restore 1591
