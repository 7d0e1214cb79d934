/*
 * Runs a background thread that drives the backlight through sysfs files: it fades the display out
 * and back in, applies the configured manual brightness, and in automatic mode derives a target
 * from a sensor ADC value and steps toward it. StartBlankingDisplay and RevealDisplay only change
 * displayState under syncRoot, and BlankDisplay polls it. The thread reads that state on each
 * pass, performs the brightness writes and advances the state. bakBrightness carries the level
 * from BlankStart to the end of Revealing, after which Manual re-applies the settings or hands
 * over to Automatic.
 */
using Checkbox20_CommonTypes;
using System;

namespace Checkbox20_Device
{
    /// <summary>
    /// Manages the blank/reveal/brightness-functions controlling Checkbox20's display
    /// </summary>
    class DisplayManager
    {
        /// <summary>
        /// Default sleep per thread pass. Passes are shortened to the two values below while fading
        /// or while an automatic ramp is running.
        /// </summary>
        private const int DisplayThreadInterval = 250;        //ms
        /// <summary>
        /// A blank from brightness 4000 in steps of 100 takes 40 passes, about one second at this
        /// interval plus the file I/O.
        /// </summary>
        private const int DisplayBlankRevealInterval = 25;    //ms
        private const int DisplayBrightnessChangeInterval = 100; //ms

        /// <summary>
        /// Counts thread passes, not milliseconds. Because of the post-decrement check, the
        /// automatic target is recomputed once every 13 passes after a reset to 12.
        /// </summary>
        private const int DisplayBrightnessAutoSetInterval = 12; // "= 3 Sekunden" wenn DisplayThreadInterval = 250ms

        private const int BrightnessBlankRevealDelta = 100;
        private const int LowBatteryBrightnessPercent = 8;
        /// <summary>
        /// Automatic targets are mapped linearly from this value (sensor 0) up to MaxBrightness
        /// (sensor MaxSensorValue).
        /// </summary>
        private const int MinAutoBrightness = 1500;   // minimum brightness value when doing auto brightness adjustment
        private const int DefaultAutoBrightness = 2000; // brightness value when the automatic module currently cannot work
        private const int MaxSensorValue = 2000;
        private const int AutoBrightnessAveragingBufferSize = 16;
        /// <summary>
        /// The target moves only when the new value differs from the current target by more than
        /// this, which keeps small sensor noise from causing ramps.
        /// </summary>
        private const int AutoBrightnessMinChange = 500;

        // file for reading the display-brightness-value
        private const string ActBrightnessReadFile = "/sys/class/backlight/backlight/actual_brightness";
        // file for writing the display-brightness-value
        private const string ActBrightnessSetFile = "/sys/class/backlight/backlight/brightness";
        // contains one integer, the maximum brightness value
        private const string MaxBrightnessFile = "/sys/class/backlight/backlight/max_brightness";

        /// <summary>
        /// Written by the public methods and read and advanced by the thread; every access in the
        /// thread loop and the public methods is inside lock(syncRoot).
        /// </summary>
        DisplayState displayState = DisplayState.Manual;

        /// <summary>
        /// Starts at 0, so the first automatic pass recomputes the target immediately from a single
        /// buffered sample.
        /// </summary>
        int intervalCounter = 0;

        /// <summary>
        /// Step size per pass for automatic ramps. It is recalculated as one tenth of the remaining
        /// distance whenever a new target is set.
        /// </summary>
        int brightnessAutoDelta = 5;

        private int maxBrightness;               // max brightness value
        /// <summary>
        /// Captured at BlankStart and used as the end point of Revealing. A blank started during a
        /// reveal therefore stores the partly revealed level.
        /// </summary>
        private int bakBrightness;               // brightness backup value, needed when turning off the display

        /// <summary>
        /// Read from the sysfs file once and cached; a cached value of 0 counts as unread.
        /// </summary>
        public int MaxBrightness
        {
            get 
            {
                if (this.maxBrightness == 0)
                {
                    // on first access, we need to get the value from the fs
                    this.maxBrightness = Int32.Parse(File.ReadAllText(DisplayManager.MaxBrightnessFile));
                }
                return this.maxBrightness; 
            }
        }

        /// <summary>
        /// The getter reads actual_brightness, while the setter writes brightness after clamping to
        /// 0..MaxBrightness. Callers can therefore add or subtract a delta without range checks;
        /// for example, 50 - 100 writes 0.
        /// </summary>
        public int ActBrightness
        {
            get
            {
                return Int32.Parse(File.ReadAllText(DisplayManager.ActBrightnessReadFile));
            }
            set
            {
                if (value < 0)
                {
                    value = 0;
                }

                if (value > this.MaxBrightness)
                {
                    value = this.MaxBrightness;
                }

                File.WriteAllText(DisplayManager.ActBrightnessSetFile, value.ToString());
            }
        }

        /// <summary>
        /// Integer scaling: with MaxBrightness 4000, setting 8 writes 320, and reading 320 back
        /// gives 100*320/4000 = 8.
        /// </summary>
        public int ActBrightnessPercent
        {
            get
            {
                return 100 * this.ActBrightness / this.MaxBrightness;
            }
            set
            {
                this.ActBrightness = this.MaxBrightness * value / 100;
            }
        }

        /// <summary>
        /// Percent on a 0..10 scale by integer division, e.g. 75% gives 7.
        /// </summary>
        public int ActBrightnessValue
        {
            get
            {
                return (this.ActBrightnessPercent / 10);
            }
        }

        /// <summary>
        /// Guards displayState and the state-dependent work in the thread loop.
        /// </summary>
        private object syncRoot = new object();

        private static DisplayManager _instance = null;
        /// <summary>
        /// Lazily created with no lock. The first call also starts the brightness thread from the
        /// constructor.
        /// </summary>
        public static DisplayManager GetInstance()
        {
            if( _instance == null )
            {
                _instance = new DisplayManager();
            }

            return _instance;
        }

        // singleton
        private DisplayManager()
        {
            // first, we have to manually set the displays brightness value
            displayState = DisplayState.Manual;

            // Background, lowest-priority thread that runs for the process lifetime and does not
            // keep the process alive on exit.
            new Thread(DisplayBrightnessThreadMethod)
            {
                Name = "DisplayBrightnessThread",
                IsBackground = true,
                Priority = ThreadPriority.Lowest
            }.Start();
        }



        /// <summary>
        /// Gets the blank/reveal/brightness stuff happen
        /// </summary>
        private void DisplayBrightnessThreadMethod()
        {
            // Collects one ADC sample per automatic pass; its Get result is used as the sensor
            // reading when the target is recomputed.
            AverageBuffer averageBuffer = new AverageBuffer(AutoBrightnessAveragingBufferSize);
            // Current automatic target, and the reference for the minimum-change test.
            // Manual-to-automatic switching reseeds it with the current brightness.
            int calculatedAutoBrightness = DefaultAutoBrightness;   // in theory, we have to read back the original value from the fs

            // Direction of an automatic ramp in progress; anything other than None also shortens
            // the loop sleep to DisplayBrightnessChangeInterval.
            BrightnessChange brightnessChange = BrightnessChange.None;

            // The brightness starts at a fixed value before any state is processed.
            ActBrightness = calculatedAutoBrightness;
            CbLogger.Debug(typeof(DisplayManager), $"Initial set of ActBrightness: {this.ActBrightness}");

            while (true)
            {
                try
                {
                    //display needs to look smooth while blanking / revealing
                    if (displayState == DisplayState.Blanking || displayState == DisplayState.Revealing)
                    {
                        // Fades use the shortest interval so the 100-step changes appear smooth.
                        Thread.Sleep(DisplayBlankRevealInterval);
                    }
                    else if (brightnessChange != BrightnessChange.None)
                    {
                        //in Automatic mode ActBrightness changes very often, so change it only every DisplayBrightnessChangeInterval ms
                        Thread.Sleep(DisplayBrightnessChangeInterval);
                    }
                    else
                    {
                        Thread.Sleep(DisplayThreadInterval);
                    }

                    // The sleep happens outside the lock so the public methods are not blocked
                    // while the thread waits.
                    lock (this.syncRoot)
                    {
                        switch( displayState )
                        {
                            //control blanking state
                            case DisplayState.BlankStart:
                                // Saves the level to return to when revealing, before any fade
                                // step lowers it.
                                this.bakBrightness = this.ActBrightness;
                                CbLogger.Debug(typeof(DisplayManager), $"Blank started...(ActBrightness={this.ActBrightness} BakBrightness={this.bakBrightness})");
                                displayState = DisplayState.Blanking;
                                break;

                            case DisplayState.Blanking:
                                // Each pass lowers by 100 until the clamped value reaches 0. The
                                // state changes on the pass after that, so BlankReached follows
                                // one pass after the last write.
                                if (this.ActBrightness > 0)
                                {
                                    this.ActBrightness = this.ActBrightness - BrightnessBlankRevealDelta;
                                }
                                else
                                {
                                    // BlankReached is terminal for the thread: it only logs on
                                    // each pass until RevealDisplay or StartBlankingDisplay
                                    // changes the state.
                                    displayState = DisplayState.BlankReached;
                                }
                                break;

                            case DisplayState.BlankReached:
                                CbLogger.Debug(typeof(DisplayManager), $"Blank reached");
                                break;

                            // control reveal state
                            case DisplayState.RevealStart:
                                CbLogger.Debug(typeof(DisplayManager), $"Reveal started...(ActBrightness={this.ActBrightness} BakBrightness={this.bakBrightness})");
                                displayState = DisplayState.Revealing;
                                break;

                            case DisplayState.Revealing:
                                // Raises by 100 per pass until bakBrightness is met or passed. For
                                // example, from 0 to 350 it writes 100, 200, 300 and 400, and the
                                // setter clamps any overshoot above MaxBrightness.
                                if (this.ActBrightness < this.bakBrightness)
                                {
                                    this.ActBrightness = this.ActBrightness + BrightnessBlankRevealDelta;
                                }
                                else
                                {
                                    // Returning to Manual lets the next pass re-apply the
                                    // configured brightness or switch to Automatic.
                                    displayState = DisplayState.Manual;
                                }
                                break;

                            // control manual/automatic brightness
                            case DisplayState.Manual:
                                if (CbParameters.GetInstance().DisplayAutoBrightness.Value == (short)DisplayBrightnessAutoActive.On)
                                {
                                    // Seeding the target with the current brightness makes the
                                    // first recomputation compare against what the screen actually
                                    // shows.
                                    calculatedAutoBrightness = this.ActBrightness;
                                    displayState = DisplayState.Automatic;
                                }
                                else
                                {
                                    // Low battery overrides the configured value and is re-applied
                                    // on every manual pass.
                                    if (CbBattery.GetInstance().IsLowBattery())
                                    {
                                        this.ActBrightnessPercent = LowBatteryBrightnessPercent;
                                    }
                                    else
                                    {
                                        // The setting is scaled by 10 into a percent, e.g. 7
                                        // becomes 70%.
                                        Int16 newBrightnessPercent = (Int16)(CbParameters.GetInstance().DisplayBrightness.Value * 10);
                                        if (this.ActBrightnessPercent != newBrightnessPercent)
                                        {
                                            // A setting of 0 becomes 5% rather than 0%.
                                            if (newBrightnessPercent == 0)
                                            {
                                                // below 10% the screen became really dark, which is not intented at all
                                                // the 0% splits the display in two colors which are not really identifiable
                                                newBrightnessPercent = 5;
                                            }

                                            this.ActBrightnessPercent = newBrightnessPercent;
                                            CbLogger.Debug(typeof(DisplayManager), $"Manually set the brightness to {this.ActBrightnessPercent}");
                                        }
                                    }
                                }
                                break;

                            case DisplayState.Automatic:
                                // currently, we cannot measure when the Piepser is active, so wait until it's off
                                // and we can measure the AD values 
                                if (!Checkbox20Device.DeviceControl.GetInstance().IsAlarmPiepsEnabled())
                                {
                                    // Moves by brightnessAutoDelta per pass toward the target. It
                                    // may overshoot by less than one step and then stops on the
                                    // next pass, once the comparison fails.
                                    switch (brightnessChange)
                                    {
                                        case BrightnessChange.Increase:
                                            if (this.ActBrightness < calculatedAutoBrightness)
                                            {
                                                this.ActBrightness = this.ActBrightness + this.brightnessAutoDelta;
                                            }
                                            else
                                            {
                                                brightnessChange = BrightnessChange.None;
                                            }
                                            break;

                                        case BrightnessChange.Decrease:
                                            if (this.ActBrightness > calculatedAutoBrightness)
                                            {
                                                this.ActBrightness = this.ActBrightness - this.brightnessAutoDelta;
                                            }
                                            else
                                            {
                                                brightnessChange = BrightnessChange.None;
                                            }
                                            break;
                                    }

                                    // While the alarm beeper is enabled, this whole block is
                                    // skipped: no sample, no ramp step and no return to Manual.
                                    averageBuffer.Push(Checkbox20Device.DeviceControl.GetInstance().GetAdcValue(9));
                                    // This is true on the pass where the counter was 0. The
                                    // counter is then reset to 12 and reaches 0 again after 12
                                    // more passes.
                                    if (this.intervalCounter-- == 0)
                                    {
                                        intervalCounter = DisplayBrightnessAutoSetInterval;
                                        if (CbBattery.GetInstance().IsLowBattery())
                                        {
                                            // On low battery the target is pinned to the
                                            // low-battery level and any ramp is cancelled, so no
                                            // ramp runs back toward the old target.
                                            this.ActBrightnessPercent = LowBatteryBrightnessPercent;
                                            calculatedAutoBrightness = this.ActBrightness;
                                            brightnessChange = BrightnessChange.None;
                                        }
                                        else
                                        {
                                            int adcValue = averageBuffer.Get();
                                            // A reading of 0 or below leaves the target and any
                                            // running ramp unchanged.
                                            if ( adcValue > 0 )
                                            {
                                                // With MaxBrightness 4000 and a reading of 1000:
                                                // 2500*1000/2000 + 1500 = 2750. Readings above 2000
                                                // give targets above MaxBrightness, which the setter
                                                // clamps.
                                                int newAutoBrightness = (this.MaxBrightness - DisplayManager.MinAutoBrightness) * adcValue / MaxSensorValue + DisplayManager.MinAutoBrightness;
                                            
                                                CbLogger.Debug(typeof(DisplayManager), $"New auto-brightness: {newAutoBrightness}, old: {calculatedAutoBrightness}");
                                            
                                                // For example, moving from a target of 2000 to 2750
                                                // differs by 750, which exceeds 500 and starts an
                                                // Increase ramp; a new value of 2400 would be
                                                // ignored.
                                                if (Math.Abs(calculatedAutoBrightness - newAutoBrightness) > AutoBrightnessMinChange)
                                                {
                                                    brightnessChange = (newAutoBrightness > calculatedAutoBrightness ? BrightnessChange.Increase : BrightnessChange.Decrease);
                                                
                                                    calculatedAutoBrightness = newAutoBrightness;
                                                    // One tenth of the remaining distance. From 2000 to
                                                    // 2750 this gives steps of 75, which reaches the
                                                    // target in about 10 passes of 100 ms.
                                                    this.brightnessAutoDelta = Math.Abs(calculatedAutoBrightness - this.ActBrightness) / 10;
                                                
                                                    CbLogger.Debug(typeof(DisplayManager), $"Automatically set the brightness to {calculatedAutoBrightness} because of adc-val of {adcValue}, Change: {brightnessChange}");
                                                }
                                            }
                                        }
                                    }

                                    // Turning the setting off returns control to Manual on the
                                    // next pass, which re-applies the configured or low-battery
                                    // brightness.
                                    if (CbParameters.GetInstance().DisplayAutoBrightness.Value == (short)DisplayBrightnessAutoActive.Off)
                                    {
                                        displayState = DisplayState.Manual;
                                    }
                                }

                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors from file access or device calls are logged and the loop continues.
                    // The lock statement releases syncRoot, and the state is left as it was.
                    CbLogger.Error(typeof(DisplayManager), e);
                }
            }

        }


        /// <summary>
        /// Requests a fade to black without waiting. A request while already fading out or blank is
        /// ignored, so bakBrightness is not overwritten with a dimmed value.
        /// </summary>
        public void StartBlankingDisplay()
        {
            lock (this.syncRoot)
            {
                if (displayState != DisplayState.Blanking && displayState != DisplayState.BlankReached)
                {
                    displayState = DisplayState.BlankStart;
                }
            }
        }

        /// <summary>
        /// Blocks until the thread reports BlankReached, polling every 100 ms. Returns false if the
        /// state leaves BlankStart/Blanking first, for example after RevealDisplay.
        /// </summary>
        public bool BlankDisplay()
        {
            this.StartBlankingDisplay();
            // wait until Display is really blanked
            while (!this.IsDisplayBlanked())
            {
                CbLogger.Debug(typeof(Checkbox20Device.CbStandbyManager), "Display is blanking");
                // we have to ge out when blanking is interrupted, otherwise an infinite loop occurs
                if (!this.IsDisplayBlanking())
                {
                    CbLogger.Debug(typeof(Checkbox20Device.CbStandbyManager), "Display blanking interrupted");
                    // Returns false so the caller knows the display is not dark.
                    return false;
                }

                // we've discovered problems when blanking the screen too early, because the lightning system will not be switched off then
                // this sleep time is dedicated for it that the lightning gets switched off appropriately
                Thread.Sleep(100);
            }

            return true;
        }

        /// <summary>
        /// BlankStart counts as blanking, so a caller polling right after the request does not see
        /// an interruption before the thread has started the fade.
        /// </summary>
        public bool IsDisplayBlanking()
        {
            lock (this.syncRoot)
            {
                return (displayState == DisplayState.BlankStart || displayState == DisplayState.Blanking);
            }
        }

        public bool IsDisplayBlanked()
        {
            lock (this.syncRoot)
            {
                return (displayState == DisplayState.BlankReached);
            }
        }

        /// <summary>
        /// From any blank state this goes straight to Revealing, so the fade-in starts on the next
        /// pass toward bakBrightness. In other states the request is ignored.
        /// </summary>
        public void RevealDisplay()
        {
            lock (this.syncRoot)
            {
                if (displayState == DisplayState.BlankStart || displayState == DisplayState.Blanking || displayState == DisplayState.BlankReached)
                {
                    displayState = DisplayState.Revealing;
                }
            }
        }
    }
}
