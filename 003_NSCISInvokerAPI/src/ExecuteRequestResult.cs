/*
 * Outcome of ExecuteRequest.Invoke; the endpoint answers 200 for OK and 500 for Error.
 */
namespace NS_CIS_Invoker_API
{
    public enum ExecuteRequestResult
    {
        OK,
        Error
    }
}
