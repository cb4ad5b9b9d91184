using System.Runtime.CompilerServices;

namespace Zenvitor.PosMini.WinForms;

/// <summary>Mono's WinForms has no Control.DeviceDpi (nor LogicalToDeviceUnits) and paints at 96 dpi.</summary>
internal static class ControlDpi
{
    internal static int Of(Control control)
    {
        try { return Device(control); }
        catch (MissingMethodException) { return 96; }
    }

    // Apart and not inlined, so Mono's missing member fails inside Of's try.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int Device(Control control) => control.DeviceDpi;
}
