// Stand-in for Xamarin.Forms.Platform.Android's FormsAppCompatActivity, PageRenderer, ViewRenderer and alert handling; no drawing.
// Hooks for the launcher and tests:
//   Alerts.Open             open DisplayAlert / DisplayActionSheet requests (AlertArguments / ActionSheetArguments), oldest first
//   Alerts.Answer(button)   answers the newest open alert that has this button; false if none has it
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xamarin.Forms.Internals;
using AActivity = global::Android.App.Activity;
using AContext = global::Android.Content.Context;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : AActivity
    {
        private Application application;
        private bool started;
        private bool asleep;

        protected void LoadApplication(Application application)
        {
            this.application = application;
            Screen.Show(application, this);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (application != null && !started)
            {
                started = true;
                application.SendStart();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (application != null && asleep)
            {
                asleep = false;
                application.SendResume();
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            if (application != null)
            {
                asleep = true;
                application.SendSleep();
            }
        }

        // Back goes to the page on top first; a modal page that does not handle it is popped.
        public override void OnBackPressed()
        {
            var navigation = application?.MainPage?.Navigation;
            int modals = navigation?.ModalStack.Count ?? 0;
            var page = modals > 0 ? navigation.ModalStack[modals - 1] : application?.MainPage;
            if (page != null && page.SendBackButtonPressed())
            {
                return;
            }
            if (modals > 0)
            {
                navigation.PopModalAsync();
                return;
            }
            base.OnBackPressed();
        }
    }

    public class PageRenderer : global::Android.Views.View
    {
        public PageRenderer(AContext context)
        {
            Context = context;
        }

        public AContext Context { get; }

        protected virtual void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
        }

        /// <summary>
        /// Always passes no old element, so OnElementChanged never sees a renderer being moved to a
        /// new element, unlike Xamarin.Forms, which can reuse a renderer.
        /// </summary>
        internal void SetElement(Page page) => OnElementChanged(new ElementChangedEventArgs<Page>(null, page));
    }

    public class ViewRenderer : global::Android.Views.View
    {
        public ViewRenderer(AContext context)
        {
            Context = context;
        }

        public AContext Context { get; }

        protected virtual void OnElementChanged(ElementChangedEventArgs<View> e)
        {
        }

        internal void SetElement(View view) => OnElementChanged(new ElementChangedEventArgs<View>(null, view));
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    // Pages shown are platform-enabled, get their exported renderer once, and appear and disappear as navigation changes.
    // Their views (and views added later) with an exported renderer get it once too.
    internal static class Screen
    {
        private static readonly ConditionalWeakTable<Element, object> seen = new ConditionalWeakTable<Element, object>();
        private static Dictionary<Type, Type> renderers;
        private static AActivity activity;

        public static void Show(Application app, AActivity owner)
        {
            activity = owner;
            app.ModalPushed += (s, e) =>
            {
                var stack = app.MainPage.Navigation.ModalStack;
                (stack.Count > 1 ? stack[stack.Count - 2] : app.MainPage).SendDisappearing();
                Enable(e.Modal);
                e.Modal.SendAppearing();
            };
            app.ModalPopped += (s, e) =>
            {
                e.Modal.SendDisappearing();
                Top(app).SendAppearing();
            };
            app.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                {
                    Enable(app.MainPage);
                    app.MainPage?.SendAppearing();
                }
            };
            Enable(app.MainPage);
            Top(app)?.SendAppearing();
        }

        private static Page Top(Application app)
        {
            var stack = app.MainPage?.Navigation.ModalStack;
            return stack?.Count > 0 ? stack[stack.Count - 1] : app.MainPage;
        }

        private static void Enable(Page page)
        {
            if (page == null)
            {
                return;
            }
            page.IsPlatformEnabled = true;
            if (!seen.TryGetValue(page, out _))
            {
                seen.Add(page, null);
                Render(page);
                foreach (var element in page.Descendants())
                {
                    RenderView(element);
                }
                page.DescendantAdded += (s, e) => RenderView(e.Element);
                if (page is NavigationPage nav)
                {
                    nav.Pushed += (s, e) =>
                    {
                        var stack = nav.Navigation.NavigationStack;
                        if (stack.Count > 1)
                        {
                            stack[stack.Count - 2].SendDisappearing();
                        }
                        Enable(e.Page);
                        e.Page.SendAppearing();
                    };
                    nav.Popped += (s, e) =>
                    {
                        e.Page.SendDisappearing();
                        nav.CurrentPage?.SendAppearing();
                    };
                }
            }
            foreach (var child in ((IElementController)page).LogicalChildren.OfType<Page>())
            {
                Enable(child);
            }
        }

        private static void RenderView(Element element)
        {
            if (element is View view && !seen.TryGetValue(view, out _))
            {
                seen.Add(view, null);
                Render(view);
            }
        }

        private static void Render(VisualElement element)
        {
            if (renderers == null)
            {
                renderers = new Dictionary<Type, Type>();
                // Android loads all of the app's assemblies at start, so their renderers are found.
                foreach (var name in activity.GetType().Assembly.GetReferencedAssemblies())
                {
                    Assembly.Load(name);
                }
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    foreach (var export in asm.GetCustomAttributes<ExportRendererAttribute>())
                    {
                        renderers[export.Element] = export.Renderer;
                    }
                }
            }
            for (var type = element.GetType(); type != null; type = type.BaseType)
            {
                if (renderers.TryGetValue(type, out var renderer))
                {
                    var made = Activator.CreateInstance(renderer, activity);
                    (made as PageRenderer)?.SetElement((Page)element);
                    (made as ViewRenderer)?.SetElement((View)element);
                    return;
                }
            }
        }
    }

    public static class Alerts
    {
        private static readonly List<object> open = new List<object>();

        public static IReadOnlyList<object> Open
        {
            get
            {
                lock (open)
                {
                    return open.ToArray();
                }
            }
        }

        internal static void Subscribe()
        {
            // Alerts and action sheets are only queued here until Answer is called, where
            // Xamarin.Forms on Android shows a native dialog for each message.
            MessagingCenter.Subscribe<Page, AlertArguments>(open, "Xamarin.SendAlert", (page, alert) => Add(alert));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(open, "Xamarin.ShowActionSheet", (page, sheet) => Add(sheet));
        }

        private static void Add(object alert)
        {
            lock (open)
            {
                open.Add(alert);
            }
        }

        public static bool Answer(string button)
        {
            object found;
            lock (open)
            {
                found = open.LastOrDefault(o => o is AlertArguments a ? button == a.Accept || button == a.Cancel
                    : o is ActionSheetArguments s && (button == s.Cancel || button == s.Destruction || s.Buttons?.Contains(button) == true));
                open.Remove(found);
            }
            if (found is AlertArguments alert)
            {
                alert.SetResult(button == alert.Accept);
            }
            else if (found is ActionSheetArguments sheet)
            {
                sheet.SetResult(button);
            }
            return found != null;
        }
    }
}
