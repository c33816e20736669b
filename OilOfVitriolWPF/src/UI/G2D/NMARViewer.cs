/*
 * Plays one animation of an NMAR resource by stepping an outer frame sequence and, inside it, the
 * NANR animations used by the mapped NMCR frame, and draws the result with NMARPainter. Its NMCR,
 * NANR, NCER, NCGR and NCLR come from a chain of sub-viewers reached through SubViewer, and
 * drawing or exporting checks that all five are present. A DispatcherTimer tick advances counters
 * held in fields and redraws when anything changes; ChangeAnimation and ClearCache reset those
 * counters. The export paths replay the same stepping offline in GetAllFrames to build a PNG
 * strip, a clipboard image or an APNG/GIF animation. All status is written to a one-line status
 * bar.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Glycerin;
using Glycerin.Graphics2D;
using Glycerin.IO.Graphics2D;
using Glycerin.Drawing.Graphics2D;
using Microsoft.Win32;
using OilOfVitriol.Utils;
using System.IO;

namespace OilOfVitriolWPF.UI.G2D
{
    /// <summary>
    /// Interaction logic for NMARViewer.xaml
    /// </summary>
    public partial class NMARViewer : UserControl, IG2DWindow
    {
        NMAR nmar;
        /// <summary>
        /// Null when subViewer is null; otherwise each resource is read from one more SubViewer
        /// level down the chain, from NMCR at the first level to NCLR at the fifth.
        /// </summary>
        NMCR NMCR { get { return subViewer == null ? null : subViewer.NMCR; } }
        NANR NANR { get { return subViewer == null ? null : subViewer.SubViewer.NANR; } }
        NCER NCER { get { return subViewer == null ? null : subViewer.SubViewer.SubViewer.NCER; } }
        NCGR NCGR { get { return subViewer == null ? null : subViewer.SubViewer.SubViewer.SubViewer.NCGR; } }
        NCLR NCLR { get { return subViewer == null ? null : subViewer.SubViewer.SubViewer.SubViewer.SubViewer.NCLR; } }
        NMCRViewer subViewer;

        /// <summary>
        /// Index into nmar.Abnk of the animation chosen in animationsBox; it is -1 while nothing is
        /// selected.
        /// </summary>
        int currentAnimation;
        /// <summary>
        /// Per-tick counters for every NANR animation, indexed by NANR animation number; null after
        /// ChangeAnimation until the next tick recreates them.
        /// </summary>
        int[] innerAnimProgress;
        /// <summary>
        /// progress counts the ticks spent on the outer frame index frame; the frame advances once
        /// progress reaches that frame's delay.
        /// </summary>
        int progress, frame;
        FrameSet innerAnimFrames;
        DispatcherTimer timer;
        /// <summary>
        /// Set by Pause and cleared by Resume; this flag and the pauseItem menu check each stop
        /// both ticking and redrawing.
        /// </summary>
        bool paused;
        FileRectangle sourceRectangle;
        
        public NMAR NMAR
        {
            get { return nmar; }
            set
            {
                nmar = value;
                // Rebuilds the animation list from the new resource.
                ChangedNMARHandler();
            }
        }
        public NMCRViewer SubViewer
        {
            get { return subViewer; }
            set
            {
                // Redraws immediately with the new resource chain.
                subViewer = value;
                RefreshImage();
            }
        }
        public FileRectangle SourceRectangle
        {
            get { return sourceRectangle; }
            internal set { sourceRectangle = value; }
        }

        public NMARViewer()
        {
            this.InitializeComponent();
            this.timer = new DispatcherTimer();
            // One tick lasts DSFrameDelay milliseconds, so every frame delay here is counted in
            // ticks; the timer is not started here, only in Resume.
            this.timer.Interval = new TimeSpan(0, 0, 0, 0, Graphics2DCellsTab.DSFrameDelay);
            this.timer.Tick += new EventHandler(timer_Tick);
        }

        void timer_Tick(object sender, EventArgs e)
        {
            if (paused || pauseItem.IsChecked)
                return;

            if (NMCR == null || NANR == null) return;
            try
            {
                bool changed = false;

                NMCR nmcr = subViewer.NMCR;
                NANR nanr = subViewer.SubViewer.NANR;
                
                // Created on the first tick after an animation change, since ChangeAnimation sets
                // these to null; the frame step below may already write into them.
                if (innerAnimProgress == null) innerAnimProgress = new int[nanr.Abnk.AnimationCount];
                if (innerAnimFrames == null) innerAnimFrames = new FrameSet(nanr.Abnk.AnimationCount);

                NANR.ABNK.Animation animation = nmar.Abnk[currentAnimation];
                // Example: a frame with delay 3 stays for ticks 1 and 2 and advances on tick 3,
                // when progress reaches 3 and is reset to 0.
                progress++;

                if (progress >= animation.GetDelay(frame))
                {
                    progress = 0;
                    int oldFrameIndex = animation[frame].FrameIdx;
                    frame = (frame + 1) % animation.FrameCount;
                    int newFrameIndex = animation[frame].FrameIdx;

                    int numMaps = nmcr.Mcbk[newFrameIndex].PartCount;

                    // Wrapping back to frame 0 restarts every inner animation, so each loop of the
                    // outer animation starts from the same inner state.
                    if (frame == 0)
                    {
                        innerAnimProgress = new int[nanr.Abnk.AnimationCount];
                        innerAnimFrames = new FrameSet(nanr.Abnk.AnimationCount);
                    }
                    else if (oldFrameIndex != newFrameIndex)
                    {
                        // When the mapping changes, only animations that the new mapping contains
                        // and the old one does not restart from frame 0; animations present in
                        // both keep running.
                        for (int anim = 0; anim < nanr.Abnk.AnimationCount; anim++)
                        {
                            if (nmcr.Mcbk[newFrameIndex].ContainsAnimation(anim) && !nmcr.Mcbk[oldFrameIndex].ContainsAnimation(anim))
                            {
                                innerAnimFrames[anim] = 0;
                                innerAnimProgress[anim] = 0;
                            }
                        }
                    }
                    changed = true;
                }

                NMCR.MCBK.Mapping activeMapping = nmcr.Mcbk[animation[frame].FrameIdx];

                // Every NANR animation advances by one tick, whether or not the current mapping
                // uses it, and any inner frame change forces a redraw.
                for(int anim = 0; anim < innerAnimFrames.Length; anim++)
                {
                    NANR.ABNK.Animation innerAnim = nanr.Abnk[anim];
 
                    innerAnimProgress[anim]++;

                    if (innerAnimProgress[anim] >= innerAnim.GetDelay(innerAnimFrames[anim]))
                    {
                        innerAnimFrames[anim] = (innerAnimFrames[anim] + 1) % innerAnim.FrameCount;
                        innerAnimProgress[anim] = 0;
                        changed = true;
                    }
                }
                
                if (changed) RefreshImage();
            }
            catch(Exception ex)
            {
                // Any exception while stepping is reported as a mismatch and stops the timer until
                // Resume is called.
                DisplayError("Mismatched NMCR file; " + ex.Message);
                Pause();
            }
        }

        private void RefreshImage()
        {
            // Skipped while paused, so menu toggles made during a pause show on the first redraw
            // after resuming.
            if (paused || pauseItem.IsChecked)
                return;

            // innerAnimFrames is null right after ChangeAnimation, so the new animation is first
            // drawn on a later tick that reports a change.
            if (nmar == null || innerAnimFrames == null || subViewer == null)
                return;

            NMCR nmcr = subViewer.NMCR;
            NANR nanr = subViewer.SubViewer.NANR;
            NCER ncer = subViewer.SubViewer.SubViewer.NCER;
            NCGR ncgr = subViewer.SubViewer.SubViewer.SubViewer.NCGR;
            NCLR nclr = subViewer.SubViewer.SubViewer.SubViewer.SubViewer.NCLR;
            if (nmcr == null || nanr == null || ncer == null || ncgr == null || nclr == null)
            {
                DisplayError("NMCR, NANR, NCER, NCGR and NCLR resources are also required to draw a NMAR.");
                return;
            }

            // Menu checks are read on every redraw; the zero-length option is read from the
            // sub-viewer that supplies the NANR.
            bool drawOrigin = drawOriginItem.IsChecked;
            bool drawInvis = draw0Item.IsChecked;
            bool ignore0Length = subViewer.SubViewer.ignore0lengthItem.IsChecked;

            try
            {
                // Draws the current outer frame with the inner frame of each animation; errors
                // here are reported but do not pause playback.
                Bitmap image = NMARPainter.FoMA2BMP(nmar.Abnk[currentAnimation], frame, innerAnimFrames, nmcr, nanr, ncer, ncgr, nclr, drawInvis, drawOrigin, ignore0Length);
                bitmap.Source = ImageUtils.BMP2BitmapSource(image);
                bitmap.InvalidateMeasure();
                bitmap.InvalidateVisual();
            }
            catch (Exception ex)
            {
                DisplayError("Mismatched NMCR/NANR file, cannot draw NANR; " + ex.Message);
            }
        }

        private void ChangedNMARHandler()
        {
            // Cleared first, so a null NMAR leaves an empty list.
            animationsBox.Items.Clear();
            if (nmar == null)
                return;
            
            // Each index is shown with its label; animations beyond the end of Labl show '??'.
            if (nmar.Labl != null)
            {
                for (int i = 0; i < nmar.Abnk.AnimationCount; i++)
                {
                    if (i >= nmar.Labl.Count)
                        animationsBox.Items.Add(i + " (??)");
                    else animationsBox.Items.Add(i + " (" + nmar.Labl[i] + ")");
                }
            }
            else
            {
                for (int i = 0; i < nmar.Abnk.AnimationCount; i++)
                    animationsBox.Items.Add("" + i);
            }

            animationsBox.SelectedIndex = 0;
        }

        private void ChangeAnimation(object sender, EventArgs e)
        {
            this.currentAnimation = animationsBox.SelectedIndex;
            // SelectedIndex is -1 once the list is cleared; the counters are then left as they
            // were.
            if (currentAnimation < 0)
                return;

            this.frame = 0;
            this.progress = 0;

            // Set to null rather than reset, so the next tick sizes them from whatever NANR is
            // current at that time.
            this.innerAnimFrames = null;
            this.innerAnimProgress = null;

            RefreshImage();
        }

        private void DrawOriginItem_Click(object sender, RoutedEventArgs e)
        {
            RefreshImage();
        }

        #region IG2DWindow Members

        public void Pause()
        {
            // Stopping the timer halts stepping; the flag also blocks RefreshImage calls made by
            // menu clicks or sub-viewer changes.
            paused = true;
            timer.Stop();
        }

        public void Resume()
        {
            paused = false;
            timer.Start();
        }

        public void ClearCache()
        {
            // Restarts every inner animation at frame 0 without moving the outer frame; with no
            // NANR, only a redraw is attempted.
            if (NANR != null)
            {
                this.innerAnimProgress = new int[NANR.Abnk.AnimationCount];
                this.innerAnimFrames = new FrameSet(NANR.Abnk.AnimationCount);
            }

            RefreshImage();
        }

        #endregion

        #region IClipContent Members

        private string GetDefaultName()
        {
            if (sourceRectangle == null)
                return "";
            string result = sourceRectangle.FileName;
            // Returns an empty string when there is no source rectangle. Example: FileName
            // 'walk.bin' with 12 animations and animation 3 gives 'walk_03'; the zero padding
            // matches the digit count of AnimationCount.
            if (result.Contains(".")) result = result.Substring(0, result.LastIndexOf("."));
            result += "_" + currentAnimation.ToString().PadLeft(Math.Max(nmar.Abnk.AnimationCount.ToString().Length, 1), '0');
            return result;
        }

        /// <summary>
        /// Replays the current animation tick by tick in local variables, leaving the live playback
        /// fields alone, and returns one bitmap per distinct picture; delays receives, for each
        /// bitmap, the number of ticks it stays on screen.
        /// </summary>
        private List<Bitmap> GetAllFrames(out List<int> delays)
        {
            NANR.ABNK.Animation animation = nmar.Abnk[currentAnimation];
            int length = animation.Length;
            NMCR nmcr = NMCR;
            NANR nanr = NANR;
            NCER ncer = NCER;
            NCGR ncgr = NCGR;
            NCLR nclr = NCLR;
            List<Bitmap> images = new List<Bitmap>();
            delays = new List<int>();
            // imgIdx is the slot of the picture now showing; its bitmap is rendered only on the
            // first tick it is shown, so a change on the last tick adds no extra image and images
            // and delays keep equal lengths.
            int imgIdx = 0;

            int frame = 0;
            int aniIdx = 0;
            int aniProgress = 0;

            NMCR.MCBK.Mapping curMapping = nmcr.Mcbk[animation[frame].FrameIdx];
            FrameSet innerAnimFrames = new FrameSet(nanr.Abnk.AnimationCount);
            int[] innerAnimProgress = new int[nanr.Abnk.AnimationCount];
            bool ignore0Length = subViewer.SubViewer.ignore0lengthItem.IsChecked;
            // Runs animation.Length ticks.
            for (int i = 0; i < length; i++)
            {
                if (images.Count <= imgIdx)
                {
                    Bitmap image = NMARPainter.FoMA2BMP(animation, aniIdx, innerAnimFrames, nmcr, nanr, ncer, ncgr, nclr, draw0Item.IsChecked, drawOriginItem.IsChecked, ignore0Length);
                    images.Add(image);
                    delays.Add(0);
                }
                // Example: a picture that stays unchanged for 4 ticks ends with a count of 4,
                // which is later multiplied by DSFrameDelay when written.
                delays[imgIdx]++;

                bool changed = false;
                aniProgress++;
                // With ignore0Length, a following frame whose delay is already reached is skipped
                // in the same tick, so zero-delay frames produce no picture; otherwise at most one
                // frame advances per tick.
                while (aniProgress >= animation.GetDelay(aniIdx))
                {
                    aniProgress = 0;
                    int oldFrameIndex = animation[aniIdx].FrameIdx;
                    aniIdx = (aniIdx + 1) % animation.FrameCount;
                    int newFrameIndex = animation[aniIdx].FrameIdx;

                    // Only animations that the new mapping adds restart from frame 0, and
                    // curMapping moves only when the frame index actually changes.
                    if (oldFrameIndex != newFrameIndex)
                    {
                        for (int anim = 0; anim < nanr.Abnk.AnimationCount; anim++)
                        {
                            if (nmcr.Mcbk[newFrameIndex].ContainsAnimation(anim) && !nmcr.Mcbk[oldFrameIndex].ContainsAnimation(anim))
                            {
                                innerAnimFrames[anim] = 0;
                                innerAnimProgress[anim] = 0;
                            }
                        }
                        curMapping = nmcr.Mcbk[animation[aniIdx].FrameIdx];
                    }
                    changed = true;
                    
                    if (!ignore0Length)
                        break;
                }

                for (int anim = 0; anim < nanr.Abnk.AnimationCount; anim++)
                {
                    innerAnimProgress[anim]++;

                    int startFrame = innerAnimFrames[anim];
                    while (innerAnimProgress[anim] >= nanr.Abnk[anim].GetDelay(innerAnimFrames[anim]))
                    {
                        innerAnimFrames[anim] = (innerAnimFrames[anim] + 1) % nanr.Abnk[anim].FrameCount;
                        // An inner frame change counts as a new picture only if the current
                        // mapping uses that animation, so unused animations never split a picture.
                        if (curMapping.ContainsAnimation(anim)) changed = true;
                        innerAnimProgress[anim] = 0;
                        
                        // Stops once every frame has been passed, as when all delays are 0.
                        if (!ignore0Length || innerAnimFrames[anim] == startFrame)
                            break;
                    }
                }

                if (changed)
                {
                    imgIdx++;
                }
            }

            return images;
        }

        /// <summary>
        /// Lays every frame from GetAllFrames side by side in one 32-bit ARGB strip, as high as the
        /// first frame and as wide as its width times the frame count; an empty frame list makes
        /// images[0] throw, which the callers report.
        /// </summary>
        private unsafe Bitmap GetAllFramesAsBitmap()
        {
            List<int> delays;
            List<Bitmap> images = GetAllFrames(out delays);
            int height = images[0].Height;
            int width = images[0].Width * images.Count;
            Bitmap finalBmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            int curWidth = 0;
            
            for (int i = 0; i < images.Count; i++)
            {
                // Locks only this frame's column of the strip, so rows in outData are still one
                // full strip row apart.
                var outData = finalBmp.LockBits(new Rectangle(curWidth, 0, images[i].Width, images[i].Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, finalBmp.PixelFormat);
                var data = images[i].LockBits(new Rectangle(0, 0, images[i].Width, images[i].Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                int* src = (int*)data.Scan0.ToPointer();
                int* outSrc = (int*)outData.Scan0.ToPointer();
                for (int j = 0; j < data.Height; j++)
                {
                    for (int k = 0; k < data.Width; k++)
                        *(outSrc++) = *(src++);
                    // Skips the rest of the strip row after copying one frame row; for a strip of
                    // three 64-pixel frames, Stride/4 is 192, so 128 pixels are skipped.
                    outSrc += outData.Stride / 4 - data.Width;
                }
                curWidth += data.Width;

                images[i].UnlockBits(data);
                finalBmp.UnlockBits(outData);
                // Each source frame is disposed once it has been copied; only the returned strip
                // stays alive.
                images[i].Dispose();
            }
            return finalBmp;
        }

        public void CopyToClipboard(object sender, RoutedEventArgs e)
        {
            // Without a sub-viewer the call returns silently; other missing inputs are reported in
            // the status bar.
            if(subViewer == null)
                return;
            if (nmar == null)
            {
                DisplayError("No NMAR to export.");
                return;
            }
            if (NMCR == null || NANR == null || NCER == null || NCGR == null || NCLR == null)
            {
                DisplayError("NMCR, NANR, NCER, NCGR and NCLR resources are also required to export an NMAR as image.");
                return;
            }

            try
            {
                Bitmap b = GetAllFramesAsBitmap();
                Clipboard.SetImage(ImageUtils.BMP2BitmapSource(b));
                // Success messages also go through DisplayError, which only writes to the status
                // bar.
                DisplayError("Copied Animation to Clipboard.");
            }
            catch (Exception ex)
            {
                DisplayError("Error while copying frames to the clipboard: " + ex.Message);
            }
        }

        private void exportFrames_Click(object sender, RoutedEventArgs e)
        {
            if (subViewer == null)
                return;
            if (nmar == null)
            {
                DisplayError("No NMAR to export.");
                return;
            }
            if (NMCR == null || NANR == null || NCER == null || NCGR == null || NCLR == null)
            {
                DisplayError("NMCR, NANR, NCER, NCGR and NCLR resources are also required to export an NMAR as image.");
                return;
            }

            var dialog = new SaveFileDialog();
            dialog.AddExtension = true;
            dialog.Filter = "Portable Network Graphics (*.png)|*.png";
            dialog.OverwritePrompt = true;
            // The animation's label becomes the suggested file name when there is one; otherwise
            // GetDefaultName builds one from the source file name.
            if (nmar.Labl != null && nmar.Labl.Count > currentAnimation)
                dialog.FileName = nmar.Labl[currentAnimation];
            else
                dialog.FileName = GetDefaultName();

            if (dialog.ShowDialog() != true)
                return;
            
            try
            {
                Bitmap bmp = GetAllFramesAsBitmap();

                // The strip is saved as PNG whatever extension the chosen name has.
                bmp.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Png);
                bmp.Dispose();

                DisplayError("Saved Frames to " + dialog.FileName);
            }
            catch (Exception ex)
            {
                DisplayError("Error while copying frames to the clipboard: " + ex.Message);
            }
        }

        private void exportAnim_Click(object sender, RoutedEventArgs e)
        {
            if (subViewer == null)
                return;
            if (nmar == null)
            {
                DisplayError("No NMAR to export.");
                return;
            }
            NMCR nmcr = NMCR;
            NANR nanr = NANR;
            NCER ncer = NCER;
            NCGR ncgr = NCGR;
            NCLR nclr = NCLR;
            if (nmcr == null || nanr == null || ncer == null || ncgr == null || nclr == null)
            {
                DisplayError("NMCR, NANR, NCER, NCGR and NCLR resources are also required to export an NMAR as image.");
                return;
            }

            var dialog = new SaveFileDialog();
            dialog.AddExtension = true;
            dialog.Filter = "Animated PNG (APNG) (*.png)|*.png|Animated GIF (*.gif)|*.gif";
            dialog.OverwritePrompt = true;
            dialog.ValidateNames = true;
            if (nmar.Labl != null && nmar.Labl.Count > currentAnimation)
                dialog.FileName = nmar.Labl[currentAnimation];
            else
                dialog.FileName = GetDefaultName();

            if (dialog.ShowDialog() != true)
                return;
            
            try
            {
                List<int> delays;
                List<Bitmap> images = GetAllFrames(out delays);
                using (FileStream fs = File.Create(dialog.FileName))
                {
                    IAnimationWriter writer = null;

                    // FilterIndex is 1-based and follows the filter order, 1 for APNG and 2 for
                    // GIF; APngWriter receives the frame count before any frame is written.
                    switch (dialog.FilterIndex)
                    {
                        case 1:
                            writer = new APngWriter(fs, images.Count, 0);
                            break;
                        case 2:
                            writer = new AGifWriter(fs);
                            break;
                    }

                    for (int i = 0; i < images.Count; i++)
                    {
                        // A picture's tick count times the tick length gives its display time in
                        // milliseconds; each frame is disposed as soon as it is written.
                        writer.WriteFrame(images[i], delays[i] * Graphics2DCellsTab.DSFrameDelay);
                        images[i].Dispose();
                    }

                    // Closed inside the using block so the writer finishes before the file stream
                    // is disposed.
                    writer.Close();
                }

                DisplayError("Animation saved to " + dialog.FileName);
            }
            catch (Exception ex)
            {
                DisplayError("Error while export NMAR; " + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Replaces whatever the status bar showed with one timestamped line, so only the latest
        /// message is visible.
        /// </summary>
        public void DisplayError(string message)
        {
            statusBar.Items.Clear();
            statusBar.Items.Add(DateTime.Now.ToString("HH:mm:ss") + ": " + message);
        }
    }
}
