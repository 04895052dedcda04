/*
 * Visualizer contract for adding and removing IViewHolder controls, sharing mouse position and
 * region of interest, and rerunning analysis.
 */
using System;
using System.Windows;
using JalveTia;

namespace NorneRex
{
    public interface IVisualizer
    {
        void addControl(IViewHolder afterThis, Extras extras);
        void removeControl(IViewHolder element);
        Point mousePos { get; set;}
        /// <summary>
        /// The region is a pair of points; this interface allows it to be set as well as read.
        /// </summary>
        Tuple<Point, Point> roi { get; set; }
        void refreshAnalysis();
    }
}
