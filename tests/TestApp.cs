using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Tests.TestApp))]

namespace Tests
{
    /// <summary>
    /// Headless Avalonia for the view-model tests.
    /// </summary>
    public class TestApp : Application
    {
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
