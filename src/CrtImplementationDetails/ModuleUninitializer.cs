/*
 * Keeps a shared static stack of cleanup handlers and runs them when the application domain
 * unloads or the process exits. The static constructor builds the single instance, whose
 * constructor subscribes one callback to both events. AddHandler pushes handlers under a shared
 * lock. The callback takes the same lock and calls the handlers most recently added first, passing
 * on the event's sender and arguments.
 */
using System;
using System.Collections;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;
using System.Threading;

namespace CrtImplementationDetails
{
    internal class ModuleUninitializer : Stack
    {
		private static object @lock;
		internal static ModuleUninitializer _ModuleUninitializer;
		[SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
			bool flag = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(@lock, ref flag);
				// Prepares the delegate ahead of time, so it can run inside the constrained region
				// of the unload callback.
				RuntimeHelpers.PrepareDelegate(handler);
				base.Push(handler);
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(@lock);
				}
			}
		}
		[SecurityCritical]
		static ModuleUninitializer()
		{
			// The lock is created before the instance, so it already exists when the first
			// AddHandler call runs.
			@lock = new object();
			ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
		}
		[SecuritySafeCritical]
		private ModuleUninitializer()
		{
			EventHandler eventHandler = new EventHandler(this.SingletonDomainUnload);
			AppDomain.CurrentDomain.DomainUnload += eventHandler;
			AppDomain.CurrentDomain.ProcessExit += eventHandler;
		}
		[System.Runtime.ConstrainedExecution.PrePrepareMethod, SecurityCritical]
		private void SingletonDomainUnload(object source, EventArgs arguments)
		{
			bool flag = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(@lock, ref flag);
				IEnumerator enumerator = base.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						((EventHandler)enumerator.Current)(source, arguments);
					}
				}
				finally
				{
					IDisposable disposable = enumerator as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(@lock);
				}
			}
		}
    }
}
