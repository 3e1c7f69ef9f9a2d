/*
 * Spinner control whose constructor builds a storyboard turning RotateImage from 0 to 360 degrees
 * every five seconds, repeating forever, and starts it at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ValteMex.FreeTools.Common.EulaForm.UserControls
{
    /// <summary>
    /// Interaction logic for Rotator.xaml
    /// </summary>
    public partial class Rotator : UserControl
    {
        public Rotator()
        {
            // Must run first so that RotateImage exists before the animation targets it.
            InitializeComponent();

            var storyboard = new Storyboard();
            var doubleAnimation = new DoubleAnimation
                                  {
                                      From = 0, To = 360,
                                      Duration = new Duration(TimeSpan.FromSeconds(5)),
                                      RepeatBehavior = RepeatBehavior.Forever
                                  };
            Storyboard.SetTarget(doubleAnimation, RotateImage);
            // The path resolves only if RotateImage's RenderTransform is a RotateTransform.
            Storyboard.SetTargetProperty(doubleAnimation,
                                         new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
            storyboard.Children.Add(doubleAnimation);
            // Storing the storyboard under the "Storyboard" key keeps it reachable from the
            // control's resources.
            Resources.Add("Storyboard", storyboard);
            storyboard.Begin();
        }
    }
}
