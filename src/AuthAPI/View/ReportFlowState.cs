/*
 * Names the stages of a report flow; Processing is last, so Step1Email is the default.
 */
namespace Brimeto.AuthAPI.View
{
    public enum ReportFlowState
    {
        Step1Email,
        Step2Message,
        Step3ThankYou,
        Processing
    }
}
