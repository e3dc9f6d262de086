/*
 * A ContentControl whose content is one dashed Ellipse, plus a style with an endless linear
 * one-second animation of the RotateTransform angle from 0 to 360. Diameter sets the ellipse size,
 * stroke thickness and dash pattern at construction and on every later change, and the stroke
 * follows Foreground, which defaults to a theme resource.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Styling;

namespace Talrovik.Desktop.UI;

public class LoadingSpinner : ContentControl
{
    public const double SmallSize = 16;
    public const double RegularSize = 20;
    public const double LargeSize = 32;

    private static readonly TimeSpan SpinDuration = TimeSpan.FromSeconds(1);

    private readonly Ellipse _arc;

    private readonly RotateTransform _rotation = new();

    public static readonly StyledProperty<double> DiameterProperty = AvaloniaProperty.Register<LoadingSpinner, double>(nameof(Diameter), RegularSize);

    static LoadingSpinner()
    {
        // Runs on each later change, including the Diameter set by the factory initializers after
        // the constructor.
        DiameterProperty.Changed.AddClassHandler<LoadingSpinner>((x, e) => x.ApplyDiameter((double)e.NewValue!));
    }

    public LoadingSpinner()
    {
        _arc = new Ellipse
        {
            StrokeThickness = 2,
            RenderTransform = _rotation,
            RenderTransformOrigin = RelativePoint.Center
        };

        // Template priority lets a locally set Foreground take precedence over the muted-text
        // resource.
        Bind(ForegroundProperty, this.GetResourceObservable("DORVIDOR.TextMuted"), BindingPriority.Template);
        _arc.Bind(Shape.StrokeProperty, this.GetObservable(ForegroundProperty));
        ApplyDiameter(Diameter);

        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        Content = _arc;

        Styles.Add(new Avalonia.Styling.Style(x => x.OfType<LoadingSpinner>()) { Animations = { new Animation
        {
            Duration = SpinDuration,
            IterationCount = IterationCount.Infinite,
            Easing = new Avalonia.Animation.Easings.LinearEasing(),
            Children = { new KeyFrame { Cue = new Cue(0), Setters = { new Setter(RotateTransform.AngleProperty, 0.0) } },
                new KeyFrame { Cue = new Cue(1), Setters = { new Setter(RotateTransform.AngleProperty, 360.0) } } }
        } } });
    }

    public double Diameter
    {
        get => GetValue(DiameterProperty);
        set => SetValue(DiameterProperty, value);
    }

    private void ApplyDiameter(double diameter)
    {
        _arc.Width = diameter;
        _arc.Height = diameter;
        _arc.StrokeThickness = Math.Max(1.5, diameter / 10);
        // Dash lengths are measured in stroke thicknesses, so the centreline circumference is
        // divided by the thickness and split three quarters arc, one quarter gap. Example:
        // diameter 20 gives thickness 2, circumference π·18/2 ≈ 28.27, dashes ≈ 21.2 and 7.07;
        // below diameter 15 thickness stays at 1.5.
        var circumference = Math.PI * (diameter - _arc.StrokeThickness) / _arc.StrokeThickness;
        _arc.StrokeDashArray = [circumference * 0.75, circumference * 0.25];
    }

    public static LoadingSpinner Small() => new() { Diameter = SmallSize };
    public static LoadingSpinner Regular() => new() { Diameter = RegularSize };
    public static LoadingSpinner Large() => new() { Diameter = LargeSize };
}
