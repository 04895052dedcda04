/*
 * Base shared by IView and IViewHolder: set the program mode, read back Extras.
 */
using JalveTia;

namespace NorneRex
{
    public interface WindowInterface
    {
        void setProgramMode(ProgramMode programMode);
        Extras getExtras();
    }
}
