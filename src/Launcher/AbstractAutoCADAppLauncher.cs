using System.Collections.Generic;

namespace Brimeto.Launcher
{
    internal abstract class AbstractAutoCADAppLauncher : AbstractAppLauncher
    {
        /// <summary>
        /// Empty means no variant, so Start passes "ACAD" as the product and GetLatest receives the
        /// empty string.
        /// </summary>
        internal virtual string AcadVariant { get => ""; }
        internal override AppType AppType => AppType.AutoCAD;

        internal override bool Start(string[] args = null)
        {
            // Find Latest Installed Version of AutoCAD
            var autoCADInstallation = OwnACCL.AutoCADFinder.GetLatest(AcadVariant);

            // With args {"-x"} and no variant the list becomes "/Product", "ACAD", "--", "-x".
            List<string> launcherArgs = new List<string> { "/Product", string.IsNullOrWhiteSpace(AcadVariant) ? "ACAD" : AcadVariant };
            if ( !(args is null) && args.Length > 0) // If the array of args is not null and it is not empty.
            {
                // Pass -- as a separator to indicate that the args on either side are separate.
                launcherArgs.Add("--");
                launcherArgs.AddRange(args);
            }
            // A null installation passes a null exe path on to StartWithExe.
            return StartWithExe(autoCADInstallation?.AcadExe, launcherArgs);
        }
    }
}
