using System;

namespace Brimeto.RefMan.Model
{
    /// <summary>
    /// Steps of a drawing's run. CadFileProcess tests them in this order and ChangeToNextState
    /// walks the bits upwards, so the values keep that order.
    /// </summary>
    [Flags]
    public enum CadFileOperations
    {
        None = 0,
        Read = 1,
        DeleteXrefs = 2,
        RenameXrefs = 4,
        BindXrefs = 8,
        Purge = 16,
        Write = 32
    }

    /// <summary>
    /// The screen the window shows.
    /// </summary>
    public enum RefManOperation
    {
        AddFiles,
        None,
        Bind,
        Rename,
        Waiting,
        Results
    }

    public enum RefManStatus
    {
        Authorising,
        Ready,
        NotAuthorised,
        UpdatesAvailable,
        Working
    }

    /// <summary>
    /// The xref layer overrides in AutoCAD's order; XrefOverride passes them as their integer code.
    /// </summary>
    public enum XrefProp
    {
        On,
        Freeze,
        Lock,
        Plot,
        Color,
        Linetype,
        Lineweight,
        Transparency,
        PlotStyle,
        NewVPFreeze,
        Description
    }
}
