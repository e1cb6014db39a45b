using System;
using miriDor.Model.Annotations;
using miriDor.Model.Entities;
using miriDor.Model.Exceptions;
using miriDor.Utilities;

namespace miriDor.Model.EntityCore
{
    /// <summary>
    /// Wraps an entity for transfer and reads its creation and validation URLs from attributes on
    /// the entity's runtime type.
    /// </summary>
    class TransferableEntity
    {
        public Entity Entity
        {
            get;
            set;
        }
        public virtual Contact[] Recipients
        {
            get;
            set;
        }

        public string ServerResult
        {
            get;
            set;
        }

        /// <summary>
        /// The entity is required because Name and the URL properties reflect over its runtime
        /// type.
        /// </summary>
        public TransferableEntity(Entity entity)
        {
            if (entity == null)
                throw new ArgumentNullException("entity");
            Entity = entity;
        }

        /// <summary>
        /// Returns description of an entity, currently the name of the entity type
        /// </summary>
        public string Name
        {
            get
            {
                if (Entity == null)
                    return "n/a";
                var type = Entity.GetType();
                // Built from the runtime type name, so a Post yields
                // "IPM.velveto.transferables.Post"; renaming an entity class changes this value.
                return "IPM.velveto.transferables." + type.Name;
            }
        }

        /// <summary>
        /// This URL is used to create the entity on the server side
        /// </summary>
        public RequestUrl CreationUrl
        {
            get
            {
                return ParseUrlFromType(typeof(CreationUrlAttribute));
            }
        }

        /// <summary>
        /// This URL can be used to check whether the UUID is still valid
        /// </summary>
        public RequestUrl ValidationUrl
        {
            get
            {
                return ParseUrlFromType(typeof(ValidationUrlAttribute));
            }
        }

        protected RequestUrl ParseUrlFromType(Type attributeType)
        {
            // Attributes are looked up on the runtime type without inheritance, so a subclass must
            // carry its own URL attributes.
            var type = Entity.GetType();
            var attributes = type.GetCustomAttributes(attributeType, false);
            if (attributes.Length == 0)
                throw new MetadataException(attributeType, type, MetadataExceptionType.AttributeMissing);
            if (attributes.Length > 1)
                throw new MetadataException(attributeType, type, MetadataExceptionType.AttributeIsNoArray);
            var attribute = attributes[0] as UrlAttribute;
            string url = null;
            try
            {
                // Placeholders in the URL template are filled from the entity's members; an
                // ArgumentException from formatting is reported as a wrong URL parameter.
                url = StringUtil.FormatStringObjectMembers(attribute.Url, Entity);
            }
            catch (ArgumentException)
            {
                throw new MetadataException(attributeType, type, MetadataExceptionType.WrongParameterInURL);
            }

            return new RequestUrl { Method = attribute.Method, Url = url };
        }

        /// <summary>
        /// Default behaviour is to register and transfer every entity; subclasses override these
        /// hooks to opt out.
        /// </summary>
        public virtual bool NeedsRegistration()
        {
            return true;
        }

        public virtual bool NeedsTransfer()
        {
            return true;
        }

        public virtual void OnAfterRegistration()
        {

        }

        /// <summary>
        /// Returns null by default, meaning no notification is produced.
        /// </summary>
        public virtual Notification CreateNotification()
        {
            return null;
        }
    }
}
