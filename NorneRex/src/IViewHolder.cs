/*
 * Holder contract for a view that, beyond the IView-like calls, is fed LorvedorFrame data and
 * reports channel selection back.
 */
using System.Windows.Controls;
using JalveTia;

namespace NorneRex
{
    public interface IViewHolder : WindowInterface
    {
        void setExtras(Extras extras);
        void setData(LorvedorFrame frame);
        void paint();
        void closing();
        /// <summary>
        /// Yields two ints through out parameters for the given frame; callers read both after the
        /// call.
        /// </summary>
        void getFilters(LorvedorFrame frame, out int sequence, out int chInd);
        LorvedorFrame getCurrentChannel(out int chInd);
    }
}
