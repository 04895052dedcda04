/*
 * Holds together a key, its description, a keyboard hotkey, and the routed command and binding
 * that it triggers.
 */
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Controls;

using NorneRex;
using JalveTia;


using System.Timers;
using System.Windows.Resources;

using Microsoft.Win32;

namespace TelbeNix {
internal class Trigger {
        
    internal JalveTia.Extras.Key key;
    internal string description;
    internal Key hotkey;
    internal RoutedCommand routedCommand;
    internal CommandBinding commandBinding;
}
}
