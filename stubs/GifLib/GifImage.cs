// Stand-in for GifLib.GifImage, an outside animated-GIF image control that no registry serves; written from the app's use only
// (x:Name and Visibility on the loading indicators). net48 with UseWPF and EnableWindowsTargeting, not netstandard2.0: it is a WPF Image.
// It plays the app's loading animation, pack://application:,,,/Resources/loading.gif, frame by frame with the GIF's own frame delays, forever.
using System;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace GifLib
{
    public class GifImage : Image
    {
        public GifImage()
        {
            Loaded += (s, e) =>
            {
                var decoder = new GifBitmapDecoder(new Uri("pack://application:,,,/Resources/loading.gif"), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                var frames = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
                TimeSpan at = TimeSpan.Zero;
                foreach (BitmapFrame frame in decoder.Frames)
                {
                    frames.KeyFrames.Add(new DiscreteObjectKeyFrame(frame, KeyTime.FromTimeSpan(at)));
                    // The delay is kept in hundredths of a second; GIFs without one get 100 ms.
                    ushort delay = (frame.Metadata as BitmapMetadata)?.GetQuery("/grctlext/Delay") as ushort? ?? 10;
                    at += TimeSpan.FromMilliseconds(Math.Max((int)delay, 1) * 10);
                }
                frames.Duration = at;
                BeginAnimation(SourceProperty, frames);
            };
        }
    }
}
