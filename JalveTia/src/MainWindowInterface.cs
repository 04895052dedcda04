/*
 * Exposes the start and end X and Y coordinates of a region of interest as read-only values.
 */
namespace JalveTia
{
    public interface MainWindowInterface
    {
        double roiStartX { get; }
        double roiStartY { get; }
        double roiEndX { get; }
        double roiEndY { get; }
    }
}
