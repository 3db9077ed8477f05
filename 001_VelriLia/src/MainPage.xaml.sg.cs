/*
 * Builds one calendar day cell in code and returns it to the caller. An outer 50-unit-high grid
 * catches taps and hands the tapped day to OnCalendarDateTapped. Inside it, a centred 46×46 grid
 * stacks a CalendarDateFillView for markers and selection under a bold day-number label. Data
 * triggers restyle the label by month, today and entries state. Theme-dependent setter colors come
 * from CreateThemeBinding, which uses SetterValueTarget as its service provider.
 */
#nullable disable
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using VelriLia.Views;

namespace VelriLia
{
  public partial class MainPage
  {
      /// <summary>
      /// All bindings resolve against the cell's binding context, a day item with MarkerColors,
      /// IsSelected, DayText, IsCurrentMonth, IsToday and HasEntries.
      /// </summary>
      private object CreateCalendarDayCell()
      {
        var outerGrid = new Grid
        {
            HeightRequest = 50,
            BackgroundColor = Colors.Transparent
        };

        var tapGestureRecognizer = new TapGestureRecognizer();
        // Binding "." makes the whole day item the command parameter, so the Tapped handler
        // receives it as the event's parameter.
        tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        tapGestureRecognizer.Tapped += OnCalendarDateTapped;
        outerGrid.GestureRecognizers.Add(tapGestureRecognizer);

        // InputTransparent here and on the label lets taps fall through to the outer grid's
        // recognizer.
        var grid31 = new Grid
        {
            WidthRequest = 46,
            HeightRequest = 46,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true
        };

        var CDFV = new CalendarDateFillView();
        CDFV.SetBinding(CalendarDateFillView.ColorsProperty, new Binding("MarkerColors"));
        CDFV.SetBinding(CalendarDateFillView.IsSelectedProperty, new Binding("IsSelected"));
        CDFV.SetAppThemeColor(CalendarDateFillView.SelectionColorProperty, Color.FromArgb("#0075A8"), Color.FromArgb("#00D9F5"));
        grid31.Children.Add(CDFV);

        var label = new Label
        {
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            InputTransparent = true,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center
        };
        label.SetBinding(Label.TextProperty, new Binding("DayText"));

        // Days outside the shown month get a theme-dependent text color and 35% opacity.
        var dataTrigger = new DataTrigger(typeof(Label))
        {
            Binding = new Binding("IsCurrentMonth"),
            Value = "False"
        };
        var setter = new Setter { Property = Label.TextColorProperty };
        setter.Value = CreateThemeBinding(setter, Colors.Black, Colors.White);
        dataTrigger.Setters.Add(setter);
        dataTrigger.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.35 });
        label.Triggers.Add(dataTrigger);

        var dataTrigger1 = new DataTrigger(typeof(Label))
        {
            Binding = new Binding("IsToday"),
            Value = "True"
        };
        var setter1 = new Setter { Property = Label.TextColorProperty };
        setter1.Value = CreateThemeBinding(setter1, Color.FromArgb("#0075A8"), Color.FromArgb("#00D9F5"));
        dataTrigger1.Setters.Add(setter1);
        dataTrigger1.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
        label.Triggers.Add(dataTrigger1);

        // A day with entries gets white bold text and full opacity.
        var dataTrigger2 = new DataTrigger(typeof(Label))
        {
            Binding = new Binding("HasEntries"),
            Value = "True"
        };
        dataTrigger2.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Colors.White });
        dataTrigger2.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 1.0 });
        dataTrigger2.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
        label.Triggers.Add(dataTrigger2);

        grid31.Children.Add(label);
        outerGrid.Children.Add(grid31);
        return outerGrid;
      }

      /// <summary>
      /// Feeds the light/dark pair to AppThemeBindingExtension and calls ProvideValue directly,
      /// naming Setter.Value as the target, so the result can be assigned to a setter.
      /// </summary>
      private static BindingBase CreateThemeBinding(Setter setter, Color light, Color dark)
      {
        var extension = new AppThemeBindingExtension { Light = light, Dark = dark };
        return ((IMarkupExtension<BindingBase>)extension).ProvideValue(new SetterValueTarget(setter));
      }

      /// <summary>
      /// Minimal service provider: it answers only IProvideValueTarget, with itself, and returns
      /// null for any other service.
      /// </summary>
      private sealed class SetterValueTarget : IServiceProvider, IProvideValueTarget
      {
        public SetterValueTarget(Setter setter)
        {
            TargetObject = setter;
            // The target property is given as reflection metadata for Setter.Value.
            TargetProperty = typeof(Setter).GetProperty("Value");
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        public object GetService(Type serviceType) => serviceType == typeof(IProvideValueTarget) ? this : null;
      }
  }
}
