// Stand-in for the phone toolkit's gestures (Microsoft.Phone.Controls.Toolkit): the listener that
// GestureService attaches to an element, raised by the device's touch commands.
using System;
using System.Windows;

namespace Microsoft.Phone.Controls
{
    public static class GestureService
    {
        /// <summary>
        /// Only a FrameworkElement works here: any other DependencyObject fails the cast and
        /// throws, whereas the toolkit's attached property can be set on any DependencyObject.
        /// </summary>
        public static void SetGestureListener(DependencyObject obj, GestureListener value)
        {
            ((FrameworkElement)obj).GestureListener = value;
        }
    }

    public class GestureEventArgs : EventArgs
    {
    }

    public class DragStartedGestureEventArgs : GestureEventArgs
    {
    }

    public class DragDeltaGestureEventArgs : GestureEventArgs
    {
        public double HorizontalChange { get; internal set; }

        public double VerticalChange { get; internal set; }
    }

    public class DragCompletedGestureEventArgs : GestureEventArgs
    {
        public double HorizontalChange { get; internal set; }

        public double VerticalChange { get; internal set; }
    }

    public class PinchStartedGestureEventArgs : GestureEventArgs
    {
    }

    public class PinchGestureEventArgs : GestureEventArgs
    {
        public double DistanceRatio { get; internal set; }
    }

    public class FlickGestureEventArgs : GestureEventArgs
    {
    }

    public class GestureListener : DependencyObject
    {
        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<GestureEventArgs> DoubleTap;
        public event EventHandler<GestureEventArgs> Hold;
        public event EventHandler<DragStartedGestureEventArgs> DragStarted;
        public event EventHandler<DragDeltaGestureEventArgs> DragDelta;
        public event EventHandler<DragCompletedGestureEventArgs> DragCompleted;
        public event EventHandler<PinchStartedGestureEventArgs> PinchStarted;
        public event EventHandler<PinchGestureEventArgs> PinchDelta;
        public event EventHandler<PinchGestureEventArgs> PinchCompleted;
        public event EventHandler<FlickGestureEventArgs> Flick;

        internal void RaiseGesture(string kind)
        {
            EventHandler<GestureEventArgs> handler = kind == "tap" ? Tap : kind == "doubletap" ? DoubleTap : Hold;
            handler?.Invoke(this, new GestureEventArgs());
        }

        /// <summary>
        /// A drag is raised whole here, with a single DragDelta carrying the full change, whereas
        /// the toolkit raises DragDelta many times as the finger moves.
        /// </summary>
        internal void RaiseDrag(double horizontal, double vertical)
        {
            DragStarted?.Invoke(this, new DragStartedGestureEventArgs());
            DragDelta?.Invoke(this, new DragDeltaGestureEventArgs { HorizontalChange = horizontal, VerticalChange = vertical });
            DragCompleted?.Invoke(this, new DragCompletedGestureEventArgs { HorizontalChange = horizontal, VerticalChange = vertical });
        }

        internal void RaisePinch(double ratio)
        {
            PinchStarted?.Invoke(this, new PinchStartedGestureEventArgs());
            PinchDelta?.Invoke(this, new PinchGestureEventArgs { DistanceRatio = ratio });
            PinchCompleted?.Invoke(this, new PinchGestureEventArgs { DistanceRatio = ratio });
        }
    }
}
