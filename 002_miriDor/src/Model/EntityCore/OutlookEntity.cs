/*
 * Base for Outlook items stored locally, keyed by an auto-incremented internalLocalId, with the
 * Outlook entry, parent and store ids left abstract for subclasses. It adds an app namespace that
 * marks items an app created. It also adds external id and data fields, where a generated
 * temporary id can be recognised by its prefix.
 */
using System;
using miriDor.Model.Annotations;
using miriDor.Model.Entities;
using miriDor.Settings;
using NPoco;

using Type = miriDor.Settings.OutlookEntityType;

namespace miriDor.Model.EntityCore
{
    [PrimaryKey("internalLocalId", AutoIncrement = true)]
    [AlternativeDatabase("velvetoMessageData")]
    abstract class OutlookEntity : Entity
    {
        /// <summary>
        /// type is an Ignore property, so it is set per instance and never stored.
        /// </summary>
        public OutlookEntity(Type type) : base() {
            this.type = type;
        }
        
        [NotNull]
        [Column]
        [NoCompare]
        public int internalLocalId { get; set; }
        
        [Column]
        [Annotations.Visibility(Annotations.Visibility.Hidden)]
        public string appNamespace { get; set; }
        
        [NotNull]
        [NPoco.Column]
        public abstract String entryId { get; set; }

        [NPoco.Column]
        [NotNull]
        [Annotations.Visibility(Annotations.Visibility.Hidden)]
        public abstract String parentEntryId { get; set; }

        [Annotations.Visibility(Annotations.Visibility.Hidden)]
        [NotNull]
        [NPoco.Column]
        public abstract string storeId { get; set; }

        [NPoco.Column]
        public string externalId { get; set; }

        [NPoco.Column]
        public string externalData { get; set; }

        [Ignore]
        public string inspectorId { get; set; }

        [Ignore]
        public Type type { get; set; }

        public bool IsAppCreated()
        {
            // Any non-blank namespace counts as app-created.
            return !String.IsNullOrWhiteSpace(appNamespace);
        }

        public static System.Type MapEntityType(OutlookEntityType type)
        {
            // Only Appointment and Task map to entity classes; any other type, such as Contact,
            // throws.
            if (type == OutlookEntityType.Appointment)
            {
                return typeof(CalendarItem);
            }
            else if (type == OutlookEntityType.Task)
            {
                return typeof(Model.Entities.Task);
            }
            else
                throw new ArgumentException(" Entitytype " + type.ToString() + " not supported! ");
        }

        public static string GenerateTemporaryId()
        {
            // The prefix followed by the current tick count; IsTemporary tests externalId for the
            // same prefix.
            return "velvetoTemp" + DateTime.Now.Ticks;
        }

        public bool IsTemporary()
        {
            return externalId.StartsWith("velvetoTemp");
        }
    }
}
