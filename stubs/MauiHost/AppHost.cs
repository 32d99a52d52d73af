// Stand-in for the MAUI platform host: starts the app as a platform does (MauiProgram → App → Window → AppShell → MainPage) with a UI thread, handlers and alerts.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace MauiHost;

public sealed partial class AppHost
{
    public UiLoop Loop { get; }
    Window Window { get; }
    Shell Shell { get; }
    SolteDex.MainPage MainPage { get; }
    readonly IMauiContext context;

    /// <summary>The page on top: the last modal, else the Shell's current page.</summary>
    public Page CurrentPage => Window.Navigation.ModalStack.LastOrDefault() ?? Shell.CurrentPage ?? MainPage;

    /// <summary>Starts the app on the calling thread, which becomes the UI thread.</summary>
    public AppHost()
    {
        Loop = new UiLoop();
        focused = null;
        SynchronizationContext.SetSynchronizationContext(Loop);
        DispatcherProvider.SetCurrent(new LoopDispatcherProvider(Loop));
        HostPlatform.Install();

        var mauiApp = SolteDex.MauiProgram.CreateMauiApp();
        context = new MauiContext(new Services(mauiApp.Services));
        var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
        Attach(app, new StubHandler<IApplication>());
        Window = (Window)((IApplication)app).CreateWindow(new ActivationState(context));
        Attach(Window, new StubHandler<IWindow>());
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();

        // What the Shell handler does: a handler on Window.Page (the window's alerts subscribe then),
        // pages enabled, focus answered, and the first ShellContent made (parenting it fires Loaded).
        Shell = (Shell)Window.Page!;
        Attach(Shell, new StubViewHandler());
        Window.ModalPushing += (s, e) => Enable(e.Modal);
        Enable(Shell);
        MainPage = (SolteDex.MainPage)Content(Shell.CurrentItem.CurrentItem.CurrentItem);
        Loop.Drain();
    }

    void Attach(IElement element, IElementHandler handler) { handler.SetMauiContext(context); element.Handler = handler; }

    Page Content(ShellContent content) => (Page)((IShellContentController)content).GetOrCreateContent();

    /// <summary>Shell navigation to a route: the content of that route is made and shown, and appears.</summary>
    void GoTo(string route)
    {
        var content = Shell.Items.SelectMany(i => i.Items).SelectMany(s => s.Items)
            .FirstOrDefault(c => string.Equals(c.Route, route, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Route inconnue : " + route);
        if (Shell.CurrentPage is IPageController old) old.SendDisappearing();
        var section = (ShellSection)content.Parent;
        Shell.CurrentItem = (ShellItem)section.Parent;
        Shell.CurrentItem.CurrentItem = section;
        section.CurrentItem = content;
        ((IPageController)Content(content)).SendAppearing();
    }

    // Pages are "platform enabled" (alerts are shown) and every element answers focus requests.
    static VisualElement? focused;
    static void Enable(Element root)
    {
        void hook(Element e)
        {
            if (e is Page p) p.IsPlatformEnabled = true;
            if (e is VisualElement v)
                v.FocusChangeRequested += (s, a) => { SetFocus(v, a.Focus); a.Result = true; };
        }
        hook(root);
        foreach (var e in root.GetVisualTreeDescendants().OfType<Element>()) hook(e);
        root.DescendantAdded += (s, a) => hook(a.Element);
    }

    /// <summary>Focus as the platform reports it: the focused element before loses it.</summary>
    static void SetFocus(VisualElement v, bool focus)
    {
        if (focus && focused != v) { focused?.SetValue(VisualElement.IsFocusedPropertyKey, false); focused = v; }
        if (!focus && focused == v) focused = null;
        v.SetValue(VisualElement.IsFocusedPropertyKey, focus);
    }
    static void Unfocus() { if (focused != null) SetFocus(focused, false); }

    static Task<bool> OnAlert(Page page, AlertArguments a)
    {
        Console.WriteLine($"! Alerte {a.Title}: {a.Message} [{a.Accept ?? a.Cancel}]");
        return Task.FromResult(true);
    }

    /// <summary>The window's services: the app's, and the alert presenter MAUI looks up by key.</summary>
    sealed class Services(IServiceProvider inner) : IServiceProvider, IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => inner.GetService(serviceType);
        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            serviceType == typeof(Func<Page, AlertArguments, Task<bool>>) && Equals(serviceKey, "Microsoft.Maui.Controls.DisplayAlert")
                ? (Func<Page, AlertArguments, Task<bool>>)OnAlert
                : ((IKeyedServiceProvider)inner).GetKeyedService(serviceType, serviceKey);
        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"{serviceType} '{serviceKey}'");
    }

    /// <summary>A handler that only carries the MauiContext, as the platform's handlers do.</summary>
    sealed class StubHandler<T>() : Microsoft.Maui.Handlers.ElementHandler<T, object>(new PropertyMapper<T>(), new CommandMapper<T>()) where T : class, IElement
    {
        protected override object CreatePlatformElement() => new();
    }
    sealed class StubViewHandler() : Microsoft.Maui.Handlers.ViewHandler<IView, object>(new PropertyMapper<IView>(), new CommandMapper<IView>())
    {
        protected override object CreatePlatformView() => new();
    }
}
