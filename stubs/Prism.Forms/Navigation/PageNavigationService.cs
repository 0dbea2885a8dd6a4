// Stands in for Prism.Forms' PageNavigationService: navigation by registered page names over
// Application.MainPage, FlyoutPage.Detail, NavigationPage stacks and the modal stack.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.Common;
using Prism.Ioc;
using Prism.Mvvm;
using Xamarin.Forms;

namespace Prism.Navigation
{
    /// <summary>
    /// Navigation for one page (or, with no page, for the app). "/A/B/C" builds a new page tree as MainPage;
    /// a relative name goes on from the service's page: from a FlyoutPage it replaces the Detail, inside a
    /// NavigationPage it pushes, elsewhere it pushes modally. A FlyoutPage segment takes the rest as its Detail,
    /// a NavigationPage segment takes the rest as its stack.
    /// </summary>
    public class PageNavigationService : INavigationService, IPageAware
    {
        private readonly IContainerProvider _container;
        private static bool _goingBack;

        public PageNavigationService(IContainerProvider container)
        {
            _container = container;
        }

        /// <summary>The page this service navigates from; null for the app's own service.</summary>
        public Page Page { get; set; }

        private static Application App => Application.Current;

        public Task<INavigationResult> NavigateAsync(string name)
        {
            return NavigateAsync(name, null);
        }

        public virtual async Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters)
        {
            try
            {
                parameters ??= new NavigationParameters();
                // Segments such as ".." are taken as page names in this stub, so resolving them
                // fails. Prism reads them as steps back.
                var segments = (name ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length == 0)
                {
                    throw new ArgumentException($"No page name in '{name}'.", nameof(name));
                }
                var current = Page ?? App.MainPage;
                var created = new List<Page>();
                if (name.StartsWith("/") || current == null)
                {
                    var root = await CreateChain(segments, 0, parameters, created);
                    var removed = App.MainPage == null ? new List<Page>() : ModalStack.Reverse().Concat(new[] { App.MainPage }).SelectMany(Tree).ToList();
                    if (App.MainPage != null)
                    {
                        // As Prism: only the navigating page (the app's: MainPage) is told, not the pages it holds.
                        Invoke<INavigationAware>(current, a => a.OnNavigatedFrom(parameters));
                        while (ModalStack.Count > 0)
                        {
                            // Every push and pop in this stub is unanimated, unlike Prism, which
                            // animates by default.
                            await App.MainPage.Navigation.PopModalAsync(false);
                        }
                    }
                    App.MainPage = root;
                    Destroy(removed);
                }
                else if (current is FlyoutPage flyout)
                {
                    var root = await CreateChain(segments, 0, parameters, created);
                    var old = flyout.Detail;
                    if (old != null)
                    {
                        Invoke<INavigationAware>(Leaf(old), a => a.OnNavigatedFrom(parameters));
                    }
                    flyout.Detail = root;
                    flyout.IsPresented = false;
                    if (old != null)
                    {
                        Destroy(Tree(old));
                    }
                }
                else if ((current as NavigationPage ?? current.Parent as NavigationPage) is NavigationPage navigationPage)
                {
                    Invoke<INavigationAware>(Leaf(navigationPage), a => a.OnNavigatedFrom(parameters));
                    for (var i = 0; i < segments.Length; i++)
                    {
                        var page = CreatePage(segments[i], parameters, created);
                        if (page is NavigationPage || page is FlyoutPage)
                        {
                            await App.MainPage.Navigation.PushModalAsync(await Fill(page, segments, i + 1, parameters, created), false);
                            break;
                        }
                        await navigationPage.PushAsync(page, false);
                    }
                }
                else
                {
                    var root = await CreateChain(segments, 0, parameters, created);
                    Invoke<INavigationAware>(Leaf(current), a => a.OnNavigatedFrom(parameters));
                    await App.MainPage.Navigation.PushModalAsync(root, false);
                }
                foreach (var page in created)
                {
                    Invoke<INavigationAware>(page, a => a.OnNavigatedTo(parameters));
                }
                return new NavigationResult { Success = true };
            }
            catch (Exception ex)
            {
                return new NavigationResult { Success = false, Exception = ex };
            }
        }

        /// <summary>Pops the service's NavigationPage, or else the modal page it is on; fails on the app's root page.</summary>
        public virtual async Task<INavigationResult> GoBackAsync(INavigationParameters parameters)
        {
            try
            {
                parameters ??= new NavigationParameters();
                var page = Page ?? Leaf(Top);
                Page popped;
                if (page?.Parent is NavigationPage navigationPage && navigationPage.Navigation.NavigationStack.Count > 1)
                {
                    popped = navigationPage.CurrentPage;
                    Invoke<INavigationAware>(popped, a => a.OnNavigatedFrom(parameters));
                    _goingBack = true;
                    try
                    {
                        await navigationPage.PopAsync(false);
                    }
                    finally
                    {
                        _goingBack = false;
                    }
                }
                else if (page != null && ModalStack.Contains(RootOf(page)))
                {
                    popped = ModalStack[ModalStack.Count - 1];
                    Invoke<INavigationAware>(Leaf(popped), a => a.OnNavigatedFrom(parameters));
                    await App.MainPage.Navigation.PopModalAsync(false);
                }
                else
                {
                    throw new InvalidOperationException("Cannot go back from the application's main page.");
                }
                Invoke<INavigationAware>(Leaf(Top), a => a.OnNavigatedTo(parameters));
                Destroy(Tree(popped));
                return new NavigationResult { Success = true };
            }
            catch (Exception ex)
            {
                return new NavigationResult { Success = false, Exception = ex };
            }
        }

        /// <summary>Page names from the app's root (through the modal pages beneath) to the service's page.</summary>
        public string GetNavigationUriPath()
        {
            var names = new Stack<string>();
            var page = Page ?? Leaf(Top);
            while (page != null)
            {
                if (page.Parent is NavigationPage navigationPage)
                {
                    var stack = navigationPage.Navigation.NavigationStack;
                    for (var k = stack.ToList().IndexOf(page); k >= 0; k--)
                    {
                        names.Push(stack[k].GetType().Name);
                    }
                    page = navigationPage;
                    continue;
                }
                names.Push(page.GetType().Name);
                if (page.Parent is Page parent)
                {
                    page = parent;
                    continue;
                }
                var index = ModalStack.ToList().IndexOf(page);
                page = index < 0 ? null : Leaf(index == 0 ? App.MainPage : ModalStack[index - 1]);
            }
            return "/" + string.Join("/", names);
        }

        private static IReadOnlyList<Page> ModalStack => App.MainPage?.Navigation.ModalStack ?? new List<Page>();

        /// <summary>The page tree on top: the last modal page, or MainPage.</summary>
        private static Page Top => ModalStack.Count > 0 ? ModalStack[ModalStack.Count - 1] : App.MainPage;

        private static Page Leaf(Page page)
        {
            switch (page)
            {
                case FlyoutPage flyout when flyout.Detail != null:
                    return Leaf(flyout.Detail);
                case NavigationPage navigationPage when navigationPage.CurrentPage != null:
                    return Leaf(navigationPage.CurrentPage);
                default:
                    return page;
            }
        }

        private static Page RootOf(Page page)
        {
            while (page.Parent is Page parent)
            {
                page = parent;
            }
            return page;
        }

        /// <summary>The page and the pages it holds, innermost first.</summary>
        private static IEnumerable<Page> Tree(Page page)
        {
            var inner = page is FlyoutPage flyout && flyout.Detail != null ? Tree(flyout.Detail)
                : page is NavigationPage navigationPage ? navigationPage.Navigation.NavigationStack.Reverse().SelectMany(Tree)
                : Enumerable.Empty<Page>();
            return inner.Concat(new[] { page }).ToList();
        }

        private async Task<Page> CreateChain(string[] segments, int index, INavigationParameters parameters, List<Page> created)
        {
            return await Fill(CreatePage(segments[index], parameters, created), segments, index + 1, parameters, created);
        }

        private async Task<Page> Fill(Page page, string[] segments, int index, INavigationParameters parameters, List<Page> created)
        {
            if (index >= segments.Length)
            {
                return page;
            }
            if (page is FlyoutPage flyout)
            {
                flyout.Detail = await CreateChain(segments, index, parameters, created);
                return page;
            }
            if (page is NavigationPage navigationPage)
            {
                for (var i = index; i < segments.Length; i++)
                {
                    await navigationPage.PushAsync(CreatePage(segments[i], parameters, created), false);
                }
                return page;
            }
            throw new NotSupportedException($"'{segments[index]}' cannot follow {page.GetType().Name}, which holds no other page.");
        }

        /// <summary>Resolves the page registered under the segment's name, wires its view model and initializes it.</summary>
        private Page CreatePage(string segment, INavigationParameters parameters, List<Page> created)
        {
            // The query after '?' is dropped in this stub. Prism instead adds it to the parameters
            // of that segment's page.
            var name = segment.Split('?')[0];
            var page = _container.Resolve(typeof(object), name) as Page
                ?? throw new InvalidOperationException($"'{name}' is not registered as a page.");
            if (ViewModelLocator.GetAutowireViewModel(page) == null)
            {
                ViewModelLocator.SetAutowireViewModel(page, true);
            }
            Invoke<IInitialize>(page, a => a.Initialize(parameters));
            if (page is NavigationPage navigationPage)
            {
                navigationPage.Popped += OnSystemGoBack;
            }
            created.Add(page);
            return page;
        }

        /// <summary>
        /// As Prism's behavior on each NavigationPage: a page it pops itself (the back key), not through
        /// GoBackAsync, is told it is left and destroyed, and the page revealed that it is navigated to.
        /// </summary>
        private static void OnSystemGoBack(object sender, NavigationEventArgs e)
        {
            if (_goingBack)
            {
                return;
            }
            var parameters = new NavigationParameters();
            Invoke<INavigationAware>(e.Page, a => a.OnNavigatedFrom(parameters));
            Invoke<INavigationAware>(Leaf(((NavigationPage)sender).CurrentPage), a => a.OnNavigatedTo(parameters));
            Destroy(Tree(e.Page));
        }

        private static void Destroy(IEnumerable<Page> pages)
        {
            var done = new HashSet<object>();
            foreach (var page in pages)
            {
                Invoke<IDestructible>(page, a => a.Destroy(), done);
            }
        }

        /// <summary>Calls <paramref name="action"/> on the page and on its view model where they implement <typeparamref name="T"/>.</summary>
        internal static void Invoke<T>(Page page, Action<T> action, HashSet<object> done = null) where T : class
        {
            done ??= new HashSet<object>();
            foreach (var target in new object[] { page, page?.BindingContext })
            {
                if (target is T aware && done.Add(target))
                {
                    action(aware);
                }
            }
        }
    }
}
