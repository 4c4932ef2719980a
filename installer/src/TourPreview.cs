/*
 * Drives an animated preview of a machine-monitoring dashboard with three panes, shown one at a
 * time by ShowSlide. A 500 ms timer increments a tick counter, and each tick pushes the same value
 * into every demo machine, the running and fault counts, and two rows of bars. Bars are created
 * once on the first Loaded. Their heights come only from the tick, so any tick value gives the
 * same frame. When system animations are off or high contrast is on, the timer never starts and
 * one fixed late frame is drawn without transitions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace PelmeRio
{
    public sealed partial class TourPreview : UserControl
    {
        /// <summary>
        /// Count of timer ticks since construction, kept across unload and reload, so the preview
        /// resumes where it stopped.
        /// </summary>
        private int _tick;
        /// <summary>
        /// Loaded can fire again after the control is re-added to the tree, and this flag keeps the
        /// bars from being duplicated.
        /// </summary>
        private bool _built;

        private readonly DispatcherTimer _clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        private readonly bool _motionEnabled = new UISettings().AnimationsEnabled && !new AccessibilitySettings().HighContrast;
        private readonly List<Border> _liveBars = new List<Border>();
        private readonly List<Border> _reportBars = new List<Border>();

        public ObservableCollection<DemoMachine> Machines { get; } = new ObservableCollection<DemoMachine>
        {
            new DemoMachine("Machine 1", 24, 1500, "Running", 0),
            new DemoMachine("Machine 2", 22, 1930, "Running", 1),
            new DemoMachine("Machine 3", 19, 2360, "Running", 2),
            new DemoMachine("Machine 4", 0, 2790, "Stopped", 3),
            new DemoMachine("Machine 5", 0, 3220, "Offline", 4),
            new DemoMachine("Machine 6", 25, 3650, "Running", 5)
        };

        public TourPreview()
        {
            InitializeComponent();
            Loaded += TourPreview_Loaded;
            // Stopping on unload keeps the timer from updating a control that is off screen.
            Unloaded += (_, _) => _clock.Stop();
            _clock.Tick += (_, _) => Update(++_tick);
        }

        private void TourPreview_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_built)
            {
                BuildBars(LiveBars, _liveBars, 18, 7, 42);
                BuildBars(ReportBars, _reportBars, 24, 8, 125);
                _built = true;
            }

            // With motion off, tick 40 is far past the bar growth window, so every bar is drawn at
            // full progress.
            Update(_motionEnabled ? _tick : 40);
            if (_motionEnabled)
            {
                _clock.Start();
            }
        }

        public void Pause()
        {
            _clock.Stop();
        }

        public void Resume()
        {
            // Checking _built keeps the timer from starting before Loaded has created the bars.
            if (_motionEnabled && _built)
            {
                _clock.Start();
            }
        }

        public void ShowSlide(int slide)
        {
            FrameworkElement[] panes = { LivePane, AlertsPane, ReportsPane };
            for (int i = 0; i < panes.Length; i++)
            {
                // An out-of-range slide index collapses all three panes.
                panes[i].Visibility = i == slide ? Visibility.Visible : Visibility.Collapsed;
            }

            // Only a valid, visible pane is faded, and only when motion is allowed.
            if (!_motionEnabled || slide < 0 || slide >= panes.Length)
            {
                return;
            }

            var fade = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(220)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(fade, panes[slide]);
            Storyboard.SetTargetProperty(fade, "Opacity");

            var storyboard = new Storyboard();
            storyboard.Children.Add(fade);
            storyboard.Begin();
        }

        private void Update(int tick)
        {
            foreach (DemoMachine machine in Machines)
            {
                machine.Update(tick);
            }

            // Machine counts are fixed text, switching from 4 running and 0 faults to 3 and 1 once
            // the tick reaches FaultTick.
            bool faulted = tick >= DemoMachine.FaultTick;
            RunningCount.Text = faulted ? "3" : "4";
            FaultCount.Text = faulted ? "1" : "0";
            FaultAlert.Visibility = faulted ? Visibility.Visible : Visibility.Collapsed;

            AnimateBars(_liveBars, tick, 42);
            AnimateBars(_reportBars, tick, 125);
        }

        private static void BuildBars(StackPanel host, List<Border> output, int count, int width, int height)
        {
            for (int i = 0; i < count; i++)
            {
                var bar = new Border
                {
                    Width = width,
                    Height = height,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(i % 3 == 0
                        ? Color.FromArgb(255, 129, 140, 248)
                        : Color.FromArgb(255, 0, 212, 255))
                };
                host.Children.Add(bar);
                output.Add(bar);
            }
        }

        private void AnimateBars(List<Border> bars, int tick, int height)
        {
            for (int i = 0; i < bars.Count; i++)
            {
                // Cubic ease-out over 4 ticks, with each bar starting 0.15 ticks after the
                // previous one. For example, at tick 2, bar 0 gives 1 − 0.5³ = 0.875.
                double progress = 1 - Math.Pow(1 - Math.Clamp((tick - i * 0.15) / 4, 0, 1), 3);
                // A fixed per-bar target between 0.34 and 0.86, plus a ±0.05 wobble that changes
                // with the tick.
                double level = 0.34 + 0.52 * Math.Abs(Math.Sin(i * 1.1 + 0.7));
                double wobble = 0.05 * Math.Sin(tick * 0.3 + i * 0.8);
                float scale = (float)Math.Clamp((level + wobble) * progress, 0.05, 1);

                Visual visual = ElementCompositionPreview.GetElementVisual(bars[i]);
                // Pivoting at the bottom edge makes bars grow upward. The height argument must
                // match the height the bars were built with.
                visual.CenterPoint = new Vector3((float)bars[i].Width / 2f, height, 0f);

                if (!_motionEnabled)
                {
                    visual.Scale = new Vector3(1f, scale, 1f);
                }
                else
                {
                    Vector3KeyFrameAnimation animation = visual.Compositor.CreateVector3KeyFrameAnimation();
                    animation.InsertKeyFrame(1f, new Vector3(1f, scale, 1f));
                    // At 460 ms, each animation finishes just before the next 500 ms tick
                    // retargets it.
                    animation.Duration = TimeSpan.FromMilliseconds(460);
                    visual.StartAnimation("Scale", animation);
                }
            }
        }
    }
}
