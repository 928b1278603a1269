// Stand-in for the host SDK's intrusion extension surface: the base classes and types through which
// the host loads an extension and its drivers.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.Sdk.Intrusion.Interfaces;

namespace Lantedor.Sdk.Intrusion
{
    /// <summary>
    /// An extension of the intrusion role, loaded by the host.
    /// </summary>
    public abstract class IntrusionRoleExtension
    {
        protected IIntrusionManager IntrusionManager { get; private set; }

        public abstract Guid ExtensionId { get; }

        public abstract List<string> ApplicationId { get; }

        public abstract Task<IntrusionUnitDriver> CreateDriver(AddIntrusionUnitInfo addUnitInfo);

        public virtual Task<bool?> InitializeAsync(Guid role, IIntrusionManager manager)
        {
            IntrusionManager = manager;
            return Task.FromResult<bool?>(true);
        }

        public abstract Task<bool?> IsUnitAlreadyEnrolledAsync(List<Guid> unitGuids, AddIntrusionUnitInfo addUnitInfo);

        public abstract Task<IntrusionUnitDriver> RecreateDriver(Guid unitGuid);

        public abstract Task<bool> TestUnitConnection(AddIntrusionUnitInfo addUnitInfo, CancellationToken ct);
    }

    /// <summary>
    /// The driver of one intrusion unit.
    /// </summary>
    public abstract class IntrusionUnitDriver : IDisposable
    {
        public Guid IntrusionUnit { get; private set; }

        public bool IsDisposed { get; private set; }

        protected IIntrusionManager IntrusionManager { get; private set; }

        public abstract Guid ExtensionId { get; }

        public abstract Task<IList<IntrusionUnitDiagnosticItem>> DiagnoseUnit();

        public abstract Task<bool> ExecuteAction(Actions.Action action);

        public virtual Task<bool?> InitializeAsync(Guid intrusionUnit, IIntrusionManager intrusionManager)
        {
            IntrusionUnit = intrusionUnit;
            IntrusionManager = intrusionManager;
            return Task.FromResult<bool?>(true);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            IsDisposed = true;
        }
    }

    /// <summary>
    /// What the host knows of a unit that is being enrolled.
    /// </summary>
    public class AddIntrusionUnitInfo
    {
        public string ExtraSettings { get; set; }

        public IPEndPoint IpEndPoint { get; set; }

        public string Product { get; set; }
    }

    /// <summary>
    /// Raised when the settings of a role extension change.
    /// </summary>
    public class ExtensionSettingsEventArgs : EventArgs
    {
        public Guid Extension { get; set; }

        public string Settings { get; set; }
    }

    /// <summary>
    /// The result of one diagnostic.
    /// </summary>
    public enum UnitDiagnosticResult
    {
        Success,
        Warning,
        Failure
    }

    /// <summary>
    /// One line of a unit's diagnostics.
    /// </summary>
    public class IntrusionUnitDiagnosticItem
    {
        public IntrusionUnitDiagnosticItem(string message, UnitDiagnosticResult result, string details = null)
        {
            Message = message;
            Result = result;
            Details = details;
        }

        public string Message { get; }

        public UnitDiagnosticResult Result { get; }

        public string Details { get; }

        public override string ToString()
        {
            return Details == null ? $"{Result}: {Message}" : $"{Result}: {Message} ({Details})";
        }
    }

    /// <summary>
    /// What the host lets an operator do with an intrusion unit.
    /// </summary>
    [Flags]
    public enum IntrusionUnitCapabilities
    {
        None = 0,
        RemoveFromSystem = 2,
        LockToCreation = 4
    }
}

namespace Lantedor.Sdk.Intrusion.Interfaces
{
    /// <summary>
    /// The intrusion role as its extensions see it.
    /// </summary>
    public interface IIntrusionManager
    {
        event EventHandler<ExtensionSettingsEventArgs> RoleExtensionSettingsChanged;

        IEngine Engine { get; }

        IIntrusionUnitUpdater IntrusionUnitUpdater { get; }

        string GetRoleExtensionSettings(Guid extension);

        Task SetRoleExtensionSettings(Guid extension, string settings);
    }

    /// <summary>
    /// Writes the properties of an intrusion unit.
    /// </summary>
    public interface IIntrusionUnitUpdater
    {
        Task UpdateCapabilities(Guid unit, IntrusionUnitCapabilities capabilities);

        Task UpdateIpAddress(Guid unit, IPAddress ipAddress);

        Task UpdateCommandPort(Guid unit, ushort commandPort);

        Task UpdateModel(Guid unit, string model);

        Task UpdateId(Guid unit, string id);

        Task UpdateExtensionXml(Guid unit, string extensionXml);

        Task UpdateRunningState(Guid unit, EntityState state, DateTime timestampUtc, bool raiseEvent);

        Task UpdateTroubles(Guid unit, bool acFailure, bool batteryFailure, bool tamper);
    }
}
