/*
 * Translates between the four enums that describe an Outlook item kind (item type, default folder,
 * event source and navigation module) using one fixed table of six rows, one per kind. Each row
 * stores its four values keyed by their enum type, so From<F>().To<T>() builds a dictionary from
 * each row's F value to its T value. Source mappers are cached in a static dictionary per F, and
 * target mappers inside each source mapper per T, so each pair is built once. Looking up a value
 * that has no row throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Redemption;
using miriDor.Controller.Outlook.Events;

namespace miriDor.Controller.Outlook
{
    class OutlookEnumMapper
    {
        /// <summary>
        /// Holds one OutlookEnumMapperFrom&lt;F&gt; per F, stored as object and cast back in From.
        /// </summary>
        private static Dictionary<Type, object> buffer;

        private static List<OutlookEnumMapping> data; 

        static OutlookEnumMapper()
        {
            buffer = new Dictionary<Type, object>();

            data = new List<OutlookEnumMapping>();
            // Every row sets all four properties, because To<T> reads each row's value for both
            // the source and target types, and a missing one throws.
            data.Add(new OutlookEnumMapping()
            {
                ItemType = rdoItemType.olAppointmentItem,
                DefaultFolder = rdoDefaultFolders.olFolderCalendar,
                EventSource = OutlookEventSource.Calendar,
                NavigationModule = OlNavigationModuleType.olModuleCalendar
            });

            data.Add(new OutlookEnumMapping()
            {
                ItemType = rdoItemType.olContactItem,
                DefaultFolder = rdoDefaultFolders.olFolderContacts,
                EventSource = OutlookEventSource.Contact,
                NavigationModule = OlNavigationModuleType.olModuleContacts
            });

            data.Add(new OutlookEnumMapping()
            {
                ItemType = rdoItemType.olJournalItem,
                DefaultFolder = rdoDefaultFolders.olFolderJournal,
                EventSource = OutlookEventSource.Journal,
                NavigationModule = OlNavigationModuleType.olModuleJournal
            });

            data.Add(new OutlookEnumMapping()
            {
                ItemType = rdoItemType.olMailItem,
                DefaultFolder = rdoDefaultFolders.olFolderInbox,
                EventSource = OutlookEventSource.Mail,
                NavigationModule = OlNavigationModuleType.olModuleMail
            });

            data.Add(new OutlookEnumMapping()
            {
                ItemType = rdoItemType.olNoteItem,
                DefaultFolder = rdoDefaultFolders.olFolderNotes,
                EventSource = OutlookEventSource.Note,
                NavigationModule = OlNavigationModuleType.olModuleNotes
            });

            data.Add(new OutlookEnumMapping()
            {
                ItemType = rdoItemType.olTaskItem,
                DefaultFolder = rdoDefaultFolders.olFolderTasks,
                EventSource = OutlookEventSource.Task,
                NavigationModule = OlNavigationModuleType.olModuleTasks
            });
        }

        /// <summary>
        /// Any type is accepted as F, but when F is not one of the four stored enum types the later
        /// To call throws while reading the rows.
        /// </summary>
        public static OutlookEnumMapperFrom<F> From<F>()
        {
            if (!buffer.ContainsKey(typeof(F)))
            {
                buffer[typeof (F)] = BuildType<F>();
            }

            return buffer[typeof(F)] as OutlookEnumMapperFrom<F>;
        }

        private static OutlookEnumMapperFrom<F> BuildType<F>()
        {
            var mapper = new OutlookEnumMapperFrom<F>(data);
            return mapper;
        }

    }
    class OutlookEnumMapperFrom<F>
    {
        private Dictionary<Type, object> buffer;

        private List<OutlookEnumMapping> data;

        public OutlookEnumMapperFrom(List<OutlookEnumMapping> data)
        {
            this.data = data;
            buffer = new Dictionary<Type, object>();
        }

        /// <summary>
        /// Builds the dictionary on first use for this T; for example,
        /// From&lt;rdoItemType&gt;().To&lt;OutlookEventSource&gt;() maps olTaskItem to Task. If two
        /// rows shared an F value, the later row would overwrite the earlier one.
        /// </summary>
        public OutlookEnumMapperTo<F, T> To<T>()
        {
            var fromT = typeof (T);
            if (!buffer.ContainsKey(fromT))
            {
                var mapper = new OutlookEnumMapperTo<F, T>();
                foreach (var mapping in data)
                {
                    mapper.SetValue(mapping.GetValue<F>(), mapping.GetValue<T>());
                }
                buffer[fromT] = mapper;
            }

            return buffer[typeof(T)] as OutlookEnumMapperTo<F, T>;

        }

        private OutlookEnumMapperTo<T0, T> BuildType<T0, T>()
        {
            var mapper = new OutlookEnumMapperTo<T0, T>();
            return mapper;
        }
    }
    class OutlookEnumMapperTo<F, T>
    {
        private Dictionary<F, T> mappings;

        public OutlookEnumMapperTo()
        {
            mappings = new Dictionary<F, T>();
        }

        public void SetValue(F from, T to)
        {
            mappings[from] = to;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a value that no row maps.
        /// </summary>
        public T GetValue(F from)
        {
            return mappings[from];
        }
    }

    /// <summary>
    /// One table row; each value is stored under its own enum type as key, which lets
    /// GetValue&lt;T&gt; choose the property by type alone.
    /// </summary>
    class OutlookEnumMapping
    {
        private Dictionary<Type, object> data = new Dictionary<Type, object>();

        public T GetValue<T>()
        {
            // Unboxes, so T must be exactly the stored enum type, and reading a value that was
            // never set throws.
            return (T) data[typeof(T)];
        }

        public rdoItemType ItemType
        {
            get
            {
                return (rdoItemType)data[typeof(rdoItemType)];
            }
            set
            {
                data[typeof(rdoItemType)] = value;
            }
        }

        public rdoDefaultFolders DefaultFolder
        {
            get
            {
                return (rdoDefaultFolders)data[typeof(rdoDefaultFolders)];
            }
            set
            {
                data[typeof(rdoDefaultFolders)] = value;
            }
        }

        public OutlookEventSource EventSource
        {
            get
            {
                return (OutlookEventSource) data[typeof (OutlookEventSource)];
            }
            set
            {
                data[typeof (OutlookEventSource)] = value;
            }
        }

        public OlNavigationModuleType NavigationModule
        {
            get
            {
                return (OlNavigationModuleType)data[typeof (OlNavigationModuleType)];
            }
            set
            {
                data[typeof(OlNavigationModuleType)] = value;
            }
        }
    }
}
