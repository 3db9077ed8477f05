/*
 * Holds back the children of a hidden view that has no handler yet, and puts them back the first
 * time that view becomes visible. Meanwhile it keeps their binding context in step with the
 * section. DragHover marks a view as a drag handle and passes it to ClickableHover, whose Apply
 * reads the mark.
 */
using System.ComponentModel;
using System.Linq;

namespace VelriLia.Behaviors;

/// <summary>Temporarily keeps a subtree out of MAUI's platform view tree until it can be opened.</summary>
static class DeferredSection
{
    internal static void Prepare(View section)
    {
        // Only a hidden section with no handler is deferred; an empty layout is also left as it
        // is.
        if (section.IsVisible || section.Handler is not null)
            return;
        if (section is Layout layout)
        {
            var children = layout.Children.ToArray();
            if (children.Length is 0)
                return;
            layout.Children.Clear();
            // The children are detached while waiting, so Refresh sets their binding context by
            // hand.
            WaitForOpening(section, children.OfType<BindableObject>().ToArray(), () =>
            {
                foreach (var child in children)
                    layout.Children.Add(child);
            });
        }
        else if (section is ContentView container && container.Content is { } content)
        {
            container.Content = null;
            WaitForOpening(section, [content], () => container.Content = content);
        }
    }

    static void WaitForOpening(View section, BindableObject[] children, Action restore)
    {
        void Refresh()
        {
            foreach (var child in children)
                BindableObject.SetInheritedBindingContext(child, section.BindingContext);
        }
        Refresh();
        section.PropertyChanged += OnPropertyChanged;
        // Every BindingContext change triggers a refresh. On the first change that leaves
        // IsVisible true, the handler unsubscribes before restoring, so restore runs only once.
        void OnPropertyChanged(object? _, PropertyChangedEventArgs args) { if (args.PropertyName == nameof(VisualElement.BindingContext)) Refresh(); if (args.PropertyName != nameof(VisualElement.IsVisible) || !section.IsVisible) return; section.PropertyChanged -= OnPropertyChanged; restore(); }
    }
}

/// <summary>Marks a view as a drag handle that shows the move cursor.</summary>
public static class DragHover
{
    static readonly BindableProperty IsDragHandleProperty = BindableProperty.CreateAttached(
        "IsDragHandle", typeof(bool), typeof(DragHover), false);
    internal static bool GetIsDragHandle(View view) => (bool)view.GetValue(IsDragHandleProperty);

    public static void Attach(View view)
    {
        view.SetValue(IsDragHandleProperty, true);
        ClickableHover.Attach(view);
    }
}
