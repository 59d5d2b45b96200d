using JalnoVan.Linux.Models;

namespace JalnoVan.Linux.ViewModels
{
    /// <summary>
    /// What the main view model asks of its window while a track plays.
    /// </summary>
    public interface IMainWindow
    {
        int updateSliderValue(double value, string elapsedTime, string leftTime);
        int updateTrackSelection(Track track);
    }
}
