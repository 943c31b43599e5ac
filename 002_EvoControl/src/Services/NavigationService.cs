/*
 * Switches the view model held in the shared NavigationStore by building the target from a factory
 * registered in the service provider, then announcing the arrival to it.
 */
using EvoControl.Stores;
using EvoControl.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace EvoControl.Services
{
    public class NavigationService(NavigationStore navigationStore,
                                    IServiceProvider serviceProvider)
    {
        public void Navigate<TViewModel>() where TViewModel : ViewModelBase
        {
            Func<TViewModel> navigator = serviceProvider.GetRequiredService<Func<TViewModel>>();
            // The outgoing model is disposed before the factory builds its replacement.
            if (navigationStore.CurrentViewModel is IDisposable disposable)
            {
                disposable.Dispose();
            }
            navigationStore.CurrentViewModel = navigator();
            navigationStore.CurrentViewModel.OnNavigateToCompleted();
        }
    }
}
