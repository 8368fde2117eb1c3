/*
 * Animates a named progress element toward each new Value instead of jumping to it, taking Speed
 * seconds per move. Only Value has a working change callback. Speed and Indeterminate are read
 * when Value changes, so changing either alone has no visible effect until Value next changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace BrireTo.SelmeVex.G4.Views
{

    public partial class AnimatedProgressBar : UserControl
    {
        /// <summary>
        /// Changes to Value go through the static callback to the instance method that builds and
        /// starts the animation.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(AnimatedProgressBar), new PropertyMetadata(default(double), ValueChanged));
        /// <summary>
        /// Speed and Indeterminate use an empty callback, so a new value is applied only on the
        /// next Value change.
        /// </summary>
        public static readonly DependencyProperty SpeedProperty =
            DependencyProperty.Register("Speed", typeof(double), typeof(AnimatedProgressBar), new PropertyMetadata(default(double), DummyFunction));
        public static readonly DependencyProperty IndeterminateProperty =
            DependencyProperty.Register("Indeterminate", typeof(bool), typeof(AnimatedProgressBar), new PropertyMetadata(default(bool), DummyFunction));

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Speed
        {
            get { return (double)GetValue(SpeedProperty); }
            set { SetValue(SpeedProperty, value); }
        }

        public bool Indeterminate
        {
            get { return (bool)GetValue(IndeterminateProperty); }
            set { SetValue(IndeterminateProperty, value); }
        }
        public static void ValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            AnimatedProgressBar self = (AnimatedProgressBar)sender;
            self.ValueChanged();
        }
        private void ValueChanged()
        {
            try
            {
                Progress.IsIndeterminate = Indeterminate;
                // No From is set, so each animation starts from the bar's currently shown value,
                // even partway through an earlier animation.
                DoubleAnimation animation = new DoubleAnimation
                {
                    To = Value
                };
                // A target of zero skips the animation so a reset shows at once; any other target
                // takes Speed seconds, e.g. the default 0.8 moves the bar from 20 to 60 over 0.8
                // seconds.
                if (Value == 0.0)
                {
                    animation.Duration = new Duration(TimeSpan.FromSeconds(0.0));
                }
                else
                {
                    animation.Duration = new Duration(TimeSpan.FromSeconds(Speed));
                }
                Storyboard.SetTarget(animation, Progress);
                Storyboard.SetTargetProperty(animation, new PropertyPath(ProgressBar.ValueProperty));
                Storyboard storyboard = new Storyboard();
                storyboard.Children.Add(animation);
                storyboard.Begin();
            }
            catch (Exception ex)
            {
                var err = ex.Message;
            }
        }
        public static void DummyFunction(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
        }
        public AnimatedProgressBar()
        {
            this.InitializeComponent();
            // Value already defaults to 0, so this assignment raises no change callback and no
            // animation runs at construction.
            this.Value = 0;
            this.Speed = 0.8;
            this.Indeterminate = false;
        }
    }
}
