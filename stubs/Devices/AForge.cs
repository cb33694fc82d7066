// Stand-in for AForge.Video and AForge.Video.DirectShow (the camera that reads unlock QR codes; not
// served by NuGet): only the members that UNOSvc calls. No camera is present: the device list is
// empty, and a capture device never delivers a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace AForge.Video
{
    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame)
        {
            Frame = frame;
        }

        public Bitmap Frame { get; private set; }
    }

    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);
}

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public class FilterInfo
    {
        public string Name { get; set; }
        public string MonikerString { get; set; }
    }

    public class FilterInfoCollection : IEnumerable
    {
        private readonly List<FilterInfo> _filters = new List<FilterInfo>();

        public FilterInfoCollection(Guid category)
        {
        }

        public int Count
        {
            get { return _filters.Count; }
        }

        public FilterInfo this[int index]
        {
            get { return _filters[index]; }
        }

        public IEnumerator GetEnumerator()
        {
            return _filters.GetEnumerator();
        }
    }

    public class VideoCaptureDevice
    {
        public VideoCaptureDevice()
        {
        }

        public VideoCaptureDevice(string deviceMoniker)
        {
        }

        public event AForge.Video.NewFrameEventHandler NewFrame;

        public bool IsRunning { get; private set; }

        public void Start()
        {
            IsRunning = true;
        }

        public void SignalToStop()
        {
            IsRunning = false;
        }

        public void Stop()
        {
            IsRunning = false;
        }
    }
}
