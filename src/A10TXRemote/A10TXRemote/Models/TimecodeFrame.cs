/*
 * Keeps a running SMPTE timecode (hours, minutes, seconds and frames) for a chosen frame rate.
 * SetTimecode splits a milliseconds-since-midnight value into these fields and records the current
 * UTC time. Each ToString call then moves the fields forward by the frames elapsed since that
 * time, so the shown timecode keeps running between updates. Drop-frame rates use drop-frame
 * minute arithmetic and put ';' before the frame field.
 */
using System;

namespace A10TXRemote.Models
{
    public enum EFrameRate
        : byte
    {
        [System.ComponentModel.Description("23.98 fps")]
        SMPTE_23dot97 = 0,
        [System.ComponentModel.Description("24 fps")]
        SMPTE_24,
        [System.ComponentModel.Description("25 fps")]
        SMPTE_25,
        [System.ComponentModel.Description("29.97 fps")]
        SMPTE_29dot97,
        [System.ComponentModel.Description("29.97 DF fps")]
        SMPTE_29dot97_DF,
        [System.ComponentModel.Description("30 fps")]
        SMPTE_30,
        [System.ComponentModel.Description("30 DF fps")]
        SMPTE_30_DF,
        [System.ComponentModel.Description("UNK fps")]
        SMPTE_LAST,
        [System.ComponentModel.Description("Off")]
        None
    }

    public class TimecodeFrame
    {
        private int Hour;
        private int Min;
        private int Sec;
        private int Frame;

        /// <summary>
        /// These tables are indexed by EFrameRate up to SMPTE_30_DF. The true rate is
        /// fpsMap*mFactors/rFactors, for example 24*1000/1001 ≈ 23.976 and 30*999/1000 = 29.97.
        /// </summary>
        private static readonly UInt16[] rFactors = new UInt16[] { 1001, 1, 1, 1001, 1000, 1, 1 };
        private static readonly UInt16[] mFactors = new UInt16[] { 1000, 1, 1, 1000, 999, 1, 1 };
        private static readonly UInt32[] fpsMap = new UInt32[] { 24, 24, 25, 30, 30, 30, 30 };

        private DateTime lastUpdated;
        private UInt32 framesSinceUpdate;

        private double _msPerFrame;

        private UInt32 _fps;

        public EFrameRate Framerate {
            get { return _framerate;  }
            set
            {
                // Values from SMPTE_LAST upward become None; None leaves _fps and _msPerFrame at
                // their previous values.
                _framerate = value < EFrameRate.SMPTE_LAST ? value : EFrameRate.None;
                if (_framerate == EFrameRate.None) return;
                _fps = fpsMap[(byte)_framerate];
                // This is unsigned integer division, so 24 fps gives 41 ms, not 41.67.
                _msPerFrame = 1000 / _fps;
            }
        }

        private EFrameRate _framerate = EFrameRate.None;

        public TimecodeFrame()
        {
        }

        public void SetTimecode(int msSinceMidnight, EFrameRate framerate)
        {
            Framerate = framerate;
            // Cleared so that ToString counts elapsed frames only from this new timestamp.
            framesSinceUpdate = 0;
            if (Framerate == EFrameRate.None) return;

            lastUpdated = DateTime.UtcNow;

            UInt32 frames = TotalFrames(msSinceMidnight, framerate);

            UInt32 remainder;

            if (framerate == EFrameRate.SMPTE_29dot97_DF || framerate == EFrameRate.SMPTE_30_DF)
            {
                // In drop-frame, an hour holds 107892 frames: 108000 less 2 frames in 54 of its 60
                // minutes.
                Hour = (byte)(frames / 107892);
                frames -= (UInt32)(Hour * 107892);
                remainder = frames / 1798;
                // A dropped minute holds 1798 frames, and this second division adds back 2 frames
                // for each tenth minute. For example, 1800 frames gives Min 1 with 2 frames left,
                // which is 00:01:00;02.
                remainder = (frames - ((remainder / 10) * 2)) / 1798;
                Min = (byte)(remainder);
                frames -= (remainder * 1798) + ((remainder / 10) * 2);
                remainder = frames / _fps;
                Sec = (byte)(remainder);
                Frame = (byte)(frames - (remainder * _fps));
            }
            else
            {
                // Example at 25 fps: 3661000 ms is 91525 frames, which is 3661 seconds and frame
                // 0, giving 01:01:01:00.
                remainder = frames / _fps;
                Frame = (int)(frames - (remainder * _fps));
                Hour = (int)(remainder / 3600);
                remainder -= (UInt32)(Hour * 3600);
                Min = (int)(remainder / 60);
                remainder -= (UInt32)(Min * 60);
                Sec = (int)remainder;
            }

            // Each new timecode is moved 5 frames past the computed value before it is shown.
            AddFrames(5);
        }

        public override string ToString()
        {
            // Counts the frames elapsed since the last SetTimecode at the current rate and applies
            // only the part not already added, so repeated calls never add a frame twice. With
            // None this count is 0 and nothing advances.
            UInt32 elapsedFrames = TotalFrames((int)(DateTime.UtcNow - lastUpdated).TotalMilliseconds, Framerate);
            if (elapsedFrames > framesSinceUpdate)
            {
                AddFrames(elapsedFrames - framesSinceUpdate);
                framesSinceUpdate = elapsedFrames;
            }

            if (Framerate == EFrameRate.None)
            {
                return "--:--:--:--";
            }
            else if (Framerate == EFrameRate.SMPTE_29dot97_DF ||
                Framerate == EFrameRate.SMPTE_30_DF)
            {
                return string.Format("{0:D2}:{1:D2}:{2:D2};{3:D2}", Hour, Min, Sec, Frame);
            }
            else
            {
                return string.Format("{0:D2}:{1:D2}:{2:D2}:{3:D2}", Hour, Min, Sec, Frame);
            }
        }

        public static UInt32 TotalFrames(int msec, EFrameRate fr)
        {
            if (fr == EFrameRate.None)
            {
                return 0;
            }
            // Int64 keeps the product from overflowing, since a full day of 86400000 ms times 30
            // times 1000 exceeds Int32. Example: 1000 ms at 29.97 gives 30000000/1001000 = 29
            // frames.
            return (UInt32)(((Int64)msec * fpsMap[(byte)fr] * mFactors[(byte)fr]) / (UInt32)(rFactors[(byte)fr] * 1000));
        }

        private void AddFrames(uint numFrames)
        {
            // Steps one frame at a time with carries at _fps frames, 60 seconds, 60 minutes and 24
            // hours, so the cost grows with the number of frames added.
            for (uint i = 0; i < numFrames; i++)
            {
                Frame++;
                if (Frame >= _fps)
                {
                    Frame = 0; Sec++;
                    if (Sec >= 60)
                    {
                        Sec = 0; Min++;
                        if (Min >= 60)
                        {
                            Min = 0; Hour++;
                            if (Hour >= 24)
                            {
                                Hour = 0;
                            }
                        }
                    }
                }
            }
        }
    }
}
