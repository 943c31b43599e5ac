namespace EvoControl.ViewModels;

/// <summary>
/// Marks a view model that the host window shows as a whole page.
/// </summary>
public interface IPageViewModel
{
}
