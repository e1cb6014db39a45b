/*
 * A persisted folder entity mapped to the 'folders' table, where only attributed properties are
 * stored as columns. Entry id and store id share one index and parent entry id has its own.
 * EqualsEntity compares two folders property by property.
 */
using System;
using miriDor.Settings;
using miriDor.Model.EntityCore;
using NPoco;
using KellermanSoftware.CompareNetObjects;
using Redemption;

namespace miriDor.Model.Entities
{
    using Annotations;
    using EntityCore;
    

    [TableName("folders"), ExplicitColumns]
    class Folder : OutlookEntity
    {
        public Folder()
            : base(OutlookEntityType.Folder)
        { }

        [Column]
        [Index("foldersEntryIdStoreId")]
        public override string entryId
        {
            get;
            set;
        }
        
        [Column]
        [Index("foldersParentEntryId")]
        public override string parentEntryId
        {
            get;
            set;
        }

        [Column]
        [Index("foldersEntryIdStoreId")]
        public override string storeId
        {
            get;
            set;
        }

        [Column]
        public string folderName
        {
            get;
            set;
        }

        [Column]
        public Redemption.rdoItemType defaultItemType
        {
            get;
            set;
        }

        /// <summary>
        /// Compares with CompareNetObjects, skipping members marked Ignore or NoCompare; a null or
        /// non-Folder argument throws ArgumentException instead of returning false.
        /// </summary>
        public bool EqualsEntity(object obj)
        {
            if (obj == null)
                throw new ArgumentException("obj cannot be null");
            if (!(obj is Folder))
                throw new ArgumentException("obj must be of type Folder");
            CompareLogic comp = new CompareLogic();
            comp.Config.AttributesToIgnore.Add(typeof(IgnoreAttribute));
            comp.Config.AttributesToIgnore.Add(typeof(NoCompareAttribute));
            
            ComparisonResult comparison = comp.Compare(this, obj);
            bool result = comparison.AreEqual;
            return result;
        }
    }
}
