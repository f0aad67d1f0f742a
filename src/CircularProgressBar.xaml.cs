namespace ItemsControlTest
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;

    public partial class CircularProgressBar : UserControl
    {
        /// <summary>
        /// Specifies how long to wait between updates.
        /// </summary>
        private readonly DispatcherTimer animationTimer;

        /// <summary>
        /// Initializes a new instance of the CircularProgressBar class
        /// </summary>
        public CircularProgressBar()
        {
            this.InitializeComponent();
            // ContextIdle priority runs ticks only after higher-priority dispatcher work, so the
            // spinner yields to layout, input and rendering.
            this.animationTimer = new DispatcherTimer(DispatcherPriority.ContextIdle, this.Dispatcher);
            // 75 ms per tick at 36 degrees per tick makes one full turn every 10 ticks, or 750 ms.
            this.animationTimer.Interval = new TimeSpan(0, 0, 0, 0, 75);
        }

        /// <summary>
        /// Starts the animation loop
        /// </summary>
        private void Start()
        {
            // Start and Stop must stay paired. Each Start adds one Tick handler and each Stop
            // removes one.
            animationTimer.Tick += this.HandleAnimationTick;
            animationTimer.Start();
        }

        /// <summary>
        /// Stops the animation loop
        /// </summary>
        private void Stop()
        {
            animationTimer.Stop();
            animationTimer.Tick -= this.HandleAnimationTick;
        }

        /// <summary>
        /// Handles an animation tick
        /// </summary>
        /// <param name="sender">The tick timer</param>
        /// <param name="e">The tick information</param>
        private void HandleAnimationTick(object sender, EventArgs e)
        {
            // 36 degrees matches the 360/10 dot spacing, so each tick moves the ring by one slot.
            // The modulo keeps the angle within 0 to 359.
            this.SpinnerRotate.Angle = (SpinnerRotate.Angle + 36) % 360;
        }

        /// <summary>
        /// Set initial position for dots
        /// </summary>
        /// <param name="sender">parameter not used</param>
        /// <param name="e">parameter not used</param>
        private void HandleLoaded(object sender, RoutedEventArgs e)
        {
            double radius = 50;
            // Starting at pi puts C0 at the top: sin(pi)=0 and cos(pi)=-1 give Left 50 and Top 0.
            // Nine dots fill slots 0 to 8 of ten, leaving the tenth slot empty.
            double angle = Math.PI;
            double center = 50;
            // 36 degrees in radians. For example, C1 at pi+0.628 gets Left 50-29.4=20.6 and Top
            // 50-40.5=9.5.
            const double step = (2 * Math.PI) / 10;

            C0.SetValue(Canvas.LeftProperty, center + (Math.Sin(angle) * radius));
            C0.SetValue(Canvas.TopProperty, center + (Math.Cos(angle) * radius));
            angle += step;

            C1.SetValue(Canvas.LeftProperty, center + (Math.Sin(angle) * radius));
            C1.SetValue(Canvas.TopProperty, center + (Math.Cos(angle) * radius));
            angle += step;

            C2.SetValue(Canvas.LeftProperty, center + (Math.Sin(angle) * radius));
            C2.SetValue(Canvas.TopProperty, center + (Math.Cos(angle) * radius));
            angle += step;

            C3.SetValue(Canvas.LeftProperty, center + (Math.Sin(angle) * radius));
            C3.SetValue(Canvas.TopProperty, center + (Math.Cos(angle) * radius));
            angle += step;

            C4.SetValue(Canvas.LeftProperty, center + (Math.Sin(angle) * radius));
            C4.SetValue(Canvas.TopProperty, center + (Math.Cos(angle) * radius));
            angle += step;

            C5.SetValue(Canvas.LeftProperty, center + (Math.Sin(angle) * radius));
            C5.SetValue(Canvas.TopProperty, center + (Math.Cos(angle) * radius));
            angle += step;

            C6.SetValue(Canvas.LeftProperty, center + (Math.Sin(angle) * radius));
            C6.SetValue(Canvas.TopProperty, center + (Math.Cos(angle) * radius));
            angle += step;

            C7.SetValue(Canvas.LeftProperty, center + (Math.Sin(angle) * radius));
            C7.SetValue(Canvas.TopProperty, center + (Math.Cos(angle) * radius));
            angle += step;

            C8.SetValue(Canvas.LeftProperty, center + (Math.Sin(angle) * radius));
            C8.SetValue(Canvas.TopProperty, center + (Math.Cos(angle) * radius));
        }

        /// <summary>
        /// Handles the control being unloaded
        /// </summary>
        /// <param name="sender">parameter not used</param>
        /// <param name="e">not used</param>
        private void HandleUnloaded(object sender, RoutedEventArgs e)
        {
            // Stopping on unload also unsubscribes the tick handler, so the timer no longer drives
            // this control.
            this.Stop();
        }
        
        /// <summary>
        /// Handles visibility changes.
        /// </summary>
        /// <param name="sender">the control being changed.</param>
        /// <param name="e">event arguments</param>
        private void HandleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // For visibility changes NewValue is a boxed bool.
            bool value = (bool)e.NewValue;
            if (value)
            {
                this.Start();
            }
            else
            {
                this.Stop();
            }
        }
    }
}
