namespace EvoControl.ViewModels;

/// <summary>
/// Page that chooses the samples of the session (Session.Samples).
/// </summary>
public partial class SampleSelectionViewModel : ViewModelBase, IPageViewModel
{
}
