/*
 * Main window contract covering configuration, connection, opening visualizers, and which
 * interface kinds are enabled.
 */
using System;
using System.Windows;
using JalveTia;

namespace NorneRex
{
    public interface MainWindowInterface
    {
        void setConfigParams(Extras extra);
        Status connect();
        Status disconnect();
        /// <summary>
        /// Read-only here, unlike the settable roi on IVisualizer.
        /// </summary>
        Tuple<Point, Point> roi { get; }
        int showVisualizer(Extras extras);
        /// <summary>
        /// Takes an int handle, the same type showVisualizer returns.
        /// </summary>
        void closeWindow(int handle);
        bool interfaceEthernet { get; }
        bool interfaceUsb { get; }
        bool interfaceBltstream { get; }
    }
}
