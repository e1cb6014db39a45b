/*
 * Kinds of metadata errors, with implicit values 0 through 4.
 */
namespace miriDor.Model.Exceptions
{
    public enum MetadataExceptionType
    {
        AttributeMissing, 
        AttributeIsNoArray, 
        WrongParameterInURL,
        NoDefaultConstructor,
        AttributeIsNull
    }
}
