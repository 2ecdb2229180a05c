/*
 * Each method packs its arguments into named key–value pairs and wraps them with Change.CreateNew
 * under the change id and entity id it is given, so callers choose both ids. An activity change
 * stores start and end together as one ActivityTimeInterval field. Group changes come in two
 * shapes: application groups with file name, company and description, and document groups with a
 * group type.
 */
using System;
using System.Collections.Generic;
using ManicTime.Client.Storage;
using Shared.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// Builds the New changes of activities and groups; null values are left out.
    /// </summary>
    public class LocalStoreChangeFactory
    {
        public Change CreateActivityChange(ChangeLogSchema schema, RandomSequence changeId, int entityId, int? applicationActivityId, string name,
            int groupId, bool isActive, DateTimeOffset startTime, DateTimeOffset endTime, string remoteClientAddress)
        {
            // groupId and isActive are value types boxed to non-null objects, so they are always
            // stored; applicationActivityId and remoteClientAddress drop out when null. The
            // interval keeps both offsets.
            return Change.CreateNew(changeId, EntityTypes.Activity, entityId, EntityValues.CreateNonNullValues(
                Value("name", name), Value("groupId", groupId), Value("applicationActivityId", applicationActivityId), Value("isActive", isActive),
                new ActivityTimeInterval(startTime, endTime).CreateFieldValue(), Value("remoteClientAddress", remoteClientAddress)));
        }

        public Change CreateApplicationGroupChange(ChangeLogSchema schema, RandomSequence changeId, int entityId, string name, string color, string textColor,
            byte[] icon16, byte[] icon32, int? folderId, string key, string fileName, string company, string fullPath, string description)
        {
            // Colors arrive as strings and are stored unchanged; folderId is left out when null.
            return Change.CreateNew(changeId, EntityTypes.Group, entityId, EntityValues.CreateNonNullValues(
                Value("name", name), Value("color", color), Value("textColor", textColor), Value("icon16", icon16), Value("icon32", icon32),
                Value("folderId", folderId), Value("key", key), Value("fileName", fileName), Value("company", company), Value("fullPath", fullPath),
                Value("description", description)));
        }

        public Change CreateDocumentGroupChange(RandomSequence changeId, int entityId, string name, string color, string textColor,
            byte[] icon16, byte[] icon32, int? folderId, string key, string groupType, string fullPath)
        {
            // Compared with an application group, fileName, company and description are absent and
            // groupType is present.
            return Change.CreateNew(changeId, EntityTypes.Group, entityId, EntityValues.CreateNonNullValues(
                Value("name", name), Value("color", color), Value("textColor", textColor), Value("icon16", icon16), Value("icon32", icon32),
                Value("folderId", folderId), Value("key", key), Value("groupType", groupType), Value("fullPath", fullPath)));
        }

        private static KeyValuePair<string, object> Value(string key, object value)
        {
            // Builds one named field; a null value is dropped later by CreateNonNullValues.
            return new KeyValuePair<string, object>(key, value);
        }
    }
}
