/*
 * Three categories of web request failure, numbered 1 to 3.
 */
namespace miriDor.Settings
{
    public enum WebRequestError
    {
        InternalError = 1,
        ApiContractViolation = 2,
        ServerError = 3
    }
}
