/*
 * Shows one composite cell mapping from an NMCR resource as an animated image, drawn from the
 * NANR, NCER, NCGR and NCLR resources reached through a chain of nested sub viewers. Setting NMCR
 * refills the mapping selector, rebuilds the bitmap cache and selects the first entry.
 * ChangeMapping sets up per-part frame and tick counters, a DispatcherTimer advances them, and
 * RefreshImage draws the current frame combination or reuses a cached bitmap. The clipboard and
 * file exports pause the timer, run the whole animation in GetAllFrames, then resume. The paused
 * flag is shared: RefreshImage does nothing while it is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using Glycerin;
using Glycerin.Drawing.Graphics2D;
using Glycerin.Graphics2D;
using OilOfVitriol.Utils;
using Glycerin.IO.Graphics2D;

namespace OilOfVitriolWPF.UI.G2D
{
	public partial class NMCRViewer : UserControl, IG2DWindow, IClipContent
	{
		NMCR nmcr;
		public NMCR NMCR
		{
			get
			{
				return nmcr;
			}
			set
			{
				nmcr = value;
				// Each new NMCR rebuilds the selector list and the per-mapping cache.
				ChangedNMCRHandler();
			}
		}
		NCER NCER
		{
			get
			{
				// Null when no sub viewer is attached; the nested chain below it is read without
				// further null checks.
				if(SubViewer == null) return null;
				return SubViewer.SubViewer.NCER;
			}
		}
		NCGR NCGR
		{
			get
			{
				if(SubViewer == null) return null;
				return SubViewer.SubViewer.SubViewer.NCGR;
			}
		}
		NCLR NCLR
		{
			get
			{
				if(SubViewer == null) return null;
				return SubViewer.SubViewer.SubViewer.SubViewer.NCLR;
			}
		}
		NANR NANR
		{
			get
			{
				if(SubViewer == null) return null;

				return SubViewer.NANR;
			}
		}
		NANRViewer subViewer;
		public NANRViewer SubViewer
		{
			get
			{
				return subViewer;
			}
			set
			{
				subViewer = value;
				// Redraws with the resources of the newly attached viewer chain.
				RefreshImage();
			}
		}
		/// <summary>
		/// Index into nmcr.Mcbk of the mapping on screen, or -1 when there is no NMCR.
		/// </summary>
		int currentMap;
		/// <summary>
		/// Ticks spent so far in each part's current frame, one entry per part of the current
		/// mapping.
		/// </summary>
		int[] progress;
		/// <summary>
		/// Current frame index of each part; also serves as the key into frameCache.
		/// </summary>
		FrameSet frames;
		DispatcherTimer timer;
		bool paused;
		/// <summary>
		/// One dictionary per mapping, from frame combination to the rendered image, so looping
		/// animations are drawn once per combination.
		/// </summary>
		List<Dictionary<FrameSet, BitmapSource>> frameCache;
		FileRectangle sourceRectangle;
		public FileRectangle SourceRectangle
		{
			get
			{
				return sourceRectangle;
			}
			internal set
			{
				sourceRectangle = value;
			}
		}
		public NMCRViewer()
		{
			InitializeComponent();

			timer = new DispatcherTimer();
			// One tick lasts one frame delay, so animation delays are counted in timer ticks.
			timer.Interval = new TimeSpan(0, 0, 0, 0, Graphics2DCellsTab.DSFrameDelay);
			timer.Tick += timer_Tick;
		}
		void ChangedNMCRHandler()
		{
			compositeCellBox.Items.Clear();
			// With no mappings the selector stays empty and the old cache is left as it was.
			if(nmcr == null || nmcr.Mcbk.Count == 0) return;
			for(int i = 0; i < nmcr.Mcbk.Count; i++)
				compositeCellBox.Items.Add(i + "");
			ClearCache();
			compositeCellBox.SelectedIndex = 0;
		}

		void ChangeMapping(object sender, EventArgs e)
		{
			if(nmcr == null)
			{
				currentMap = -1;
				return;
			}
			// A missing selection (-1) is clamped to 0, and an index past the end is clamped to
			// the last mapping.
			currentMap = compositeCellBox.SelectedIndex;
			if(currentMap < 0)
				currentMap = 0;
			else if(currentMap >= nmcr.Mcbk.Count)
				currentMap = nmcr.Mcbk.Count - 1;
			NMCR.MCBK.Mapping map = nmcr.Mcbk[currentMap];
			// Fresh counters sized to the mapping's part count, so switching mappings restarts the
			// animation.
			frames = new FrameSet(map.PartCount);
			progress = new int[map.PartCount];
			RefreshImage();
		}
		void timer_Tick(object sender, EventArgs e)
		{
			// The pause menu item stops playback on its own, without clearing the paused flag.
			if(paused || progress == null || nmcr == null || pauseItem.IsChecked) return;
			if(subViewer == null || subViewer.NANR == null) return;
			try
			{
				bool frameChanged = false;
				bool ignoreZeroLength = subViewer.ignore0lengthItem.IsChecked;
				for(int i = 0; i < progress.Length; i++)
				{
					progress[i]++;
					NANR.ABNK.Animation animation = subViewer.NANR.Abnk[nmcr.Mcbk[currentMap][i].AnimationIndex];
					// A frame advances once its delay in timer ticks is used up. With zero-length
					// frames ignored the loop keeps stepping, so frames with delay 0 are skipped
					// within the same tick, until every frame has been passed; otherwise it stops
					// after one step per tick.
					int startFrame = frames[i];
					// Example with ignoreZeroLength on and delays [2,0,0,4] starting at frame 0:
					// after two ticks the part moves to frame 1, and with delay 0 it moves on at
					// once to 2 and then 3, where 0 < 4 stops the loop.
					while(progress[i] >= animation.GetDelay(frames[i]))
					{
						frames[i] = (frames[i] + 1) % animation.FrameCount;
						progress[i] = 0;
						frameChanged = true;
						if(!ignoreZeroLength || frames[i] == startFrame) break;
					}
				}
				// Redraws only when at least one part changed frame.
				if(frameChanged) RefreshImage();
			}
			catch(Exception ex)
			{
				DisplayError("Mismatched NANR file; " + ex.Message);
				Pause();
			}
		}
		public void Pause()
		{
			timer.IsEnabled = false;
			// Kept apart from the timer state so that RefreshImage can also skip work during
			// exports.
			paused = true;
		}
		public void Resume()
		{
			timer.IsEnabled = true;
			paused = false;
			RefreshImage();
		}
		public void ClearCache()
		{
			if(nmcr == null) return;
			if(frameCache != null)
				foreach(Dictionary<FrameSet, BitmapSource> dict in frameCache)
					dict.Clear();
			// One empty dictionary per mapping, matched by index to nmcr.Mcbk.
			frameCache = new List<Dictionary<FrameSet, BitmapSource>>(nmcr.Mcbk.Count);
			for(int i = 0; i < nmcr.Mcbk.Count; i++)
				frameCache.Add(new Dictionary<FrameSet, BitmapSource>());
		}
		void RefreshImage()
		{
			if(paused) return;
			if(subViewer == null || nmcr == null) return;
			NANR nanr = subViewer.NANR;
			NCER ncer = subViewer.SubViewer.NCER;
			NCGR ncgr = subViewer.SubViewer.SubViewer.NCGR;
			NCLR nclr = subViewer.SubViewer.SubViewer.SubViewer.NCLR;
			if(nanr == null || ncer == null || ncgr == null || nclr == null)
			{
				DisplayError("NANR, NCER, NCGR and NCLR resources are also required to draw a NMCR.");
				return;
			}
			bool drawOrigin = drawOriginItem.IsChecked;
			bool draw0 = draw0Item.IsChecked;
			bool ignoreZeroLength = subViewer.ignore0lengthItem.IsChecked;
			try
			{
				BitmapSource source;
				// Looks up the bitmap for the current combination of part frames within the
				// current mapping.
				if(frameCache[currentMap].ContainsKey(frames))
					source = frameCache[currentMap][frames];
				else
				{
					Bitmap map = NMCRPainter.Mapping2BMP(nmcr.Mcbk[currentMap], frames, nanr, ncer, ncgr, nclr, drawOrigin, draw0, ignoreZeroLength);
					source = ImageUtils.BMP2BitmapSource(map);
					// Stored as a clone because frames is changed in place by the timer, and a
					// live key would no longer match what was drawn.
					frameCache[currentMap].Add(frames.Clone(), source);
				}
				bitmap.Source = source;
				// Invalidates measure as well as visual, since the new image can differ in size.
				bitmap.InvalidateMeasure();
				bitmap.InvalidateVisual();
			}
			catch(Exception ex)
			{
				DisplayError("Mismatched NANR file, cannot draw NMCR; " + ex.Message);
			}
		}

		void DrawOriginItem_Click(object sender, RoutedEventArgs e)
		{
			// The origin and zero-drawing options change the rendering, so bitmaps drawn with the
			// old settings are discarded.
			ClearCache();
			RefreshImage();
		}
		string GetDefaultName()
		{
			if(sourceRectangle == null) return "";
			string name = sourceRectangle.FileName;
			if(name.Contains("."))
				name = name.Substring(0, name.LastIndexOf("."));
			// Example: file "cells.bin" with 12 mappings and mapping 3 shown gives "cells_03",
			// padded to the digit count of the mapping count.
			name += "_" + currentMap.ToString().PadLeft(Math.Max(nmcr.Mcbk.Count.ToString().Length, 1), '0');
			return name;
		}
		/// <summary>
		/// Runs the animation tick by tick for mapping.GetLength(nanr) ticks, starting every NANR
		/// animation at frame 0. It records a bitmap each time a part of the mapping changes frame,
		/// and in delays the number of ticks that bitmap stays on screen.
		/// </summary>
		List<Bitmap> GetAllFrames(out List<int> delays)
		{
			NANR nanr = NANR;
			NCER ncer = NCER;
			NCGR ncgr = NCGR;
			NCLR nclr = NCLR;

			NMCR.MCBK.Mapping mapping = nmcr.Mcbk[currentMap];
			int end = mapping.GetLength(nanr);
			bool ignoreZeroLength = subViewer.ignore0lengthItem.IsChecked;
			List<Bitmap> maps = new List<Bitmap>();
			delays = new List<int>();
			int count = 0;
			// Indexed by animation number rather than part number; Subset(mapping) picks out the
			// frames the mapping's parts use.
			FrameSet internalFrames = new FrameSet(nanr.Abnk.AnimationCount);
			int[] progress = new int[nanr.Abnk.AnimationCount];
			for(int f = 0; f < end; f++)
			{
				// A bitmap is drawn only on the first tick after a change, when count has moved
				// past the list's end.
				if(maps.Count <= count)
				{
					Bitmap bitmap = NMCRPainter.Mapping2BMP(mapping, internalFrames.Subset(mapping), nanr, ncer, ncgr, nclr, drawOriginItem.IsChecked, draw0Item.IsChecked, ignoreZeroLength);
					maps.Add(bitmap);
					delays.Add(0);
				}
				// Example: a combination held for 3 ticks ends with a delay of 3.
				delays[count] += 1;
				bool frameChanged = false;
				for(int i = 0; i < nanr.Abnk.AnimationCount; i++)
				{
					progress[i]++;
					int startFrame = internalFrames[i];
					while(progress[i] >= nanr.Abnk[i].GetDelay(internalFrames[i]))
					{
						internalFrames[i] = (internalFrames[i] + 1) % nanr.Abnk[i].FrameCount;
						if(mapping.ContainsAnimation(i))
							frameChanged = true;
						progress[i] = 0;
						if(!ignoreZeroLength || internalFrames[i] == startFrame) break;
					}
				}
				if(frameChanged)
					count++;
			}
			return maps;
		}
		unsafe Bitmap GetAllFramesAsBitmap()
		{
			List<int> frameDelays;
			List<Bitmap> maps = GetAllFrames(out frameDelays);
			int height = maps[0].Height;
			int longWidth = maps[0].Width * maps.Count;
			Bitmap bmp = new Bitmap(longWidth, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			int x = 0;
			for(int m = 0; m < maps.Count; m++)
			{
				// Locks only the destination block starting at column x, so Scan0 points at that
				// frame's top-left pixel.
				System.Drawing.Imaging.BitmapData destUnsafe = bmp.LockBits(new Rectangle(x, 0, maps[m].Width, maps[m].Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, bmp.PixelFormat);
				System.Drawing.Imaging.BitmapData srcUnsafe = maps[m].LockBits(new Rectangle(0, 0, maps[m].Width, maps[m].Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				int* srcPointer = (int*)srcUnsafe.Scan0.ToPointer();
				int* destPointer = (int*)destUnsafe.Scan0.ToPointer();
				for(int row = 0; row < srcUnsafe.Height; row++)
				{
					for(int col = 0; col < srcUnsafe.Width; col++)
						*destPointer++ = *srcPointer++;
					// Skips the rest of the destination row, counted in 4-byte pixels; for three
					// 40-pixel frames the stride is 120 pixels, so 80 are skipped.
					destPointer += destUnsafe.Stride / 4 - srcUnsafe.Width;
				}
				x += srcUnsafe.Width;
				maps[m].UnlockBits(srcUnsafe);
				bmp.UnlockBits(destUnsafe);
				// Each source frame is disposed once it is copied; the caller owns the returned
				// strip.
				maps[m].Dispose();
			}
			return bmp;
		}
		public void CopyToClipboard(object sender, RoutedEventArgs e)
		{
			if(subViewer == null) return;
			if(nmcr == null)
			{
				DisplayError("No NMCR to export.");
				return;
			}

			if(NANR == null || NCER == null || NCGR == null || NCLR == null)
			{
				DisplayError("NANR, NCER, NCGR and NCLR resources are also required to export an NMCR as image.");
				return;
			}
			try
			{
				// Pausing keeps the timer from redrawing during the export; finally resumes and
				// redraws even after an error.
				Pause();

				Bitmap bmp = GetAllFramesAsBitmap();
				Clipboard.SetImage(ImageUtils.BMP2BitmapSource(bmp));
				DisplayError("Copied Animation to Clipboard.");
			}
			catch(Exception ex)
			{
				DisplayError("Error while copying frames to the clipboard: " + ex.Message);
			}
			finally
			{
				Resume();
			}
		}

		void exportFrames_Click(object sender, RoutedEventArgs e)
		{
			if(subViewer == null) return;
			if(nmcr == null)
			{
				DisplayError("No NMCR to export.");
				return;
			}

			if(NANR == null || NCER == null || NCGR == null || NCLR == null)
			{
				DisplayError("NANR, NCER, NCGR and NCLR resources are also required to export an NMCR as image.");
				return;
			}


			var sfd = new Microsoft.Win32.SaveFileDialog();
			sfd.AddExtension = true;
			sfd.Filter = "Portable Network Graphics (*.png)|*.png";
			sfd.OverwritePrompt = true;
			sfd.FileName = GetDefaultName();
			bool? result = sfd.ShowDialog();
			// A cancelled dialog returns before pausing, so playback is not disturbed.
			if(!result.HasValue || !result.Value) return;
			try
			{
				Pause();

				Bitmap bmp = GetAllFramesAsBitmap();
				bmp.Save(sfd.FileName, System.Drawing.Imaging.ImageFormat.Png);
				bmp.Dispose();
				DisplayError("Saved Frames to " + sfd.FileName);
			}
			catch(Exception ex)
			{
				DisplayError("Error while copying frames to the clipboard: " + ex.Message);
			}
			finally
			{
				Resume();
			}
		}

		void exportAnim_Click(object sender, RoutedEventArgs e)
		{
			if(subViewer == null) return;
			if(nmcr == null)
			{
				DisplayError("No NMCR to export.");
				return;
			}
			NANR nanr = NANR;
			NCER ncer = NCER;
			NCGR ncgr = NCGR;
			NCLR nclr = NCLR;
			if(nanr == null || ncer == null || ncgr == null || nclr == null)
			{
				DisplayError("NANR, NCER, NCGR and NCLR resources are also required to export an NMCR as image.");
				return;
			}
			var sfd = new Microsoft.Win32.SaveFileDialog();
			sfd.AddExtension = true;
			sfd.Filter = "Animated PNG (APNG) (*.png)|*.png|Animated GIF (*.gif)|*.gif";
			sfd.OverwritePrompt = true;
			sfd.ValidateNames = true;
			sfd.FileName = GetDefaultName();
			bool? result = sfd.ShowDialog();
			if(!result.HasValue || !result.Value) return;
			try
			{
				Pause();

				List<int> delays;
				List<Bitmap> maps = GetAllFrames(out delays);
				using(FileStream fs = File.Create(sfd.FileName))
				{
					IAnimationWriter writer = null;
					// FilterIndex is 1-based and follows the order of the filter string: APNG
					// first, then GIF.
					switch(sfd.FilterIndex)
					{
						case 1:	writer = new APngWriter(fs, maps.Count, 0); break;
						case 2: writer = new AGifWriter(fs); break;
					}
					for(int i = 0; i < maps.Count; i++)
					{
						// Tick counts are turned into milliseconds using the same delay as the
						// timer interval.
						writer.WriteFrame(maps[i], delays[i] * Graphics2DCellsTab.DSFrameDelay);
						maps[i].Dispose();
					}
					writer.Close();
				}
				DisplayError("Animation saved to " + sfd.FileName);
			}
			catch(Exception ex)
			{
				DisplayError("Error while export NMCR; " + ex.Message);
			}
			finally
			{
				Resume();
			}
		}
		/// <summary>
		/// The status bar holds only the latest message, stamped with the time; success notices
		/// also go through here.
		/// </summary>
		public void DisplayError(string message)
		{
			statusBar.Items.Clear();
			statusBar.Items.Add(DateTime.Now.ToString("HH:mm:ss") + ": " + message);
		}
	}
}
