// Stand-in for the CommunityToolkit.Maui package: the Popup view, ShowPopupAsync, the toolkit XAML
// namespace and UseMauiCommunityToolkit. Nothing is drawn here: a shown popup is put under its page
// (Parent), so styles, bindings and Dispatcher work, and is listed in Popup.OpenPopups until it is
// closed, so a host can show it and press its buttons.
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui.Views
{
    public class Popup : ContentView
    {
        static readonly ObservableCollection<Popup> open = new ObservableCollection<Popup>();

        /// <summary>The popups shown and not yet closed, oldest first; CollectionChanged tells of
        /// each one opened or closed.</summary>
        public static ReadOnlyObservableCollection<Popup> OpenPopups { get; } = new ReadOnlyObservableCollection<Popup>(open);

        TaskCompletionSource closed;

        public Size Size { get; set; }
        public Color Color { get; set; }
        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; }

        /// <summary>Closes the popup at once; the token has nothing left to cancel.</summary>
        public Task CloseAsync(CancellationToken token = default)
        {
            if (open.Remove(this))
            {
                closed.TrySetResult();
            }
            return Task.CompletedTask;
        }

        internal Task Show(Page page, CancellationToken token)
        {
            Parent = page;
            closed = new TaskCompletionSource();
            open.Add(this);
            return closed.Task.WaitAsync(token);
        }
    }

    public static class PopupExtensions
    {
        /// <summary>Shows popup over page; the task ends when the popup is closed, or when token is
        /// cancelled (which stops the wait, not the popup).</summary>
        public static Task ShowPopupAsync(this Page page, Popup popup, CancellationToken token = default) => popup.Show(page, token);
    }
}

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>The toolkit needs no services here, so the builder is returned as it is.</summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}
