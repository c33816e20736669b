/*
 * Shows a NANR animation bank, either playing one selected animation frame by frame or stacking
 * every animation as its own strip, and copies or exports the result. Drawing goes through a chain
 * of viewers: the NCER viewer held in SubViewer supplies cells, and its sub-viewers supply the
 * NCGR and NCLR, all three needed before anything is drawn. A DispatcherTimer advances the frame
 * against each frame's delay, and RefreshImages renders a frame once into frameCache, reusing it
 * until ClearCache or a new animation empties the cache. Menu options write static fields on
 * NANRPainter and then clear the cache so frames are redrawn with the new setting. Pause and
 * Resume save and restore the timer state and block drawing in between.
 */
namespace OilOfVitriolWPF.UI.G2D {
	// Using
	using System;
	using System.IO;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;
	using System.Windows.Threading;

	using Microsoft.Win32;


	using Glycerin;
	using Glycerin.Graphics2D;
	using Glycerin.IO.Graphics2D;
    using Glycerin.Drawing.Graphics2D;

	using OilOfVitriol.Utils;


	/// <summary>
	/// Interaction logic for NANRViewer.xaml
	/// </summary>
	public partial class NANRViewer : UserControl, IG2DWindow, IClipContent {
        private NCERViewer subViewer;

        private NANR nanr;
        /// <summary>
        /// Setting either property redraws at once; setting NANR first rebuilds the animation list
        /// so the redraw sees the new bank's entries.
        /// </summary>
        public NCERViewer SubViewer {
            get { return subViewer; }
            set { subViewer = value; RefreshImages(); }
        }
        public NANR NANR {
            get { return nanr; }
            set { nanr = value; ChangedNANRHandler(); RefreshImages(); }
        }

		/// <summary>
		/// Each resource is reached one step further down the viewer chain; all are null while no
		/// NCER viewer is set.
		/// </summary>
		private NCER NCER { get { return SubViewer == null ? null : SubViewer.NCER; } }
		private NCGR NCGR { get { return SubViewer == null ? null : SubViewer.SubViewer.NCGR; } }
		private NCLR NCLR { get { return SubViewer == null ? null : SubViewer.SubViewer.SubViewer.NCLR; } }

        /// <summary>
        /// Index of the shown frame within the current animation, wrapped back to 0 after the last
        /// frame.
        /// </summary>
        private int currentFrame;
        /// <summary>
        /// Timer ticks already spent on the current frame, compared in timer_Tick with that frame's
        /// delay.
        /// </summary>
        private int currentProgress;
        /// <summary>
        /// Index into Abnk, following the selection in animationsBox.
        /// </summary>
        private int currentAnimation;
        /// <summary>
        /// One slot per frame of the current animation, null until that frame is first drawn;
        /// ChangeAnimation allocates a new array sized to the selected animation.
        /// </summary>
        private BitmapSource[] frameCache;
        /// <summary>
        /// The single Image reused while one animation plays; set to null when "show all" is
        /// checked, since that mode clears animStack, so it is recreated afterwards.
        /// </summary>
        private Image animatedImage;
        private DispatcherTimer timer;
        private FileRectangle sourceRectangle;

        /// <summary>
        /// While paused is set, RefreshImages draws nothing; timerWasActive keeps the timer state
        /// from Pause for Resume.
        /// </summary>
        private bool paused;
        private bool timerWasActive;

		/// <summary>
		/// Its FileName gives the default export name in GetDefaultName.
		/// </summary>
		public FileRectangle SourceRectangle { get { return sourceRectangle; } internal set { sourceRectangle = value; } }

		#region initializer
        public NANRViewer() {
            InitializeComponent();
			this.timer = new DispatcherTimer();
			this.timer.Tick += new EventHandler(this.timer_Tick);
			// One tick stands for one console frame, and timer_Tick counts ticks against each
			// frame's delay. The timer runs from the start, so a loaded animation plays; it stops
			// while "Show all animations" is checked.
			this.timer.Interval = new TimeSpan(0, 0, 0, 0, Graphics2DCellsTab.DSFrameDelay);
			this.timer.Start();
        }
		#endregion

		/// <summary>
		/// A second Pause before Resume records the already stopped timer, so Resume then leaves
		/// the timer stopped.
		/// </summary>
		public void Pause() {
			this.timerWasActive = this.timer.IsEnabled;
			this.timer.IsEnabled = false;
			this.paused = true;
		}
		public void Resume() {
			// Frames were not drawn while paused, so the current one is redrawn here.
			this.timer.IsEnabled = this.timerWasActive;
			this.paused = false;
			this.RefreshImages();
		}

		/// <summary>
		/// Slots are emptied but the array keeps its size, so the current animation stays valid;
		/// the redraw then fills the current frame's slot again.
		/// </summary>
		public void ClearCache() {
			if (this.frameCache != null)
				for (int i = 0; i < this.frameCache.Length; i++)
					this.frameCache[i] = null;
			this.RefreshImages();
		}

        /// <summary>
        /// Each tick adds one to the progress. Example: a frame of delay 3 starts at progress 0,
        /// reaches 1 and 2 on the next ticks, and on the third tick progress 3 &gt;= 3 moves to the
        /// next frame, so it shows for three ticks.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e) {
            if (this.nanr == null) return;
            NANR.ABNK.Animation currentAnim = this.nanr.Abnk[this.currentAnimation];

            this.currentProgress++;
            Boolean moved = false;

            // With "Ignore frames of length 0" checked, the loop keeps advancing while the next
            // frame's delay is also reached. A zero-delay frame is always reached at progress 0,
            // so it is skipped within the same tick; once every frame has been passed, as when all
            // delays are 0, the loop stops. Unchecked, the loop advances at most one frame per
            // tick, so a zero-delay frame still shows for one tick.
            int startFrame = this.currentFrame;
            while (this.currentProgress >= currentAnim.GetDelay(this.currentFrame)) {
                this.currentFrame = (this.currentFrame + 1) % currentAnim.FrameCount;
                this.currentProgress = 0;
                moved = true;

				if (!this.ignore0lengthItem.IsChecked || this.currentFrame == startFrame)
					break;
            }

            // Redraw only on a frame change; other ticks just count.
            if (moved) this.RefreshImages();
        }
        /// <summary>
        /// Each entry is the index plus its label when Labl has one for that index, else "??", for
        /// example "2 (??)".
        /// </summary>
        private void ChangedNANRHandler() {
            this.animationsBox.Items.Clear();
            if (this.nanr == null) return;
            for (int i = 0; i < this.nanr.Abnk.AnimationCount; i++) {
                String label = "??";
                if (this.nanr.Labl != null && this.nanr.Labl.Count > i) label = this.nanr.Labl[i];
                this.animationsBox.Items.Add(i + " (" + label + ")");
            }
            this.animationsBox.SelectedIndex = 0;
        }
		/// <summary>
		/// Frame and progress restart at 0 for every new selection, so an index from the old
		/// animation never reaches the new one or the new cache.
		/// </summary>
		private void ChangeAnimation(object sender, EventArgs e) {
			int newAnim = this.animationsBox.SelectedIndex;
			if (newAnim < 0) newAnim = 0;
			this.currentAnimation = newAnim;
			this.currentFrame = 0;
			this.currentProgress = 0;
			// Clearing the box for a NANR set to null raises this with no NANR loaded. A
			// SelectedIndex of -1 after Items.Clear is mapped to 0.
			if (this.nanr == null) return;
			NANR.ABNK.Animation anim = this.nanr.Abnk[newAnim];
			this.frameCache = new BitmapSource[anim.FrameCount];
			this.RefreshImages();
		}
        /// <summary>
        /// statusBar stays null until the XAML is loaded, so calls made during construction draw
        /// nothing.
        /// </summary>
        private void RefreshImages() {
			if (this.statusBar == null || this.paused) return;
            if (this.subViewer == null || this.nanr == null) return;
            NCER ncer = this.subViewer.NCER; NCGR ncgr = this.subViewer.SubViewer.NCGR; NCLR nclr = this.subViewer.SubViewer.SubViewer.NCLR;
            if (ncer == null || ncgr == null || nclr == null) {
                this.DisplayError("NCER, NCGR and NCLR resources are also required to draw a NANR.");
                return;
            }
            Boolean iterAll = this.showFramesItem.IsChecked, drawOrigin = this.drawOriginItem.IsChecked, draw0 = this.draw0Item.IsChecked, ignore0length = this.ignore0lengthItem.IsChecked;
            // "Show all" redraws every animation on each call without the cache; a failing
            // animation reports its error and the loop goes on, leaving the last error in the
            // status bar.
            if (iterAll) {
                this.animStack.Children.Clear();
                for (int i = 0; i < nanr.Abnk.AnimationCount; i++) {
                    try {
                        System.Drawing.Bitmap current = NANRPainter.Animation2BMP(nanr.Abnk[i], ncer, ncgr, nclr, drawOrigin, draw0, ignore0length);
                        Image img = new Image();
                        img.Source = ImageUtils.BMP2BitmapSource(current);
                        animStack.Children.Add(img);
                    } catch (Exception ex) {
                        this.DisplayError("Could not display animation #" + i + "; " + ex.Message);
                    }
                }
            } else {
                try {
                    // After "show all" cleared animStack, a fresh Image is added before playback
                    // resumes.
                    if (animatedImage == null) {
                        animStack.Children.Clear();
                        animatedImage = new Image();
                        animStack.Children.Add(animatedImage);
                    }
                    BitmapSource cachedImg = this.frameCache[currentFrame];
                    if (cachedImg == null) {
                        Int32 left, right, top, bottom;
                        // Bounds cover the whole animation, not this frame, so every frame gets
                        // the same canvas and does not jump.
                        NANRPainter.GetAnimationBounds(this.nanr.Abnk[this.currentAnimation], ncer, ignore0length, out left, out right, out top, out bottom);
                        // Bounds are widened to contain the origin (0,0); example: left 5, right
                        // 20 becomes left 0, right 20, so the origin always lies on the canvas.
                        left = Math.Min(0, left); right = Math.Max(0, right);
                        top = Math.Min(0, top); bottom = Math.Max(0, bottom);
                        System.Drawing.Bitmap current = NANRPainter.Frame2BMP(this.nanr.Abnk[this.currentAnimation][this.currentFrame], ncer, ncgr, nclr, 0, 0, left, right, top, bottom, draw0, drawOrigin);

                        cachedImg = ImageUtils.BMP2BitmapSource(current);
                        frameCache[currentFrame] = cachedImg;
                    }
                    this.animatedImage.Source = cachedImg;
                    this.animatedImage.InvalidateMeasure(); this.animatedImage.InvalidateVisual();
                } catch (Exception ex) {
                    this.DisplayError("Mismatched NCER; " + ex.Message);
                    this.Pause();
                }
            }
        }

        #region event handlers
        private void MenuItem_Click(object sender, RoutedEventArgs e) { this.ClearCache(); }
        private void rorItem_Click(object sender, RoutedEventArgs e) {
			// The options act as a radio group: every item is unchecked, then only the clicked one
			// is checked.
			foreach (MenuItem mi in this.rorMenu.Items)
				mi.IsChecked = false;
			(sender as MenuItem).IsChecked = true;
            if (sender == this.ror_zzItem) NANRPainter.originLoc = NANRPainter.OriginLocation.ZEROZERO;
            else if (sender == this.ror_ccItem) NANRPainter.originLoc = NANRPainter.OriginLocation.CELLCENTER;
            else if (sender == this.ror_fcItem) NANRPainter.originLoc = NANRPainter.OriginLocation.FRAMECENTER;

			// Frames cached with the old option are dropped before redrawing.
			this.ClearCache();
		}
		private void rrItem_Click(object sender, RoutedEventArgs e) {
			foreach (MenuItem mi in this.rrMenu.Items)
				mi.IsChecked = false;
			(sender as MenuItem).IsChecked = true;

			// The chosen value is written into a static multiplier that NANRPainter reads when
			// drawing, and the cache is cleared so frames use it.
			if (sender == this.rr_2piItem) NANRPainter.piMultiplier = 2.0;
            else if (sender == this.rr_piItem) NANRPainter.piMultiplier = 1.0;
            else if (sender == this.rr_pid2Item) NANRPainter.piMultiplier = 0.5;
            else if (sender == this.rr_pid4Item) NANRPainter.piMultiplier = 0.25;

			this.ClearCache();
		}
		private void prndItem_Click(object sender, RoutedEventArgs e) {
			foreach (MenuItem mi in this.prndMenu.Items)
				mi.IsChecked = false;
			(sender as MenuItem).IsChecked = true;

			// Same radio-group pattern as above; the chosen rounding mode is a static NANRPainter
			// setting, applied to frames drawn after the cache is cleared.
			if (sender == this.prnd_noneItem) NANRPainter.positionRounding = NANRPainter.PositionRounding.NONE;
            else if (sender == this.prnd_floorItem) NANRPainter.positionRounding = NANRPainter.PositionRounding.FLOOR;
            else if (sender == this.prnd_ceilItem) NANRPainter.positionRounding = NANRPainter.PositionRounding.CEIL;
            else if (sender == this.prnd_roundItem) NANRPainter.positionRounding = NANRPainter.PositionRounding.ROUND;
            else if (sender == this.prnd_tozeroItem) NANRPainter.positionRounding = NANRPainter.PositionRounding.TOZERO;
            else if (sender == this.prnd_fromzeroItem) NANRPainter.positionRounding = NANRPainter.PositionRounding.FROMZERO;
			else if (sender == this.prnd_nofracItem) NANRPainter.positionRounding = NANRPainter.PositionRounding.NOFRACT;

			this.ClearCache();
		}
		#endregion

		/// <summary>
		/// Back to single-animation mode: the redraw rebuilds the Image, playback restarts and the
		/// per-animation controls are enabled again.
		/// </summary>
		private void showFramesItem_Unchecked(object sender, RoutedEventArgs e) {
			if (this.statusBar == null) return;
			this.RefreshImages();
			this.timer.Start();
			this.animationsBox.IsEnabled = true;
			this.exportAnimBtn.IsEnabled = true;
		}
		private void showFramesItem_Checked(object sender, RoutedEventArgs e) {
			if (this.statusBar == null) return;
			// IsChecked is already true here, so this redraw lays out every animation;
			// animatedImage is dropped after it because animStack no longer holds it.
			this.RefreshImages();
			this.timer.Stop(); this.animatedImage = null;
			this.animationsBox.IsEnabled = false;
			this.exportAnimBtn.IsEnabled = false;
		}
		/// <summary>
		/// Strips the last extension and, in single-animation mode, appends the index zero-padded
		/// to the digit count of the animation count. Example: "a.b.NANR" with 12 animations and
		/// index 3 gives "a.b_03". Empty when there is no source rectangle.
		/// </summary>
		private String GetDefaultName() {
			if (this.sourceRectangle == null) return "";
			String name = this.sourceRectangle.FileName;
			if (name.Contains(".")) name = name.Substring(0, name.LastIndexOf("."));
			if (!this.showFramesItem.IsChecked)
				name = name + "_" + this.animationsBox.SelectedIndex.ToString().PadLeft(Math.Max(this.animationsBox.Items.Count.ToString().Length, 1), '0');
			return name;
		}
		/// <summary>
		/// Renders every animation as a strip and stacks them top to bottom; the result is as wide
		/// as the widest strip and as tall as all strips together.
		/// </summary>
		private unsafe System.Drawing.Bitmap ToSingleBitmap() {
            System.Drawing.Bitmap[] bmps = new System.Drawing.Bitmap[this.nanr.Abnk.AnimationCount];
            Int32 width = 0, height = 0;

            for (Int32 i = 0; i < bmps.Length; i++) {
                bmps[i] = NANRPainter.Animation2BMP(this.nanr.Abnk[i], this.NCER, this.NCGR, this.NCLR, this.drawOriginItem.IsChecked, this.draw0Item.IsChecked, this.ignore0lengthItem.IsChecked);
                height += bmps[i].Height;
                width = Math.Max(width, bmps[i].Width);
            }

            System.Drawing.Bitmap result = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            Int32 currentY = 0;
            for (Int32 i = 0; i < bmps.Length; i++) {
                // Only the strip's rectangle at currentY is locked, so Scan0 points at its first
                // pixel while Stride still spans the full result row.
                System.Drawing.Imaging.BitmapData resultData = result.LockBits(new System.Drawing.Rectangle(0, currentY, bmps[i].Width, bmps[i].Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, result.PixelFormat);
                System.Drawing.Imaging.BitmapData bmpsData = bmps[i].LockBits(new System.Drawing.Rectangle(0, 0, bmps[i].Width, bmps[i].Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                // A 32-bit row is width*4 bytes, already a multiple of four, so source rows follow
                // each other with no padding to skip.
                Int32* s = (Int32*)bmpsData.Scan0.ToPointer();
                Int32* d = (Int32*)resultData.Scan0.ToPointer();
                for (Int32 y = 0; y < bmpsData.Height; y++) {
                    for (Int32 x = 0; x < bmpsData.Width; x++) *d++ = *s++;
                    // Skips the rest of the destination row; example: result width 64 and strip
                    // width 40 skip 24 pixels.
                    d += resultData.Stride / 4 - bmpsData.Width;
                }
                currentY += bmpsData.Height;
                bmps[i].UnlockBits(bmpsData);
                result.UnlockBits(resultData);
                // Each strip is released once copied; only the stacked result is returned.
                bmps[i].Dispose();
            }
            return result;
        }
		/// <summary>
		/// Draws the whole current animation as one strip, not just the frame on screen.
		/// </summary>
		private System.Drawing.Bitmap GetCurrentAsBitmap() {
			return NANRPainter.Animation2BMP(this.NANR.Abnk[this.currentAnimation], this.NCER, this.NCGR, this.NCLR, this.drawOriginItem.IsChecked, this.draw0Item.IsChecked, this.ignore0lengthItem.IsChecked);
		}
		/// <summary>
		/// Copies all animations stacked in "show all" mode, else the current animation's strip;
		/// outcomes, success included, go to the status bar.
		/// </summary>
		public void CopyToClipboard(object sender, RoutedEventArgs e) {
            if (nanr == null) {
				DisplayError("No NANR to copy the frames of.");
				return;
			}
			if (this.NCER == null || this.NCGR == null || this.NCLR == null) {
				DisplayError("NCER, NCGR and NCLR are also required to display a NANR.");
				return;
			}
			try {
				System.Drawing.Bitmap bmp;
				if (this.showFramesItem.IsChecked) bmp = this.ToSingleBitmap();
				else {
					bmp = this.GetCurrentAsBitmap();
				}
				System.Windows.Clipboard.SetImage(ImageUtils.BMP2BitmapSource(bmp));
				this.DisplayError("Copied Animation(s) to Clipboard.");
			} catch (Exception ex) {
				this.DisplayError("Error while copying to clipboard: " + ex.Message);
			}
		}
        private void exportPNG_Click(object sender, RoutedEventArgs e) {
			if (this.NANR == null) { this.DisplayError("No NANR to export."); return; }
			if (this.NCER == null || this.NCGR == null || this.NCLR == null) {
				DisplayError("NCER, NCGR and NCLR are required to display a NANR.");
				return;
			}
			SaveFileDialog sfd = new SaveFileDialog();
			sfd.AddExtension = true; sfd.Filter = "Portable Network Graphics (PNG) (*.png)|*.png";
			sfd.OverwritePrompt = true; sfd.ValidateNames = true;
			// In single-animation mode the current animation's label names the file when one
			// exists; otherwise the default name is used.
			if (!this.showFramesItem.IsChecked && this.NANR.Labl != null && this.NANR.Labl.Count > this.currentAnimation)
				sfd.FileName = this.NANR.Labl[this.currentAnimation];
			else
				sfd.FileName = this.GetDefaultName();

			Boolean? result = sfd.ShowDialog();
			if (!result.HasValue || !result.Value) return;
			try {
				System.Drawing.Bitmap bmp;
				if (this.showFramesItem.IsChecked) bmp = this.ToSingleBitmap();
				else bmp = this.GetCurrentAsBitmap();
				bmp.Save(sfd.FileName);
				bmp.Dispose();
				this.DisplayError("NANR Animation(s) frames saved as PNG to " + sfd.FileName);
			} catch (Exception ex) {
				this.DisplayError("Error while saving NANR animtion frames as PNG: " + ex.Message);
			}
		}
		/// <summary>
		/// Writes the current animation as an animated PNG or GIF, chosen by the dialog's 1-based
		/// FilterIndex.
		/// </summary>
		private void exportAnimBtn_Click(object sender, RoutedEventArgs e) {
            if (this.subViewer == null) return;
			if (this.NANR == null) { this.DisplayError("No NANR to export."); return; }
			NCER ncer = this.NCER; NCGR ncgr = this.NCGR; NCLR nclr = this.NCLR;
			if (ncer == null || ncgr == null || nclr == null) {
				DisplayError("NCER, NCGR and NCLR resources are also required to export a NANR as image.");
				return;
			}
			SaveFileDialog sfd = new SaveFileDialog();
			sfd.AddExtension = true; sfd.Filter = "Animated PNG (APNG) (*.png)|*.png|Animated GIF (*.gif)|*.gif";
			sfd.OverwritePrompt = true; sfd.ValidateNames = true;
			if (this.NANR.Labl != null && this.NANR.Labl.Count > this.currentAnimation)
				sfd.FileName = this.NANR.Labl[this.currentAnimation];
			else
				sfd.FileName = this.GetDefaultName();

			Boolean? result = sfd.ShowDialog();
			if (!result.HasValue || !result.Value) return;

			try {
				String path = sfd.FileName;
				Boolean ignore0length = this.ignore0lengthItem.IsChecked;
				NANR.ABNK.Animation anim = this.nanr.Abnk[this.currentAnimation];
				Int32 left, right, top, bottom;
				// Every frame is drawn on the same canvas widened to include the origin, matching
				// the on-screen player.
				NANRPainter.GetAnimationBounds(anim, ncer, ignore0length, out left, out right, out top, out bottom);
				left = Math.Min(0, left); right = Math.Max(0, right);
				top = Math.Min(0, top); bottom = Math.Max(0, bottom);
				using (FileStream fs = File.Create(path)) {
					IAnimationWriter apng = null;
					switch (sfd.FilterIndex) {
						case 1:
							// The APNG writer is given the frame count up front, so it must equal
							// the frames written; the loop below skips zero-delay frames under the
							// same option, and Non0LengthFrameCount is then used.
							apng = new APngWriter(fs, ignore0length ? anim.Non0LengthFrameCount : anim.FrameCount, 0);
							break;
						case 2:
							apng = new AGifWriter(fs);
							break;
					}
					Boolean draw0 = this.draw0Item.IsChecked, drawOrigin = this.drawOriginItem.IsChecked;
					for (Int32 i = 0; i < anim.FrameCount; i++) {
						if (ignore0length && anim.GetDelay(i) == 0) continue;
						System.Drawing.Bitmap frame = NANRPainter.Frame2BMP(anim[i], ncer, ncgr, nclr, 0, 0, left, right, top, bottom, draw0, drawOrigin);
                        // Delays count timer ticks, so multiplying by the tick interval gives the
                        // frame length in the unit of DSFrameDelay; a delay of 2 lasts two
                        // intervals.
                        Int32 delay = anim.GetDelay(i) * Graphics2DCellsTab.DSFrameDelay;
						apng.WriteFrame(frame, delay);
						frame.Dispose();
					}
					// The writer is closed while the file stream is still open, before the using
					// block disposes the stream.
					apng.Close();
				}
				this.DisplayError("Animation " + this.animationsBox.Items[this.currentAnimation] + " written to " + Path.GetFileName(path));
			} catch (Exception ex) {
				this.DisplayError("Could not export the animation: " + ex.Message);
			}
		}
		/// <summary>
		/// The status bar holds one timestamped message at a time; success notices also go through
		/// here.
		/// </summary>
		public void DisplayError(String message) {
			this.statusBar.Items.Clear();
			this.statusBar.Items.Add(DateTime.Now.ToString("HH:mm:ss") + ": " + message);
		}
	}
}
