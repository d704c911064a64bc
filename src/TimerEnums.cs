namespace eldaTor;

// States of TimerView: a countdown timer or a stopwatch, waiting or running.
public enum TimerMode { TimerWait, TimerRunning, StopwatchWait, StopwatchRunning, StopwatchFrozen }

// How often the timer speaks the time left. Off is not the default: TimerView starts its wait on
// attach unless the speech timer is Off.
public enum SpeechTimerOptions { Seconds30, Minute1, Minutes2, Minutes3, Minutes4, Minutes5, Minutes10, Off }
