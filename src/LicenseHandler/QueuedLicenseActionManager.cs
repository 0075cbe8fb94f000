using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Agilent.SA.PhysicalLicenseInterfaces;
using Agilent.SA.SystemInternal;

namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// A unit of license work queued by a license event
    /// </summary>
    internal abstract class LicenseActionBase
    {
        /// <summary>
        /// Does the work
        /// </summary>
        public abstract void Execute();
    }

    /// <summary>
    /// Re-evaluates a license the engine reports installed: callback(priorState, license)
    /// </summary>
    internal sealed class LicenseInstallAction : LicenseActionBase
    {
        private readonly Action<PhysicalLicenseState, IPhysicalLicense> _callback;
        private readonly PhysicalLicenseState _priorState;
        private readonly IPhysicalLicense _license;

        public LicenseInstallAction(Action<PhysicalLicenseState, IPhysicalLicense> callback, PhysicalLicenseState priorState, IPhysicalLicense license)
        {
            _callback = callback;
            _priorState = priorState;
            _license = license;
        }

        public override void Execute()
        {
            _callback(_priorState, _license);
        }

        public override string ToString()
        {
            return "Installed " + _license;
        }
    }

    /// <summary>
    /// Re-evaluates a license the engine reports removed or expired: callback(license, notActiveState, notActiveEvent)
    /// </summary>
    internal sealed class LicenseRemovedExpiredAction : LicenseActionBase
    {
        private readonly Action<IPhysicalLicense, PhysicalLicenseState, PhysicalLicenseEventType> _callback;
        private readonly IPhysicalLicense _license;
        private readonly PhysicalLicenseState _notActiveState;
        private readonly PhysicalLicenseEventType _notActiveEvent;

        public LicenseRemovedExpiredAction(Action<IPhysicalLicense, PhysicalLicenseState, PhysicalLicenseEventType> callback, IPhysicalLicense license,
                                           PhysicalLicenseState notActiveState, PhysicalLicenseEventType notActiveEvent)
        {
            _callback = callback;
            _license = license;
            _notActiveState = notActiveState;
            _notActiveEvent = notActiveEvent;
        }

        public override void Execute()
        {
            _callback(_license, _notActiveState, _notActiveEvent);
        }

        public override string ToString()
        {
            return _notActiveEvent + " " + _license;
        }
    }

    /// <summary>
    /// Runs queued license actions one at a time, in the order they were added, on a thread of its
    /// own that starts with the manager and ends when it is disposed. Actions added after Dispose
    /// are dropped.
    /// </summary>
    internal sealed class QueuedLicenseActionManager : IDisposable
    {
        private readonly BlockingCollection<LicenseActionBase> _actions = new BlockingCollection<LicenseActionBase>();
        private readonly Thread _worker;

        public QueuedLicenseActionManager()
        {
            _worker = new Thread(RunActions) { IsBackground = true, Name = "License actions" };
            _worker.Start();
        }

        public void Add(LicenseActionBase action)
        {
            try
            {
                _actions.Add(action);
            }
            catch (InvalidOperationException)
            {
                Trace.WriteLine("License action queue disposed, dropped: " + action, LicenseHandler.DebugSwitch.DisplayName);
            }
        }

        public void Dispose()
        {
            _actions.CompleteAdding();
            _worker.Join(5000);
        }

        private void RunActions()
        {
            foreach (LicenseActionBase action in _actions.GetConsumingEnumerable())
            {
                try
                {
                    action.Execute();
                }
                catch (Exception ex)
                {
                    MessageLogger.Instance.PublishException("License action failed: " + action, ex);
                }
            }
        }
    }
}
