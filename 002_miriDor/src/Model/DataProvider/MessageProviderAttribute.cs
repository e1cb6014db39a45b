using System;

namespace miriDor.Model.DataProvider
{
    /// <summary>
    /// Selects the data provider of the message database (the MainProvider attribute selects the
    /// main database).
    /// </summary>
    internal class MessageProviderAttribute : Attribute
    {
    }
}
