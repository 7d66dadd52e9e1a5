/*
 * Declares three enumerations of named integer constants.
 */
namespace Brimeto.AuthAPI
{
    public enum ApplicationGUIStatus
    {
        Checking,
        FreeApp,
        /// <summary>
        /// Setting 3 leaves value 2 unnamed, so Trial through AppNeedsUpdate take the values 4 to
        /// 7.
        /// </summary>
        Unlicensed = 3,
        Trial,
        Licensed,
        GetInTouch,
        AppNeedsUpdate
    }


    public enum ApplicationFilter
    {
        All,
        BIM,
        CAD
    }

    public enum LicenseProgressStatus
    {
        GetInTouch,
        UseNumber,
        Slice
    }
}
