/*
 * Adapts the DiscCreator interfaces to the Writer engine wrapper and converts
 * AuthorScriptException into the caller's exception types. CreatorProxy collects settings and
 * builds a Writer on the first addMovie. createMenuData turns a menu template into Writer menu
 * data and scales the overlay images to the frame size in temporary files. buildMenu, setupLinks
 * and write then forward to that Writer, so at least one addMovie must come before them.
 * DriveLockProxy carries the DriveLock that write needs, and Dispose releases the writer and
 * deletes the temporary files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

using melvimex.DiscCreator;

namespace melvimex.DVDWriter {

	/// <summary>
	/// Exposes a DriveLock through IDriveLock; the drive is opened and its disc checked during
	/// construction, so a DeviceError or media fault from DriveLock escapes the constructor and no
	/// proxy exists.
	/// </summary>
	public sealed class DriveLockProxy : IDriveLock {

		private readonly DriveLock @lock;

		internal DriveLockProxy(Drive drive) {
			this.@lock = new DriveLock(drive);
		}

		/// <summary>
		/// Read by CreatorProxy.write, which casts the IDriveLock it receives back to this type.
		/// </summary>
		internal DriveLock Lock {
			get {
				return this.@lock;
			}
		}

		/// <summary>
		/// The wrapped lock is disposed in a finally block, so the device is released even if
		/// cleanup throws.
		/// </summary>
		protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
			if (disposing) {
				try {
					this.cleanup();
				}
				finally {
					this.@lock.Dispose();
				}
			}
		}
		
		private void cleanup() {
		}

		public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

	}

	public sealed class CreatorProxy : ICreator, IDVDCreator {

		private string volumeLabel;

		private bool eject;

		private bool skipMenuOnFirstPlay;

		private melvimex.DiscCreator.RepeatMode repeatMode;

		private Action<string> onMessageHandler;

		private Action<double> onProgressHandler;

		private Func<bool> isCancelled;

		private bool isNtsc;

		/// <summary>
		/// Null until the first addMovie and again after Dispose, which is why buildMenu,
		/// setupLinks and write assert it.
		/// </summary>
		private Writer writer;

		/// <summary>
		/// Owns the scaled overlay images; they stay on disk until Dispose, so they still exist
		/// when write runs.
		/// </summary>
		private readonly TempFileManager tempFiles;

		public CreatorProxy() {
			this.tempFiles = new TempFileManager();
		}

		public string VolumeLabel {
			get {
				return volumeLabel;
			}
			set {
				this.volumeLabel = value;
			}
		}

		public bool Eject {
			[return: MarshalAs(UnmanagedType.U1)]
			get {
				return eject;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set {
				this.eject = value;
			}
		}

		public bool SkipMenuOnFirstPlay {
			[return: MarshalAs(UnmanagedType.U1)]
			get {
				return skipMenuOnFirstPlay;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set {
				this.skipMenuOnFirstPlay = value;
			}
		}

		public melvimex.DiscCreator.RepeatMode RepeatMode {
			get {
				return repeatMode;
			}
			set {
				this.repeatMode = value;
			}
		}

		public Action<string> OnMessage {
			get {
				Action<string> onMessage = this.onMessageHandler;
				return onMessage;
			}
			set {
				this.onMessageHandler = value;
			}
		}

		public Action<double> OnProgress {
			get {
				Action<double> onProgress = this.onProgressHandler;
				return onProgress;
			}
			set {
				this.onProgressHandler = value;
			}
		}

		public Func<bool> IsCancelled {
			get {
				return isCancelled;
			}
			set {
				this.isCancelled = value;
			}
		}

		public bool IsNtsc {
			[return: MarshalAs(UnmanagedType.U1)]
			get {
				return isNtsc;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set {
				this.isNtsc = value;
			}
		}

		/// <summary>
		/// Builds one chapter menu per entry in chapter_bg_movies, all sharing one chapter overlay
		/// object that is converted and scaled once. No writer is needed yet, but scaling reads
		/// IsNtsc, so the video standard must be set before this call.
		/// </summary>
		public IMenuData createMenuData(MenuTemplate menu_template, string top_bg_movie, IEnumerable<ChapterBgInfo> chapter_bg_movies) {
			try {
				MenuDataProxy proxy = new MenuDataProxy();
				proxy.Top = new Writer.TopMenuData();
				proxy.Top.BackgroundMovie = top_bg_movie;
				proxy.Top.Overlay = global::melvimex.DVDWriter.DvdWriter.convertOverlay(menu_template.Top.Overlay);
				Writer.Button playButton = global::melvimex.DVDWriter.DvdWriter.convertButton(menu_template.Top.Play);
				proxy.Top.PlayButton = playButton;
				Writer.Button chapterTopButton = global::melvimex.DVDWriter.DvdWriter.convertButton(menu_template.Top.Chapter);
				proxy.Top.ChapterButton = chapterTopButton;
				// Scaling replaces the overlay's ImageFile with a temporary copy, so it runs on
				// the already converted overlay.
				this.scaleOverlay(proxy.Top.Overlay);
				Writer.Overlay overlay = global::melvimex.DVDWriter.DvdWriter.convertOverlay(menu_template.Chapter.Overlay);
				this.scaleOverlay(overlay);
				proxy.Chapters = new List<Writer.ChapterMenuData>();
				foreach (ChapterBgInfo chapterBg in chapter_bg_movies) {
					Writer.ChapterMenuData chapter = new Writer.ChapterMenuData();
					chapter.BackgroundMovie = chapterBg.file;
					chapter.Overlay = overlay;
					chapter.ChapterButtons = new List<Writer.ChapterButton>();
					// num counts the buttons used so far, pairing template buttons in order with
					// linkedMovieIndex; surplus buttons are dropped. Example: five template
					// buttons and linkedMovieIndex {2, 3} give two chapter buttons, the first
					// linking movie 2 and the second movie 3.
					int num = 0;
					foreach (MenuTemplate.Button button in menu_template.Chapter.Chapters) {
						if (num < chapterBg.linkedMovieIndex.Length) {
							int movieIndex = chapterBg.linkedMovieIndex[num];
							num++;
							Writer.ChapterButton chapterButton = global::melvimex.DVDWriter.DvdWriter.convertChapterButton(button, movieIndex);
							chapter.ChapterButtons.Add(chapterButton);
						}
					}
					chapter.TopButton = global::melvimex.DVDWriter.DvdWriter.convertButton(menu_template.Chapter.Top);
					chapter.PrevButton = global::melvimex.DVDWriter.DvdWriter.convertButton(menu_template.Chapter.Prev);
					chapter.NextButton = global::melvimex.DVDWriter.DvdWriter.convertButton(menu_template.Chapter.Next);
					// First is optional; when it is null, FirstButton stays unset and
					// Writer.buildMenu adds no such button.
					if (menu_template.Chapter.First != null) {
						chapter.FirstButton = global::melvimex.DVDWriter.DvdWriter.convertButton(menu_template.Chapter.First);
					}
					proxy.Chapters.Add(chapter);
				}
				return proxy;
			} catch (AuthorScriptException exception) {
				throw global::melvimex.DVDWriter.DvdWriter.convertException(exception);
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool addMovie(IEnumerable<string> streams) {
			try {
				// Settings are copied into the Writer only on this first call; changing
				// VolumeLabel, Eject, SkipMenuOnFirstPlay, RepeatMode or IsNtsc afterwards does
				// not reach it, and the video type is fixed here.
				if (this.writer == null) {
					this.writer = new Writer(this.IsNtsc ? VideoType.NTSC : VideoType.PAL);
					this.writer.VolumeLabel = this.VolumeLabel;
					this.writer.Eject = this.Eject;
					this.writer.SkipMenuOnFirstPlay = this.SkipMenuOnFirstPlay;
					// The cast between the two RepeatMode enums maps by numeric value.
					this.writer.RepeatMode = (global::melvimex.DVDWriter.RepeatMode)this.RepeatMode;
					// The cancel check and events go through the private forwarders below, which
					// read the properties on every call, so handlers assigned later still take
					// effect.
					this.writer.IsCancelled = this.askCancelled;
					this.writer.Progress += this.onProgress;
					this.writer.Message += this.onMessage;
				}
				return this.writer.addMovie(streams);
			} catch (AuthorScriptException exception) {
				throw global::melvimex.DVDWriter.DvdWriter.convertException(exception);
			}
		}

		public void buildMenu(IMenuData data) {
			try {
				Debug.Assert(this.writer != null);
				// The cast only succeeds for data returned by createMenuData; any other IMenuData
				// implementation throws InvalidCastException.
				MenuDataProxy proxy = (MenuDataProxy)data;
				this.writer.buildMenu(proxy.Top, proxy.Chapters);
			} catch (AuthorScriptException exception) {
				throw global::melvimex.DVDWriter.DvdWriter.convertException(exception);
			}
		}

		public void setupLinks() {
			try {
				Debug.Assert(this.writer != null);
				this.writer.setupLinks();
			} catch (AuthorScriptException exception) {
				throw global::melvimex.DVDWriter.DvdWriter.convertException(exception);
			}
		}

		public void write(IDriveLock drive_lock) {
			try {
				Debug.Assert(this.writer != null);
				// Only a DriveLockProxy is accepted, and its DriveLock must remain undisposed
				// until write returns.
				this.writer.write(((DriveLockProxy)drive_lock).Lock);
			} catch (AuthorScriptException exception) {
				throw global::melvimex.DVDWriter.DvdWriter.convertException(exception);
			}
		}

		private void onMessage(string message) {
			if (this.OnMessage != null) {
				this.OnMessage(message);
			}
		}

		private void onProgress(double progress) {
			if (this.OnProgress != null) {
				this.OnProgress(progress);
			}
		}

		/// <summary>
		/// A missing IsCancelled counts as not cancelled.
		/// </summary>
		private bool askCancelled() {
			return this.IsCancelled != null && this.IsCancelled();
		}

		/// <summary>
		/// Resizes the overlay image to the full frame, 720 x 480 for NTSC and 720 x 576 otherwise,
		/// and points the overlay at the saved copy. Each call registers a new temporary path, so
		/// the top and chapter overlays get separate files. A null overlay is left alone.
		/// </summary>
		private void scaleOverlay(Writer.Overlay overlay) {
			if (overlay != null) {
				string scaledFile = this.tempFiles.register("scaled_overlay.png");
				int height;
				using (Bitmap overlayImg = new Bitmap(overlay.ImageFile))
				{
					if (this.IsNtsc)
					{
						height = 480;
					}
					else
					{
						height = 576;
					}
					using (Bitmap scaled = new Bitmap(overlayImg, 720, height))
					{
						scaled.Save(scaledFile);
						overlay.ImageFile = scaledFile;
					}
				}
			}
		}

		/// <summary>
		/// The temporary files are deleted in finally, so they go even if disposing the writer
		/// throws.
		/// </summary>
		protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
			if (disposing) {
				try {
					this.releaseWriter();
				}
				finally {
					((IDisposable)this.tempFiles).Dispose();
				}
			}
		}

		private void releaseWriter() {
			IDisposable disposable = this.writer;
			if (disposable != null) {
				disposable.Dispose();
			}
			// Clearing the field makes a second Dispose skip the writer.
			this.writer = null;
		}

		public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// Hands out temporary file paths, a new one at each call, and deletes them all when disposed.
	/// </summary>
	internal sealed class TempFileManager : IDisposable {

		private readonly List<string> files = new List<string>();

		/// <summary>
		/// The GUID in "N" form, 32 hex digits without dashes, keeps each path distinct even when
		/// the same name is registered twice; nothing is created on disk here.
		/// </summary>
		internal string register(string name) {
			string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + "_" + name);
			this.files.Add(file);
			return file;
		}

		void IDisposable.Dispose() {
			foreach (string file in this.files) {
				System.IO.File.Delete(file);
			}
			// After clearing, a second Dispose has nothing left to delete.
			this.files.Clear();
		}
	}

}
