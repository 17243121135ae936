/*
 * The test run's settings: one test at a time, since the tests share the process's environment
 * and Avalonia's headless application, which is the program's own App.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(SecteurFacile.Tests.Application))]

namespace SecteurFacile.Tests;

public static class Application
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
