/*
 * Tests the application shell: embedded resources, saved user settings, page navigation through
 * the DI container, and the result of script operations on a view model. TestPage records whether
 * it was disposed and whether the store already held it when OnNavigateToCompleted ran. This lets
 * the navigation test check both the order of steps and the cleanup. Its Wait wraps
 * StartScriptOperation around a waiting script, so the last test can drive a normal end, a timed
 * end and a cancel.
 */
using EvoControl.Measurement.Scripting;
using EvoControl.Properties;
using EvoControl.Services;
using EvoControl.Stores;
using EvoControl.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace EvoControl.Tests;

public class ShellTests
{
    /// <summary>
    /// The store comes in through the primary constructor, so the container passes in the same
    /// singleton that navigation uses.
    /// </summary>
    public sealed class TestPage(NavigationStore store) : ViewModelBase, IDisposable
    {
        public bool Disposed { get; private set; }
        public bool ArrivedAsCurrent { get; private set; }

        /// <summary>
        /// This is true only if the store already points at this page when the hook runs.
        /// </summary>
        public override void OnNavigateToCompleted() => ArrivedAsCurrent = store.CurrentViewModel == this;

        public void Dispose() => Disposed = true;

        public Task<bool> Wait(int total, TimeSpan? duration) =>
            StartScriptOperation(new WaitingProgressScript { Total = total, ReportsProgress = true }, Resources.WaitingForNextRound, duration, true);
    }

    [Fact]
    public void Resources_are_embedded_under_the_names_the_designer_classes_ask_for()
    {
        // SessionOverviewViewModel's header; FileResources holds the third-party licence texts
        Assert.Equal("Session overview", Resources.SessionOverviewHeader);
        Assert.StartsWith("Newtonsoft.Json", FileResources.MITJSON);
    }

    [Fact]
    public void A_user_setting_is_saved_and_read_back()
    {
        // fresh instances, so Settings.Default of other tests is neither saved nor reloaded here
        var before = new Settings().topview_rotate;
        // Adding 90 to the stored value makes the read-back differ from the old value, so a save
        // that does nothing cannot pass.
        var written = new Settings { topview_rotate = before + 90 };
        written.Save();
        try
        {
            Assert.Equal(before + 90, new Settings().topview_rotate);
        }
        finally
        {
            // Puts the old value back and saves it, so the user settings end as they began even
            // when the assertion fails.
            written.topview_rotate = before;
            written.Save();
        }
    }

    [Fact]
    public void Navigate_disposes_the_old_page_and_shows_the_new_one()
    {
        var services = new ServiceCollection();
        services.AddSingleton<NavigationStore>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<NavigationService>();
        services.AddTransient<TestPage>();
        // Each call resolves a new transient TestPage, which is what makes the two navigations
        // produce distinct pages.
        services.AddSingleton<Func<TestPage>>(s => () => s.GetRequiredService<TestPage>());
        using var provider = services.BuildServiceProvider();
        var main = provider.GetRequiredService<MainViewModel>();
        var announced = 0;
        // Counts only CurrentViewModel notifications, so two navigations must raise exactly two.
        main.PropertyChanged += (_, e) => announced += e.PropertyName == nameof(MainViewModel.CurrentViewModel) ? 1 : 0;
        var navigation = provider.GetRequiredService<NavigationService>();

        navigation.Navigate<TestPage>();
        var first = Assert.IsType<TestPage>(main.CurrentViewModel);
        navigation.Navigate<TestPage>();
        var second = Assert.IsType<TestPage>(main.CurrentViewModel);

        Assert.NotSame(first, second);
        Assert.True(first.Disposed);
        Assert.False(second.Disposed);
        Assert.True(second.ArrivedAsCurrent);
        Assert.Equal(2, announced);
    }

    [Fact]
    public async Task StartScriptOperation_returns_true_only_when_the_user_cancels()
    {
        var page = new TestPage(new NavigationStore());

        Assert.False(await page.Wait(100, null));
        // the duration ends the run early, but that is no cancel by the user
        Assert.False(await page.Wait(30_000, TimeSpan.FromMilliseconds(100)));

        // The task is not awaited yet, so the operation is still running while its message is
        // checked and the cancel command is run.
        var waiting = page.Wait(30_000, null);
        Assert.Equal(Resources.WaitingForNextRound, page.OperationMessage);
        page.CancelOperationCommand.Execute(null);
        Assert.True(await waiting.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Null(page.OperationMessage);
    }
}
