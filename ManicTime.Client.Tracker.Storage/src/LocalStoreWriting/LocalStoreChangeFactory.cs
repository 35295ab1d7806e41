/*
 * Turns tracker events into Change records for a timeline's change log. Each public method fixes
 * the entity type, the change type and the named values the change carries. All of them pass
 * through Create, which pairs the flat name/value list into an EntityValues set. The schema
 * argument supplies only the timeline type name, and document group, computer usage group and
 * folder changes use fixed schemas instead. Every returned change keeps the caller's change id as
 * given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// Builds the changes the tracker writes; null values are left out.
    /// </summary>
    public class LocalStoreChangeFactory
    {
        /// <summary>
        /// The Guid key is a value type, so it is always among the values, while a null groupId
        /// leaves the change without a groupId.
        /// </summary>
        public Change CreateActivityChange(ChangeLogSchema schema, RandomSequence changeId, int entityId, Guid key, DateTimeOffset? start, DateTimeOffset? end, int? groupId)
        {
            return Create(schema, EntityTypes.Activity, changeId, entityId, ChangeType.CreateNew, "key", key, ActivityTimeInterval.FieldName, new TimeInterval(start, end).ToByteArray(), "groupId", groupId);
        }

        /// <summary>
        /// Only the time interval is sent, so the update's values hold no key or groupId.
        /// </summary>
        public Change UpdateActivityChange(ChangeLogSchema schema, RandomSequence changeId, int entityId, DateTimeOffset? start, DateTimeOffset? end)
        {
            return Create(schema, EntityTypes.Activity, changeId, entityId, ChangeType.Update, ActivityTimeInterval.FieldName, new TimeInterval(start, end).ToByteArray());
        }

        public Change DeleteActivityChange(ChangeLogSchema schema, RandomSequence changeId, int entityId, Guid key)
        {
            return Create(schema, EntityTypes.Activity, changeId, entityId, ChangeType.Delete, "key", key);
        }

        /// <summary>
        /// EntityTypes.Get throws ArgumentException for any name other than Activity, Group, Folder
        /// and ActivityItem. The entity id is always 0 here, so the change names the item only
        /// through activityKey and key.
        /// </summary>
        public Change CreateActivityItemChange(ChangeLogSchema schema, RandomSequence changeId, Guid activityId, string entityTypeName, string key, string name)
        {
            return Create(schema, EntityTypes.Get(entityTypeName), changeId, 0, ChangeType.CreateNew, "activityKey", activityId, "key", key, "name", name);
        }

        /// <summary>
        /// Takes the entity type and id from the earlier item change and reads its key back with
        /// GetValueOrDefault, so an item change without a key gives a delete without one. The int
        /// activityId it carries is what TimelineIndexService counts down when the delete is
        /// applied.
        /// </summary>
        public Change DeleteActivityItemChange(ChangeLogSchema schema, RandomSequence changeId, Change itemChange, int activityId, Guid activityKey)
        {
            return Create(schema, itemChange.EntityType, changeId, itemChange.EntityId, ChangeType.Delete, "activityId", activityId, "activityKey", activityKey, "key", itemChange.NewValues.GetValueOrDefault<string>("key"));
        }

        /// <summary>
        /// Every optional value defaults to null and is then dropped. For example, a call with only
        /// name "A" and color "red" gives NewValues holding just name and color.
        /// </summary>
        public Change CreateApplicationGroupChange(ChangeLogSchema schema, RandomSequence changeId, int entityId, string name, string color, byte[] icon16 = null, byte[] icon32 = null,
            string key = null, string fileName = null, string company = null, string fullPath = null, string description = null)
        {
            return Create(schema, EntityTypes.Group, changeId, entityId, ChangeType.CreateNew, "key", key, "name", name, "color", color, "icon16", icon16, "icon32", icon32,
                "fileName", fileName, "company", company, "fullPath", fullPath, "description", description);
        }

        /// <summary>
        /// Always uses the Document schema. A non-null int folderId is later counted as a reference
        /// by the reference-count index.
        /// </summary>
        public Change CreateDocumentGroupChange(RandomSequence changeId, int entityId, string name, string color, string description, byte[] icon16, byte[] icon32,
            int? folderId, string key, string groupType, string fullPath)
        {
            return Create(ChangeLogSchemas.Document, EntityTypes.Group, changeId, entityId, ChangeType.CreateNew, "key", key, "name", name, "color", color, "description", description,
                "icon16", icon16, "icon32", icon32, "folderId", folderId, "groupType", groupType, "fullPath", fullPath);
        }

        /// <summary>
        /// Like the document group change but with the ComputerUsage schema and no groupType or
        /// fullPath.
        /// </summary>
        public Change CreateComputerUsageGroupChange(RandomSequence changeId, int entityId, string name, string color, string description, byte[] icon16, byte[] icon32, int? folderId, string key)
        {
            return Create(ChangeLogSchemas.ComputerUsage, EntityTypes.Group, changeId, entityId, ChangeType.CreateNew, "key", key, "name", name, "color", color, "description", description,
                "icon16", icon16, "icon32", icon32, "folderId", folderId);
        }

        /// <summary>
        /// Folders are always written with the Document schema.
        /// </summary>
        public Change CreateFolderChange(RandomSequence changeId, int entityId, string name, string color, string key)
        {
            return Create(ChangeLogSchemas.Document, EntityTypes.Folder, changeId, entityId, ChangeType.CreateNew, "key", key, "name", name, "color", color);
        }

        /// <summary>
        /// nameValues: name, value, name, value...
        /// </summary>
        private static Change Create(ChangeLogSchema schema, EntityType entityType, RandomSequence changeId, int entityId, ChangeType changeType, params object[] nameValues)
        {
            // Pairs nameValues[2i] with nameValues[2i+1], so ("key", k, "name", null) ends up as
            // the single pair key = k. A trailing unpaired element is ignored because the length
            // is halved by integer division, and a name that is not a string throws
            // InvalidCastException.
            return new Change
            {
                ChangeId = changeId,
                TimelineType = schema.Type.Name,
                EntityType = entityType,
                EntityId = entityId,
                ChangeType = changeType,
                NewValues = EntityValues.CreateNonNullValues(Enumerable.Range(0, nameValues.Length / 2).Select(i => new KeyValuePair<string, object>((string)nameValues[2 * i], nameValues[2 * i + 1])).ToArray()),
            };
        }
    }
}
