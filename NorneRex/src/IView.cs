/*
 * Window view contract extending WindowInterface: accepts Extras, repaints on request and reacts
 * to closing.
 */
using System.Windows;
using JalveTia;

namespace NorneRex
{
    public interface IView : WindowInterface
    {
        void setExtras(Extras extras);
        void paint();
        void closing();
    }
}
