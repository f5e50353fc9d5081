using CommunityToolkit.Maui;

namespace QuaviTec;

/// <summary>
/// The program's start: the platform calls CreateMauiApp, which makes App.
/// </summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit();
        return builder.Build();
    }
}
