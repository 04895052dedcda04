/*
 * Lets a caller set a window's program mode through one method.
 */
namespace JalveTia
{
    public interface WindowInterface
    {
        void setProgramMode(ProgramMode programMode);
    }
}
