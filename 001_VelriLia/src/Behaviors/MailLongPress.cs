/*
 * Records each view in a weak table the first time Attach sees it, so later calls for that view
 * return at once.
 */
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace VelriLia.Behaviors;

/// <summary>Registers each view for long-press handling only once.</summary>
public static class MailLongPress
{
    static readonly ConditionalWeakTable<View, object> Attached = [];

    public static void Attach(View view, Action action) { if (Attached.TryGetValue(view, out _)) return; Attached.Add(view, new object()); }
}
