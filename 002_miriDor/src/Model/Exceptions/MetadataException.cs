/*
 * Builds a readable message about misused entity metadata from the attribute type, the entity type
 * and the problem kind. It exposes that message through an overridden Message, while the base
 * exception's own message stays at its default.
 */
using System;
using miriDor.Model.EntityCore;

namespace miriDor.Model.Exceptions
{
    class MetadataException : Exception
    {

        private String _message;

        public override String Message
        {
            get { return _message; }
        }

        public MetadataException(Type attrType, Type entityType, MetadataExceptionType type)
        {
            var message = "Metadata exception: ";

            // Each case names both types except NoDefaultConstructor, which names only the entity.
            // A kind without a case leaves just the "Metadata exception: " prefix.
            switch (type)
            {
                case MetadataExceptionType.AttributeMissing:
                    message += "Attribute " + attrType.Name + " is missing on entity " + entityType.Name + "!";
                    break;

                case MetadataExceptionType.AttributeIsNoArray:
                    message += "Attribute " + attrType.Name + " is present more than once on entity " + entityType.Name + "!";
                    break;

                case MetadataExceptionType.WrongParameterInURL:
                    message += "Attribute " + attrType.Name + " contains property which does not exist in entity " + entityType.Name + "!";
                    break;

                case MetadataExceptionType.AttributeIsNull:
                    message += "Attribute " + attrType.Name + " is not present on entity " + entityType.Name + "!";
                    break;

                case MetadataExceptionType.NoDefaultConstructor:
                    message += "Entity " + entityType.Name + " is missing a default constructor!";
                    break;

            }


                _message = message;
        }


    }
}
