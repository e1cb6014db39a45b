/*
 * A serializable exception that can carry a message and be rebuilt from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace miriDor.Controller.API.Exceptions
{
    [Serializable]
    internal class APIException : Exception
    {
        public APIException(string message) : base(message)
        {
        }

        public APIException()
        {
        }

        /// <summary>
        /// Serialization uses this constructor to restore the message and base exception state.
        /// </summary>
        public APIException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
