// Stand-in for CODE.Framework.Wpf.Theme.Metro.Controls.CircularProgressAnimation: a ring of dots
// that turns while IsActive is true (the wait indicator of the Workbench).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace CODE.Framework.Wpf.Theme.Metro.Controls
{
    public class CircularProgressAnimation : Grid
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            "IsActive", typeof(bool), typeof(CircularProgressAnimation), new PropertyMetadata(true, OnIsActiveChanged));

        private readonly RotateTransform _rotation = new RotateTransform();

        public CircularProgressAnimation()
        {
            var canvas = new Canvas { Width = 40, Height = 40, RenderTransform = _rotation, RenderTransformOrigin = new Point(0.5, 0.5) };
            for (int i = 0; i < 8; i++)
            {
                double angle = i * Math.PI / 4;
                var dot = new Ellipse { Width = 6, Height = 6, Fill = Brushes.SteelBlue, Opacity = 0.3 + i * 0.1 };
                Canvas.SetLeft(dot, 17 + 15 * Math.Cos(angle));
                Canvas.SetTop(dot, 17 + 15 * Math.Sin(angle));
                canvas.Children.Add(dot);
            }
            Children.Add(new Viewbox { Child = canvas });
            Loaded += (s, e) => UpdateAnimation();
        }

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CircularProgressAnimation)d).UpdateAnimation();
        }

        private void UpdateAnimation()
        {
            if (IsActive)
                _rotation.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.2)) { RepeatBehavior = RepeatBehavior.Forever });
            else
                _rotation.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }
}
