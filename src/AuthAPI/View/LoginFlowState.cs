/*
 * Names the stages of a login flow; Processing, value 0, is the default.
 */
namespace Brimeto.AuthAPI.View
{
    public enum LoginFlowState
    {
        Processing,
        Email,
        Token,
        Finished
    }
}
