/*
 * Raised when a predicate holds a null the SQL translation rejects.
 */
using System;

namespace miriDor.Model.Exceptions
{

    class LinqException : Exception
    {
        public LinqException(string message) : base(message) { }
    }
}
