/*
 * Exception whose Message is the text built in the constructor, naming the entity class, the
 * attribute type and the error. Message is overridden because the base constructor is never given
 * this text.
 */
using System;

namespace miriDor.Controller.API.Exceptions
{
    class MetadataException : Exception
    {
        private string _message;

        public override string Message
        {
            get
            {
                return _message;
            }
        }

        public MetadataException(Type attrType, Type entityType, string error)
        {
            string message = "Metadata exception: Class " + entityType.Name + ", attribute + " + attrType.Name + " - " + error;
            _message = message;
        }
    }
}
