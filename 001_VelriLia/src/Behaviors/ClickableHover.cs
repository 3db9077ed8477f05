/*
 * Sets a pointer cursor on the native WinUI element behind a MAUI view, using reflection because
 * the cursor property is protected. Attach keeps one State per view, and that State re-runs Apply
 * when the handler changes, when a relevant property changes, when the gesture list changes and
 * when the pointer enters. Apply shows an arrow when the view is disabled or input-transparent or
 * has a disabled ancestor, the move cursor for drag handles, and a hand for clickable views.
 * Otherwise it clears a cursor it set earlier.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;

namespace VelriLia.Behaviors;

/// <summary>Shows a pointing-hand cursor over controls that behave as commands or links.</summary>
public static class ClickableHover
{
    /// <summary>
    /// Any change, to true or to false, runs Attach, and Apply then reads the current value back
    /// itself.
    /// </summary>
    public static readonly BindableProperty IsEnabledProperty = BindableProperty.CreateAttached(
        "IsEnabled", typeof(bool), typeof(ClickableHover), false,
        propertyChanged: (bindable, _, _) => { if (bindable is View view) Attach(view); });
    public static bool GetIsEnabled(BindableObject element) => (bool)element.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(BindableObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Weak keys let each view and its State be collected together.
    /// </summary>
    static readonly ConditionalWeakTable<View, State> States = [];
    /// <summary>
    /// This is null if the property is not found; SetValue is then skipped, so no cursor is ever
    /// set.
    /// </summary>
    static readonly System.Reflection.PropertyInfo? CursorProperty =
        typeof(UIElement).GetProperty("ProtectedCursor", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    static readonly InputCursor Hand = InputSystemCursor.Create(InputSystemCursorShape.Hand);
    static readonly InputCursor Arrow = InputSystemCursor.Create(InputSystemCursorShape.Arrow);
    static readonly InputCursor Move = InputSystemCursor.Create(InputSystemCursorShape.SizeAll);

    public static void Attach(View view)
    {
        // Reusing the existing State keeps repeated calls from subscribing the same events twice.
        if (!States.TryGetValue(view, out var state))
        {
            state = new State(view);
            States.Add(view, state);
        }
        state.Apply();
    }

    sealed class State
    {
        readonly View _view;
        UIElement? _native;
        bool _applied;
        bool _hasCursor;
        InputCursor? _lastCursor;

        public State(View view)
        {
            _view = view;
            view.HandlerChanged += (_, _) => Apply();
            view.PropertyChanged += (_, args) =>
            {
                var name = args.PropertyName;
                if (string.IsNullOrEmpty(name) || name is nameof(View.IsEnabled) or nameof(View.InputTransparent) or nameof(View.Parent)
                        or nameof(Label.FormattedText) or "IsDragHandle")
                    Apply();
            };
            if (view.GestureRecognizers is System.Collections.Specialized.INotifyCollectionChanged gestures)
                gestures.CollectionChanged += (_, _) => Apply();
        }

        public void Apply()
        {
            var candidate = _view.Handler?.PlatformView as UIElement;
            // A new platform view gets the pointer handler moved over to it, and the cached cursor
            // state is reset so the next write is not skipped.
            if (!ReferenceEquals(candidate, _native))
            {
                if (_native is not null) _native.PointerEntered -= OnEntered;
                _native = candidate; _applied = false; _hasCursor = false; _lastCursor = null;
                if (_native is not null) _native.PointerEntered += OnEntered;
            }
            if (_native is null || _view is Entry or Editor or SearchBar or WebView) return;

            var clickable = ClickableHover.GetIsEnabled(_view) || _view is Button or ImageButton or CheckBox or Switch or Picker or DatePicker
                or TimePicker or Slider or Stepper ||
                _view.GestureRecognizers.Any(x => x is TapGestureRecognizer) ||
                _view is Label { FormattedText: { } formatted } && formatted.Spans.Any(x => x.GestureRecognizers.Count > 0);
            var draggable = DragHover.GetIsDragHandle(_view);
            // _applied lets a view that has stopped being clickable or draggable pass through once
            // more, so the cursor it set earlier is cleared.
            if (!clickable && !draggable && !_applied) return;

            var active = _view.IsEnabled && !_view.InputTransparent;
            // For example, a Button inside a disabled Grid gets Arrow, not Hand.
            for (var ancestor = _view.Parent; ancestor is not null; ancestor = ancestor.Parent)
                if (ancestor is VisualElement element && !element.IsEnabled) active = false;
            // Arrow outranks Move, and Move outranks Hand.
            InputCursor? cursor = !active ? Arrow : draggable ? Move : clickable ? Hand : null;
            // _hasCursor forces the first write even when the chosen cursor is null.
            if (!_hasCursor || cursor != _lastCursor)
            {
                // ProtectedCursor intentionally clears a custom cursor when assigned null.
                CursorProperty?.SetValue(_native, cursor);
                _lastCursor = cursor;
                _hasCursor = true;
            }
            _applied = clickable || draggable;
        }

        void OnEntered(object sender, PointerRoutedEventArgs args) => Apply();
    }
}
