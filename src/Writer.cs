/*
 * Wraps the native AuthorScript engine behind managed types. DriveLock opens a device and refuses
 * to exist unless the disc can be written. Writer owns a native project for one video type, adds
 * titles, menus and buttons, sets the play links and writes to a locked device. Each engine return
 * code goes through a check that turns a nonzero value into AuthorScriptException. The engine
 * reports progress and messages through two static callbacks, which find their Writer again via a
 * GCHandle stored in native memory and raise its events. The nested types carry the menu
 * description that buildMenu consumes.
 */
using System.Runtime.InteropServices;

namespace melvimex.DVDWriter
{
	/// <summary>
	/// Native memory holding an open engine device.
	/// </summary>
	internal struct Device {
		internal unsafe AS_Device* handle;
	}

	/// <summary>
	/// Native memory holding the engine project and the handle of the Writer that the project's
	/// progress and message callbacks are routed to.
	/// </summary>
	internal struct WriterResource {
		internal unsafe AS_Project* project;
		/// <summary>
		/// GCHandle to the owning Writer, given to the engine as user data; the static callbacks
		/// turn it back into the Writer.
		/// </summary>
		internal System.IntPtr writer;
	}

	public sealed class DriveLock : System.IDisposable {

		/// <summary>
		/// Native block from AllocHGlobal holding the device handle; null once released.
		/// </summary>
		private unsafe Device* device;

		/// <summary>
		/// Opens the drive and checks its disc; the device is closed again before a fault is thrown.
		/// </summary>
		internal unsafe DriveLock(Drive drive) {
			AS_Device* handle;
			// If opening fails, nothing has been allocated yet, so the error is thrown directly.
			int error = AuthorScript.AS_OpenDevice(drive.name, &handle);
			if (error != 0) {
				throw new DeviceError(AuthorScript.errorMessage(error));
			}
			this.device = (Device*)Marshal.AllocHGlobal(sizeof(Device));
			this.device->handle = handle;
			AuthorScript.MediaState state;
			error = AuthorScript.AS_GetMediaState(handle, out state);
			// When there is no error and the state is not one of the four listed, fault stays null
			// and the lock remains open.
			DeviceError fault = null;
			if (error != 0) {
				fault = new DeviceError(AuthorScript.errorMessage(error, handle));
			} else if (state == AuthorScript.MediaState.TrayOpen) {
				fault = new TrayOpen();
			} else if (state == AuthorScript.MediaState.NotPresent) {
				fault = new MediaNotPresent();
			} else if (state == AuthorScript.MediaState.WriteProtected) {
				fault = new MediaWriteProtected();
			} else if (state == AuthorScript.MediaState.Incompatible) {
				fault = new MediaIncompatible();
			}
			if (fault != null) {
				// The device is released before throwing because a constructor that throws leaves
				// no object for the caller to Dispose.
				this.releaseDevice();
				throw fault;
			}
		}

		/// <summary>
		/// Returns null after Dispose, so callers that dereference it need an undisposed lock.
		/// </summary>
		internal unsafe Device* getDevice() {
			Device* device = this.device;
			return device;
		}

		protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
			if (disposing) {
				this.releaseDevice();
			}
		}

		private unsafe void releaseDevice() {
			Device* device = this.device;
			if (device != null) {
				global::melvimex.DVDWriter.DvdWriter.deleteDevice(device, 1u);
			}
			// Nulling the pointer makes a second release do nothing.
			this.device = null;
		}

		public void Dispose() {
			this.Dispose(true);
			System.GC.SuppressFinalize(this);
		}

	}

	/// <summary>
	/// Every engine call goes through check, and all of them read the project from resource, so
	/// none may run after the resource is released.
	/// </summary>
	public sealed class Writer : System.IDisposable {

		private bool eject;

		private bool skipMenuOnFirstPlay;

		private RepeatMode repeatMode;

		private string volumeLabel;

		public event System.Action<double> Progress;

		public event System.Action<string> Message;

		private unsafe WriterResource* resource;

		private System.Func<bool> isCancelled;

		/// <summary>
		/// Held in static fields so the delegates stay reachable after the constructor returns and
		/// the engine can still call them; one pair serves every Writer, told apart by the user
		/// pointer.
		/// </summary>
		private static readonly AuthorScript.AS_ProgressCallback progressCallback = onEngineProgress;

		private static readonly AuthorScript.AS_MessageCallback messageCallback = onEngineMessage;

		public unsafe Writer(VideoType videoType) {
			this.resource = (WriterResource*)Marshal.AllocHGlobal(sizeof(WriterResource));
			// The project slot is cleared first so the block never holds an unset pointer,
			// including when AS_CreateProject fails and releaseResource runs.
			this.resource->project = null;
			// The handle must exist before the project is created because the engine receives it
			// together with the callbacks.
			this.resource->writer = GCHandle.ToIntPtr(GCHandle.Alloc(this));
			int error = AuthorScript.AS_CreateProject(videoType, progressCallback, messageCallback, this.resource->writer, &this.resource->project);
			if (error != 0) {
				this.releaseResource();
				throw new AuthorScriptException(error);
			}
		}

		/// <summary>
		/// Asked at each step of write; true makes the engine stop with code 33.
		/// </summary>
		public System.Func<bool> IsCancelled {
			get {
				return isCancelled;
			}
			set {
				this.isCancelled = value;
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

		public RepeatMode RepeatMode {
			get {
				return repeatMode;
			}
			set {
				this.repeatMode = value;
			}
		}

		public string VolumeLabel {
			get {
				return volumeLabel;
			}
			set {
				this.volumeLabel = value;
			}
		}

		/// <summary>
		/// Both branches end in releaseResource; the disposing branch gets there through cleanup.
		/// </summary>
		protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
			if (disposing) {
				this.cleanup();
			}
			else {
				this.releaseResource();
			}
		}

		public void Dispose() {
			this.Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		private unsafe void releaseResource() {
			WriterResource* resource = this.resource;
			if (resource != null) {
				global::melvimex.DVDWriter.DvdWriter.deleteResource(resource, 1u);
			}
			// Nulling the pointer makes a second release do nothing.
			this.resource = null;
		}

		protected void raise_Progress(double value) {
			System.Action<double> progress = this.Progress;
			if (progress != null) {
				progress(value);
			}
		}

		protected void raise_Message(string value) {
			System.Action<string> message = this.Message;
			if (message != null) {
				message(value);
			}
		}

		private void cleanup() {
			this.releaseResource();
		}

		private void onProgress(double progress) {
			this.raise_Progress(progress);
		}

		private void onMessage(string message) {
			this.raise_Message(message);
		}

		/// <summary>
		/// Raises Progress first, then answers the engine: 1 when IsCancelled is set and returns
		/// true, otherwise 0, including when no IsCancelled is set.
		/// </summary>
		private static int onEngineProgress(double progress, System.IntPtr user) {
			Writer writer = (Writer)GCHandle.FromIntPtr(user).Target;
			writer.onProgress(progress);
			System.Func<bool> isCancelled = writer.IsCancelled;
			return isCancelled != null && isCancelled() ? 1 : 0;
		}

		private static void onEngineMessage(string message, System.IntPtr user) {
			((Writer)GCHandle.FromIntPtr(user).Target).onMessage(message);
		}

		private unsafe void check(int error) {
			if (error != 0) {
				throw new AuthorScriptException(error, this.resource->project);
			}
		}

		/// <summary>
		/// Adds one title made of the stream files; false when the engine refuses them.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool addMovie(System.Collections.Generic.IEnumerable<string> streams) {
			// Materializes the streams once, so the array handed over and its Length agree even
			// for a lazy sequence.
			string[] files = System.Linq.Enumerable.ToArray(streams);
			int accepted;
			this.check(AuthorScript.AS_AddTitle(this.resource->project, files, files.Length, out accepted));
			// The engine reports acceptance through the out value; any nonzero value counts as
			// accepted.
			return accepted != 0;
		}

		/// <summary>
		/// Menu 0 is the top menu and menu 1 + i the chapter menu i. Play plays the first title and
		/// Chapter opens the first chapter menu; Prev and Next wrap round the chapter menus.
		/// </summary>
		public void buildMenu(TopMenuData top, System.Collections.Generic.List<ChapterMenuData> chapters) {
			this.addMenu(top.BackgroundMovie, top.Overlay);
			// Play targets title 0 as a title, because targetIsMenu is false, while Chapter
			// targets menu 1, the first chapter menu.
			this.addButton(0, top.PlayButton, false, 0);
			this.addButton(0, top.ChapterButton, true, 1);
			int count = chapters.Count;
			for (int i = 0; i < count; i++) {
				ChapterMenuData chapter = chapters[i];
				// Menus are added in the same order as the numbers the buttons use: the top menu
				// first, then chapter i as menu i + 1.
				int menu = i + 1;
				this.addMenu(chapter.BackgroundMovie, chapter.Overlay);
				foreach (ChapterButton chapterButton in chapter.ChapterButtons) {
					this.addButton(menu, chapterButton.button, false, chapterButton.movieIndex);
				}
				this.addButton(menu, chapter.TopButton, true, 0);
				// Example with count 3: for i 0, Prev links 1 + 2 % 3 = 3 and Next links 1 + 1 % 3
				// = 2; for i 2, Next links 1 + 3 % 3 = 1, so the last menu wraps to the first.
				// Adding count before subtracting keeps the remainder non-negative at i 0.
				this.addButton(menu, chapter.PrevButton, true, 1 + (i + count - 1) % count);
				this.addButton(menu, chapter.NextButton, true, 1 + (i + 1) % count);
				// The optional First button also targets menu 1.
				if (chapter.FirstButton.HasValue) {
					this.addButton(menu, chapter.FirstButton.Value, true, 1);
				}
			}
		}

		/// <summary>
		/// Flattens each ColorSet into three ARGB values in Color1, Color2, Color3 order, so two
		/// sets give six entries. Without an overlay, the image is null and the color count is 0.
		/// </summary>
		private unsafe void addMenu(string backgroundMovie, Overlay overlay) {
			System.Collections.Generic.List<uint> colors = new System.Collections.Generic.List<uint>();
			string imageFile = null;
			if (overlay != null) {
				imageFile = overlay.ImageFile;
				foreach (Overlay.ColorSet colorSet in overlay.Colors) {
					// ToArgb returns a signed int, and the cast keeps the bits: opaque white, -1,
					// becomes 0xFFFFFFFF.
					colors.Add((uint)colorSet.Color1.ToArgb());
					colors.Add((uint)colorSet.Color2.ToArgb());
					colors.Add((uint)colorSet.Color3.ToArgb());
				}
			}
			this.check(AuthorScript.AS_AddMenu(this.resource->project, backgroundMovie, imageFile, colors.ToArray(), colors.Count));
		}

		/// <summary>
		/// target is read as a menu number when targetIsMenu is true and as a title index
		/// otherwise.
		/// </summary>
		private unsafe void addButton(int menu, Button button, bool targetIsMenu, int target) {
			System.Drawing.Rectangle bounds = button.Bounds;
			this.check(AuthorScript.AS_AddButton(this.resource->project, menu, bounds.X, bounds.Y, bounds.Width, bounds.Height,
				button.OverlayColorIndex, targetIsMenu, target));
		}

		public unsafe void setupLinks() {
			this.check(AuthorScript.AS_SetLinks(this.resource->project, this.SkipMenuOnFirstPlay, this.RepeatMode));
		}

		public unsafe void write(DriveLock driveLock) {
			// getDevice returns null once the lock is disposed, so the lock must still be alive
			// here.
			this.check(AuthorScript.AS_Write(this.resource->project, driveLock.getDevice()->handle, this.VolumeLabel, this.Eject));
		}

		/// <summary>
		/// Position and size of a menu button, plus the overlay color index that addButton passes
		/// to the engine.
		/// </summary>
		public struct Button {

			private System.Drawing.Rectangle bounds;

			private int overlayColorIndex;

			public System.Drawing.Rectangle Bounds {
				get {
					return bounds;
				}
				set {
					this.bounds = value;
				}
			}

			public int OverlayColorIndex {
				get {
					return overlayColorIndex;
				}
				set {
					this.overlayColorIndex = value;
				}
			}

		}

		/// <summary>
		/// Pairs a button with the title index it plays.
		/// </summary>
		public struct ChapterButton {

			private Button buttonValue;

			private int movieIndexValue;

			public Button button {
				get {
					Button button = this.buttonValue;
					return button;
				}
				set {
					this.buttonValue = value;
				}
			}
			public int movieIndex {
				get {
					int movieIndex = this.movieIndexValue;
					return movieIndex;
				}
				set {
					this.movieIndexValue = value;
				}
			}
			
		}

		/// <summary>
		/// Menu highlight image plus its color sets; CreatorProxy.scaleOverlay may replace
		/// ImageFile, and addMenu enumerates Colors whenever an overlay is present, so Colors must
		/// be set.
		/// </summary>
		public class Overlay {

			private string imageFile;

			private Overlay.ColorSet[] colors;

			public Overlay() {
			}

			public string ImageFile {
				get {
					return imageFile;
				}
				set {
					this.imageFile = value;
				}
			}

			public Overlay.ColorSet[] Colors {
				get {
					return colors;
				}
				set {
					this.colors = value;
				}
			}

			/// <summary>
			/// Becomes three consecutive entries in the color array passed to AS_AddMenu.
			/// </summary>
			public struct ColorSet {

				private System.Drawing.Color color1;

				private System.Drawing.Color color2;

				private System.Drawing.Color color3;

				public System.Drawing.Color Color1 {
					get {
						return color1;
					}
					set {
						this.color1 = value;
					}
				}

				public System.Drawing.Color Color2 {
					get {
						return color2;
					}
					set {
						this.color2 = value;
					}
				}

				public System.Drawing.Color Color3 {
					get {
						return color3;
					}
					set {
						this.color3 = value;
					}
				}

			}

		}

		/// <summary>
		/// Content of menu 0.
		/// </summary>
		public class TopMenuData {

			private string backgroundMovie;

			private Overlay overlay;

			private Button playButton;

			private Button chapterButton;

			public TopMenuData() {
			}

			public string BackgroundMovie {
				get {
					return backgroundMovie;
				}
				set {
					this.backgroundMovie = value;
				}
			}

			public Overlay Overlay {
				get {
					return overlay;
				}
				set {
					this.overlay = value;
				}
			}

			public Button PlayButton {
				get {
					return playButton;
				}
				set {
					this.playButton = value;
				}
			}

			public Button ChapterButton {
				get {
					return chapterButton;
				}
				set {
					this.chapterButton = value;
				}
			}

		}

		/// <summary>
		/// Content of one chapter menu; a null FirstButton means buildMenu adds no First button.
		/// </summary>
		public class ChapterMenuData {

			private string backgroundMovie;

			private Overlay overlay;

			private System.Collections.Generic.List<ChapterButton> chapterButtons;

			private Button topButton;

			private Button prevButton;

			private Button nextButton;

			private System.Nullable<Button> firstButton;

			public ChapterMenuData() {
			}

			public string BackgroundMovie {
				get {
					return backgroundMovie;
				}
				set {
					this.backgroundMovie = value;
				}
			}

			public Overlay Overlay {
				get {
					return overlay;
				}
				set {
					this.overlay = value;
				}
			}

			public System.Collections.Generic.List<ChapterButton> ChapterButtons {
				get {
					return chapterButtons;
				}
				set {
					this.chapterButtons = value;
				}
			}

			public Button TopButton {
				get {
					return topButton;
				}
				set {
					this.topButton = value;
				}
			}

			public Button PrevButton {
				get {
					return prevButton;
				}
				set {
					this.prevButton = value;
				}
			}

			public Button NextButton {
				get {
					return nextButton;
				}
				set {
					this.nextButton = value;
				}
			}

			public System.Nullable<Button> FirstButton {
				get {
					return firstButton;
				}
				set {
					this.firstButton = value;
				}
			}
			
		}

	}

}
