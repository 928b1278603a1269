// Stand-in for the host SDK's engine: an in-memory store of the entities that the host would hold.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lantedor.Sdk.Entities;

namespace Lantedor.Sdk
{
    /// <summary>
    /// The running state of an entity.
    /// </summary>
    public enum EntityState
    {
        Offline,
        Running,
        Warning
    }

    /// <summary>
    /// The kinds of actions that the host sends to a driver.
    /// </summary>
    public enum ActionType
    {
        ArmAlarmPanelArea,
        DisarmAlarmPanelArea,
        AcknowledgeAlarmPanelAreaAlarm,
        SilenceAlarmPanelAreaAlarm,
        TriggerAlarmPanelAreaAlarm,
        BypassInput,
        UnbypassInput,
        TriggerAlarmPanelOutputAction
    }

    /// <summary>
    /// The host's entity store.
    /// </summary>
    public interface IEngine
    {
        event EventHandler<EntitiesRemovedEventArgs> EntitiesRemoved;

        T GetEntity<T>(Guid entityGuid, bool query) where T : Entity;

        Task<T> GetEntityAsync<T>(Guid entityGuid) where T : Entity;

        Task<IList<T>> GetEntitiesAsync<T>(IEnumerable<Guid> entityGuids, bool query = false, bool includeMissing = false) where T : Entity;
    }

    /// <summary>
    /// One entity removed from the system.
    /// </summary>
    public class RemovedEntity
    {
        public Guid EntityGuid { get; set; }
    }

    /// <summary>
    /// Raised when entities are removed from the system.
    /// </summary>
    public class EntitiesRemovedEventArgs : EventArgs
    {
        public bool IsLocalUpdate { get; set; }

        public IList<RemovedEntity> Entities { get; set; } = new List<RemovedEntity>();
    }

    /// <summary>
    /// An in-memory engine: it returns the entities added to it until they are removed.
    /// </summary>
    public class Engine : IEngine
    {
        private readonly ConcurrentDictionary<Guid, Entity> m_entities = new ConcurrentDictionary<Guid, Entity>();

        public event EventHandler<EntitiesRemovedEventArgs> EntitiesRemoved;

        public T Add<T>(T entity) where T : Entity
        {
            m_entities[entity.Guid] = entity;
            return entity;
        }

        public void Remove(Guid entityGuid, bool isLocalUpdate = false)
        {
            if (m_entities.TryRemove(entityGuid, out _))
            {
                var removed = new List<RemovedEntity> { new RemovedEntity { EntityGuid = entityGuid } };
                EntitiesRemoved?.Invoke(this, new EntitiesRemovedEventArgs { IsLocalUpdate = isLocalUpdate, Entities = removed });
            }
        }

        public T GetEntity<T>(Guid entityGuid, bool query) where T : Entity
        {
            return m_entities.TryGetValue(entityGuid, out var entity) ? entity as T : null;
        }

        public Task<T> GetEntityAsync<T>(Guid entityGuid) where T : Entity
        {
            return Task.FromResult(GetEntity<T>(entityGuid, false));
        }

        public Task<IList<T>> GetEntitiesAsync<T>(IEnumerable<Guid> entityGuids, bool query = false, bool includeMissing = false) where T : Entity
        {
            IList<T> entities = entityGuids
                .Select(guid => GetEntity<T>(guid, query))
                .Where(entity => includeMissing || entity != null)
                .ToList();
            return Task.FromResult(entities);
        }
    }
}
