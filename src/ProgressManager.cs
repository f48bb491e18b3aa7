/*
 * Drives a WPF progress bar and text block for a run with a known number of steps, showing elapsed
 * time and an estimate of the time remaining. Start resets all state and must come first. Step
 * then advances the count, updates both controls and records timestamps, and Stop shows the total
 * time. Abort is only a flag: ScheduleAbort sets it, Start clears it, and the running code must
 * poll it and stop itself.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows;

namespace CoefficientViewer
{
    public class ProgressManager
    {
        ProgressBar progressBar;
        TextBlock textBlock;
        /// <summary>
        /// Holds recent step timestamps, oldest first, capped at 50 so the estimate follows the
        /// recent rate rather than the whole run.
        /// </summary>
        LinkedList<DateTime> times = new LinkedList<DateTime>();
        DateTime start;
        int maxSteps;
        int stepsSoFar;

        public bool Abort { get; private set; }



        public ProgressManager(ProgressBar progressBar, TextBlock textBlock)
        {
            this.progressBar = progressBar;
            this.textBlock = textBlock;
        }

        /// <summary>
        /// Writes to the controls directly without the dispatcher, so it must be called on their
        /// thread.
        /// </summary>
        public void Start(int steps)
        {
            Abort = false;
            maxSteps = steps;
            stepsSoFar = 0;
            times.Clear();
            progressBar.Value = 0;
            progressBar.Maximum = steps;
            textBlock.Text = "Calculating...";
            start = DateTime.Now;
            times.AddFirst(start);
        }

        public void Step(int steps = 1)
        {
            stepsSoFar += steps;
            TimeSpan timeSpanSmall = DateTime.Now - times.First.Value;
            TimeSpan timeSpanLarge = DateTime.Now - start;
            string elapsedString = timeSpanLarge.TotalDays >= 1 ? timeSpanLarge.ToString("d\\.hh\\:mm\\:ss") : timeSpanLarge.ToString("hh\\:mm\\:ss");
            // Takes the time since the oldest stored timestamp, divides it by count plus steps and
            // multiplies by the steps left. For example, after Start(11), a first Step(1) 10 s
            // later gives 10 / 2 * 10 = 50 s.
            TimeSpan remaining = new TimeSpan(timeSpanSmall.Ticks / (times.Count + steps) * (maxSteps - stepsSoFar));
            string remainingString = remaining.TotalDays >= 1 ? remaining.ToString("d\\.hh\\:mm\\:ss") : remaining.ToString("hh\\:mm\\:ss");
            Action action = () =>
            {
                textBlock.Text = "Elapsed: " + elapsedString + "; Remaining time: " + remainingString;

                progressBar.Value = stepsSoFar;
            };
            // Invoke blocks until the UI thread has run the update, so the text and bar show this
            // step before Step returns.
            if (textBlock.Dispatcher.CheckAccess()) action();
            else textBlock.Dispatcher.Invoke(action);
            // Stores one timestamp per step taken, so a multi-step call weighs as much as that
            // many single steps.
            for (int i = 0; i < steps; i++)
            {
                times.AddLast(DateTime.Now);
            }
            while (times.Count > 50)
            {
                times.RemoveFirst();
            }
        }

        public void ScheduleAbort()
        {
            Abort = true;
        }

        /// <summary>
        /// Leaves the bar at its last value and Abort unchanged.
        /// </summary>
        public void Stop()
        {
            TimeSpan timeSpanLarge = DateTime.Now - start;
            string elapsedString = timeSpanLarge.TotalDays >= 1 ? timeSpanLarge.ToString("d\\.hh\\:mm\\:ss") : timeSpanLarge.ToString("hh\\:mm\\:ss");
            Action action = () =>
            {
                textBlock.Text = "Finished after " + elapsedString;
            };
            if (textBlock.Dispatcher.CheckAccess()) action();
            else textBlock.Dispatcher.Invoke(action);
        }


    }
}
