namespace EvoControl.ViewModels;

/// <summary>
/// Page that seats the panelists of the session (Session.Panel with their Seat).
/// </summary>
public partial class PanelistSelectionViewModel : ViewModelBase, IPageViewModel
{
}
