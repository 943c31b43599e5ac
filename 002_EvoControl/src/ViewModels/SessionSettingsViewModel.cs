namespace EvoControl.ViewModels;

/// <summary>
/// Page that sets up the session: the method (Session.SelectedMethod), its presentation time and options.
/// </summary>
public partial class SessionSettingsViewModel : ViewModelBase, IPageViewModel
{
}
