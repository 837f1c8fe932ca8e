// Stand-in for the host program's TeltaTro.MelsaNex.Dialogs.InputUtility: modifier key state.
using System.Windows.Input;

namespace TeltaTro.MelsaNex.Dialogs
{
    public static class InputUtility
    {
        public static bool IsShiftPressed => (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        public static bool IsCtrlPressed => (Keyboard.Modifiers & ModifierKeys.Control) != 0;
    }
}
