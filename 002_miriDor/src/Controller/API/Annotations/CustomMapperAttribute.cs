using System;

namespace miriDor.Controller.API.Annotations
{
    /// <summary>
    /// Attribute which specifies the mapped type for custom handler implementations
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    class CustomMapperAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// The type that is handled by the annotated class
        /// </summary>
        public Type MappedType { set; get; }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates an instance of the current attribute and specifies the mapped type
        /// </summary>
        /// <param name="type"></param>
        public CustomMapperAttribute(Type type)
        {
            // The type is stored as given, with no null check.
            MappedType = type;
        }

        #endregion
    }
}
